/*
 * Borrows a health bar from HealthbarManager for this object and keeps it in sync with the
 * LifeComponent's life and armor. ShowBar takes a bar and subscribes to damage, armor changes and
 * death, and HideBar returns it and unsubscribes; each does nothing if the bar is already in that
 * state. Update decides visibility every frame for objects with a Character, and OnDestroy returns
 * any bar still held.
 */
using Battle;
using GameplayAttributes;
using EVROLIN;
using UltimateHealthbarKit;
using UnityEngine;

public class HealthBarComponent : MonoBehaviour
{
    Healthbar assignedHealthbar;
    LifeComponent lifeComponent;
    Character character;
    BattleManager battleManager;
    AttributesComponent attributesComponent;

    [SerializeField]
    private bool showWhenSelected;

    [SerializeField]
    private bool showWhenTargeted;

    [SerializeField]
    private bool showAlways = true;

    private IntAttribute armorAttribute;

    /// <summary>
    /// Passed to the bar as its custom index when it is taken.
    /// </summary>
    [Range(0, 1)]
    public int healthBarColor;
    
    void Start()
    {
        armorAttribute = GlobalSettings.GameplayAttributes.armor;
        attributesComponent = GetComponent<AttributesComponent>();
        
        // Only objects with a LifeComponent get a character reference; without one, Update does
        // nothing.
        if (assignedHealthbar == null && TryGetComponent(out lifeComponent))
        {
            character = GetComponent<Character>();
            if (showAlways)
                ShowBar();
        }

        battleManager = GameManagers.GetManager<BattleManager>();
    }

    void OnDie()
    {
        HideBar();
    }
    
    void OnDamage(int damage)
    {
        // The bar is refreshed from the LifeComponent, so the damage argument itself is not used.
        assignedHealthbar.SetHealth(lifeComponent.Life, lifeComponent.MaxLife);
    }
    
    void OnArmorChange(AttributeDescriptor attribute)
    {
        assignedHealthbar.SetArmor(lifeComponent.Armor, lifeComponent.MaxLife);
    }

    void ShowBar()
    {
        if (!assignedHealthbar)
        {
            assignedHealthbar = HealthbarManager.GetHealthbar(transform);
            assignedHealthbar.SetCustomIndex(healthBarColor);
            assignedHealthbar.SetHealth(lifeComponent.Life, lifeComponent.MaxLife);
            assignedHealthbar.SetArmor(lifeComponent.Armor, lifeComponent.MaxLife);
            lifeComponent.onDamage.AddListener(OnDamage);
            attributesComponent.AddCurrentValueChangedListener(armorAttribute, OnArmorChange);
            lifeComponent.onDie.AddListener(OnDie);
        }
    }

    void HideBar()
    {
        if (assignedHealthbar)
        {
            HealthbarManager.ReturnHealthbar(assignedHealthbar);
            assignedHealthbar = null;
            lifeComponent.onDamage.RemoveListener(OnDamage);
            attributesComponent.RemoveCurrentValueChangedListener(armorAttribute, OnArmorChange);
            lifeComponent.onDie.RemoveListener(OnDie);
        }
    }

    void Update()
    {
        if (character)
        {
            if (battleManager.IsInBattle() && !lifeComponent.IsDead())
            {
                // showAlways is the default; selection or targeting can turn the bar on, while
                // being outside the heroes' turn or having a busy cards manager forces it off.
                var show = showAlways;

                if (showWhenSelected && character.IsSelected())
                    show = true;

                if (showWhenTargeted && character.IsTargeted())
                    show = true;

                if (battleManager)
                {
                    if (!battleManager.IsInPhase(TurnPhase.HeroesTurn))
                        show = false;
                    else if (battleManager.CardsManager && battleManager.CardsManager.IsBusy())
                        show = false;
                }

                if (show)
                    ShowBar();
                else
                    HideBar();
            }
            else
            {
                HideBar();
            }

            // The bar's level shows the character's remaining movement range.
            if (assignedHealthbar)
                assignedHealthbar.SetLevel(character.MovementRangeLeft);
        }
    }

    private void OnDestroy()
    {
        HideBar();
    }
}
