/*
 * Shows one hero weapon in a UI slot: its name, description, preview render, attribute widgets,
 * and the blocked and two-handed markers. Setup stores the owner, the drag manager and an optional
 * other-hand link, then calls SetWeapon. SetWeapon rebuilds the visuals only when the weapon
 * changes, or on the first call, and swaps the preview texture held from PrefabPreviewManager.
 * OnDrop exchanges weapons between the dragged slot and this one, also moves the other-hand weapon
 * when a two-handed weapon is involved, and reports each move through the drag manager's events.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;


namespace EVROLIN.GameUI
{

public class WeaponDisplay : MonoBehaviour,
                             IDropHandler,
                             GameplayAttributes.IAttributesProvider
{
  [SerializeField] private GameObject content;
  [SerializeField] private GameObject blockIcon;
  [SerializeField] private GameObject moveToInventoryFeedback;
  [SerializeField] private GameObject statsLayout;
  [SerializeField] private RawImage weaponImage;
  [SerializeField] private TextMeshProUGUI weaponName;
  [SerializeField] private TextMeshProUGUI weaponDescription;
  [SerializeField] private GameObject twoHandsWeapon;
  private HeroWeapon heroWeapon;
  /// <summary>
  /// A single dictionary reused as the smart-string argument of the description;
  /// PrepareSmartStringArgs fills it.
  /// </summary>
  private Dictionary<string, string> descriptionArgs = new Dictionary<string, string>();
  /// <summary>
  /// Makes the first SetWeapon run even for a null weapon, so the content is hidden and the button
  /// disabled from the start.
  /// </summary>
  private bool firstSetup = true;
  private bool blocked = false;
  private WeaponDisplayDragHandler weaponDisplayDragHandlers;
  private WeaponContraints weaponContraints;
  private PrefabPreviewManager prefabPreviewManager;
  /// <summary>
  /// The preview handle owned by this display, released when the weapon changes and in OnDestroy.
  /// </summary>
  private PrefabPreviewManager.PreviewId previewId;
  private WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager;
  private Hero owner;
  private bool supportWeaponDrop;
  private Action<Hero, HeroWeapon> onEquipWeapon;

  public HeroWeapon HeroWeapon => heroWeapon;
  public Hero Owner => owner;
  public GameplayAttributes.IAttributesComponent AttributesComponent => heroWeapon?.AttributesComponent;

  public WeaponDisplay OtherHandDisplay => weaponContraints?.otherHandDisplay;

  void Awake()
  {
    prefabPreviewManager = GameManagers.GetManager<PrefabPreviewManager>();
    weaponDisplayDragHandlers = GetComponentInChildren<WeaponDisplayDragHandler>();
    if (!weaponDisplayDragHandlers)
    {
      Debug.LogError("Couldn't find a WeaponDisplayDragHandlers in the child gameobjects");
    }
  }

  public void Setup(HeroWeapon heroWeapon,
                    Hero weaponOwner = null,
                    WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager = null,
                    WeaponDisplay otherHandDisplay = null,
                    bool supportWeaponDrop = true,
                    Action<Hero, HeroWeapon> onEquipWeapon = null)
  {
    owner = weaponOwner;
    this.onEquipWeapon = onEquipWeapon;
    this.supportWeaponDrop = supportWeaponDrop;
    this.dragAndDropManager = dragAndDropManager;
    // A null other-hand display keeps any earlier link instead of clearing it.
    if (otherHandDisplay)
    {
      if (weaponContraints == null)
      {
        weaponContraints = new WeaponContraints();
      }
      weaponContraints.otherHandDisplay = otherHandDisplay;
    }

    // Relies on Awake having found the drag handler; a null manager disables that handler.
    weaponDisplayDragHandlers.SetDragAndDropManager(dragAndDropManager);
    SetWeapon(heroWeapon);
  }

  private void SetWeapon(HeroWeapon heroWeapon)
  {
    if (this.heroWeapon != heroWeapon || firstSetup)
    {
      if (TryGetComponent(out Button button))
      {
        button.enabled = heroWeapon != null;
      }

      // The old preview is released before a new one is requested, so each display holds at most
      // one.
      if (previewId.IsSet())
      {
        prefabPreviewManager.ReleasePreview(previewId);
        previewId = default;
      }

      this.heroWeapon = heroWeapon;
      if (heroWeapon != null)
      {
        if (weaponName.TryGetComponent(out LocalizeStringEvent weaponNameString))
        {
          weaponNameString.StringReference = heroWeapon.weaponName;
        }

        // The preview is requested for the pooled original prefab rather than for this instance.
        GameObject weaponPrefab = PoolablePrefab.GetOriginalPrefab(heroWeapon.gameObject);
        previewId = prefabPreviewManager.RequestPreview(weaponPrefab);
        weaponImage.texture = prefabPreviewManager.GetPreviewTexture(previewId);

        if (weaponDescription.TryGetComponent(out LocalizeStringEvent descriptionString))
        {
          descriptionString.StringReference = heroWeapon.weaponDescription;
          // The same dictionary is filled afterwards by PrepareSmartStringArgs, and RefreshString
          // then formats with the filled values.
          descriptionString.StringReference.Arguments = new[] { descriptionArgs };
          heroWeapon.PrepareSmartStringArgs(descriptionString.StringReference, descriptionArgs);
          descriptionString.StringReference.RefreshString();
        }

        // Includes inactive children, so hidden attribute widgets also re-register.
        GameplayAttributeDisplay[] attributesDisplay =
            GetComponentsInChildren<GameplayAttributeDisplay>(true);
        foreach (GameplayAttributeDisplay attributeDisplay in attributesDisplay)
        {
          attributeDisplay.RegisterToAttributesComponent();
        }
      }

      content.SetActive(heroWeapon != null);
      // Any explicit block is cleared whenever the weapon changes.
      SetBlocked(false);
      twoHandsWeapon.SetActive(heroWeapon != null && heroWeapon.bothHand);
      firstSetup = false;
    }
  }

  void OnDestroy()
  {
    if (previewId.IsSet())
    {
      prefabPreviewManager.ReleasePreview(previewId);
    }
  }

  public void SetWeaponContraints(WeaponContraints weaponContraints)
  {
    this.weaponContraints = weaponContraints;
  }

  public void EnableDragAndDrop(WeaponDisplayDragHandler.DragAndDropManager dragAndDropManager)
  {
    weaponDisplayDragHandlers.SetDragAndDropManager(dragAndDropManager);
  }

  public void ShowMoveToInventoryFeedback(bool show)
  {
    // We hide the move to inventory feedback if the weapon owner is unknown
    if (owner == null)
    {
      show = false;
    }

    moveToInventoryFeedback.SetActive(show);
    statsLayout.SetActive(!show);
  }

  public void SetBlocked(bool blocked)
  {
    this.blocked = blocked;
    blockIcon.SetActive(IsBlocked());
  }

  /// <summary>
  /// Blocked when set explicitly, or when the other-hand slot holds a two-handed weapon; that
  /// second case is lifted during a drag so the slot can still take a drop.
  /// </summary>
  private bool IsBlocked()
  {
    if (blocked)
    {
      return true;
    }

    // False when there is no manager.
    bool isDragging = dragAndDropManager is { IsDragging: true };
    bool otherContraintsAreBlocking = weaponContraints != null &&
                                      weaponContraints.otherHandDisplay != null &&
                                      weaponContraints.otherHandDisplay.heroWeapon != null &&
                                      weaponContraints.otherHandDisplay.heroWeapon.bothHand;
    if (!isDragging && otherContraintsAreBlocking)
    {
      return true;
    }

    return false;
  }

  public void EquipToHero(Hero hero)
  {
    onEquipWeapon?.Invoke(hero, heroWeapon);
  }

  /// <summary>
  /// Slots that refuse drops take nothing; slots without constraints, and null (empty) weapons, are
  /// always accepted.
  /// </summary>
  public bool CanReceiveWeapon(HeroWeapon weapon)
  {
    if (!supportWeaponDrop)
    {
      return false;
    }

    if (weaponContraints == null || weapon == null)
    {
      return true;
    }

    return weaponContraints.MatchAllConstraints(weapon);
  }

  public void OnDrop(PointerEventData eventData)
  {
    if (eventData.pointerDrag != null)
    {
      WeaponDisplayDragHandler weaponDisplayDragHandlers =
          eventData.pointerDrag.GetComponent<WeaponDisplayDragHandler>();
      if (weaponDisplayDragHandlers)
      {
        WeaponDisplay draggedWeaponDisplay = weaponDisplayDragHandlers.WeaponDisplay;
        // Drops on a blocked slot or on itself change nothing, but the drag is still finished
        // below.
        if (!IsBlocked() && draggedWeaponDisplay != this)
        {
          // Read before any SetWeapon call, because the swap overwrites both slots.
          HeroWeapon draggedWeapon = draggedWeaponDisplay.heroWeapon;
          WeaponDisplay otherHandDisplay = weaponContraints?.otherHandDisplay;
          HeroWeapon otherHandWeapon = otherHandDisplay != null ? otherHandDisplay.heroWeapon : null;

          // If the source slot accepts this slot's weapon, the two are swapped; otherwise this
          // weapon is reported as replaced and the source slot is emptied.
          if (draggedWeaponDisplay.CanReceiveWeapon(heroWeapon))
          {
            draggedWeaponDisplay.SetWeapon(heroWeapon);
            if (heroWeapon != null)
            {
              dragAndDropManager.onWeaponChangeDisplay.Invoke(heroWeapon, this, draggedWeaponDisplay);
            }
          }
          else
          {
            if (heroWeapon != null)
            {
              dragAndDropManager.onWeaponReplaced.Invoke(heroWeapon);
            }
            draggedWeaponDisplay.SetWeapon(null);
          }

          // If weapon has two hand, we want to make sure to swap
          // the potential weapon in the other hand
          bool draggedWeaponHasTwoHand = draggedWeapon.bothHand && otherHandDisplay != null;
          bool otherHandWeaponHasTwoHand = otherHandWeapon != null && otherHandWeapon.bothHand;
          if (draggedWeaponHasTwoHand || otherHandWeaponHasTwoHand)
          {
            WeaponDisplay draggedOtherHandDisplay = draggedWeaponDisplay.weaponContraints?.otherHandDisplay;
            if (draggedOtherHandDisplay != null && draggedOtherHandDisplay.CanReceiveWeapon(otherHandWeapon))
            {
              draggedOtherHandDisplay.SetWeapon(otherHandWeapon);
              if (otherHandWeapon != null)
              {
                dragAndDropManager.onWeaponChangeDisplay.Invoke(otherHandWeapon, otherHandDisplay, draggedOtherHandDisplay);
              }
            }
            else if (otherHandWeapon != null)
            {
              dragAndDropManager.onWeaponReplaced.Invoke(otherHandWeapon);
            }

            otherHandDisplay.SetWeapon(null);
          }

          // This slot takes the dragged weapon last, after the other slots have been updated.
          SetWeapon(draggedWeapon);
          dragAndDropManager.onWeaponChangeDisplay.Invoke(draggedWeapon, weaponDisplayDragHandlers.WeaponDisplay, this);
        }

        // Safe to call even if OnEndDrag also runs, because FinishDrag acts only while a drag is
        // active.
        weaponDisplayDragHandlers.FinishDrag();
      }
    }
  }
}

}
