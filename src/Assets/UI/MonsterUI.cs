/*
 * Shows a monster's planned next action above it: the card picture and its value, a move icon when
 * it will only move, or nothing. It refreshes on the monster's onPlanChange and once at Start, and
 * hides the UI when the monster dies.
 */
using EVROLIN;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MonsterUI : CharacterUI
{
    [SerializeField] private GameObject actionIcon;
    [SerializeField] private GameObject actionValue;
    [SerializeField] private Sprite moveIcon;

    private TextMeshProUGUI actionValueTMP;
    private Image actionIconImage;

    private Monster monster;

    protected override void Awake()
    {
        base.Awake();
        // The cast leaves monster null when the character is not a Monster.
        monster = character as Monster;
    }

    protected override void Start()
    {
        base.Start();

        // In test mode no references are looked up and no listeners are added.
        if (!TestMode)
        {
            actionValueTMP = actionValue.GetComponentInChildren<TextMeshProUGUI>();
            actionIconImage = actionIcon.GetComponent<Image>();
            monster.onPlanChange.AddListener(OnPlanChange);
            OnPlanChange();
            if (character.TryGetComponent<LifeComponent>(out var lifeComponent))
            {
                lifeComponent.onDie.AddListener(OnDie);
            }
        }
    }

    void OnDie()
    {
        ShowUi(false);
    }

    void OnPlanChange()
    {
        if (monster.NextAction != null && monster.NextAction.cardPicture != null)
        {
            ShowUi(true);
            actionIconImage.sprite = monster.NextAction.cardPicture;
            actionValueTMP.text = monster.GetNextActionValue();
            // The value box is hidden when GetNextActionValue returns null.
            actionValue.SetActive(actionValueTMP.text != null);
        }
        else if (moveIcon && monster.WillMoveNextTurn)
        {
            ShowUi(true);
            actionIconImage.sprite = moveIcon;
            actionValue.SetActive(false);
        }
        else
        {
            ShowUi(false);
        }
    }
}
