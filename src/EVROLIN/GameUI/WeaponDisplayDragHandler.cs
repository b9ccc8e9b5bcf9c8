/*
 * Makes a weapon display draggable across its canvas and coordinates drags through a shared
 * DragAndDropManager. While dragging, the handler lifts its RectTransform to the canvas root and
 * moves it with the pointer; when the drag finishes, it restores the parent, sibling index and
 * position. The manager tracks the registered handlers and allows one drag at a time. At drag
 * start it blocks the displays that can't take the weapon and flags those whose weapon would go to
 * inventory, and at drag end it clears those marks.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace EVROLIN.GameUI
{
public class WeaponDisplayDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
  private RectTransform rectTransform;
  private CanvasGroup canvasGroup;
  private Canvas canvas;
  private WeaponDisplay weaponDisplay;
  private Vector2 originalPosition;
  private Transform originalParent;
  private int originalSiblingIndex;
  private DragAndDropManager dragAndDropManager;

  private bool isDragging = false;

  public WeaponDisplay WeaponDisplay => weaponDisplay;

  public void SetDragAndDropManager(DragAndDropManager dragAndDropManager)
  {
    // The handler is disabled without a manager. Unregistering from the old manager before
    // registering keeps it in one set, and reusing the same manager causes no duplicate error.
    enabled = dragAndDropManager != null;
    this.dragAndDropManager?.UnRegisterDragHandler(this);
    this.dragAndDropManager = dragAndDropManager;
    this.dragAndDropManager?.RegisterDragHandler(this);
  }

  void Awake()
  {
    rectTransform = GetComponent<RectTransform>();
    canvasGroup = GetComponent<CanvasGroup>();
    canvas = GetComponentInParent<Canvas>();
    weaponDisplay = GetComponentInParent<WeaponDisplay>();
  }

  void OnDestroy()
  {
    dragAndDropManager?.UnRegisterDragHandler(this);
  }

  public void OnBeginDrag(PointerEventData eventData)
  {
    if (dragAndDropManager != null)
    {
      isDragging = true;

      dragAndDropManager.OnBeginDrag(this);
      // Turning off raycast blocking lets the pointer reach the display underneath, so OnDrop
      // fires on the target rather than on the dragged visual.
      canvasGroup.blocksRaycasts = false;
      canvasGroup.alpha = 0.75f;
      originalPosition = rectTransform.anchoredPosition;
      originalParent = rectTransform.parent;
      originalSiblingIndex = rectTransform.GetSiblingIndex();
      // Reparenting to the canvas root draws the visual above its siblings and frees it from
      // layout.
      rectTransform.SetParent(canvas.transform);
    }
    else
    {
      Debug.LogError("You are trying to drag without a drag and drop manager");
    }
  }

  public void OnDrag(PointerEventData eventData)
  {
    if (isDragging)
      rectTransform.anchoredPosition += eventData.delta / canvas.scaleFactor;
  }

  public void OnEndDrag(PointerEventData eventData)
  {
    FinishDrag();
  }

  /// <summary>
  /// Called from both OnEndDrag and WeaponDisplay.OnDrop; whichever runs second does nothing
  /// because of the isDragging guard.
  /// </summary>
  public void FinishDrag()
  {
    if (isDragging)
    {
      isDragging = false;
      dragAndDropManager.OnEndDrag(this);
      canvasGroup.blocksRaycasts = true;
      canvasGroup.alpha = 1f;
      rectTransform.SetParent(originalParent);
      rectTransform.SetSiblingIndex(originalSiblingIndex);
      rectTransform.anchoredPosition = originalPosition;
    }
  }

  /// <summary>
  /// Use it to register a Dragable weapon (weapon by default) and register listeners for event management
  /// </summary>
  public class DragAndDropManager
  {
    /// <summary>
    /// Adding a handler twice, or removing one that is absent, is logged as an error.
    /// </summary>
    private HashSet<WeaponDisplayDragHandler> dragHandlers = new HashSet<WeaponDisplayDragHandler>();
    private WeaponDisplayDragHandler draggedWeapon;

    public UnityEvent<HeroWeapon> onWeaponReplaced = new UnityEvent<HeroWeapon>();
    public UnityEvent<HeroWeapon, WeaponDisplay /*old display*/, WeaponDisplay /*new display*/> onWeaponChangeDisplay = new UnityEvent<HeroWeapon, WeaponDisplay, WeaponDisplay>();

    public bool IsDragging => draggedWeapon != null;

    public void RegisterDragHandler(WeaponDisplayDragHandler dragHandler)
    {
      if (!dragHandlers.Add(dragHandler))
      {
        Debug.LogError($"{dragHandler} is already registered");
      }
    }

    public void UnRegisterDragHandler(WeaponDisplayDragHandler dragHandler)
    {
      if (!dragHandlers.Remove(dragHandler))
      {
        Debug.LogError($"{dragHandler} is not registered");
      }
    }

    public void OnBeginDrag(WeaponDisplayDragHandler dragHandler)
    {
      // A second drag is rejected without changing any state.
      if (draggedWeapon != null)
      {
        Debug.LogError("Can't performe two drag & drop at the same time");
        return;
      }

      draggedWeapon = dragHandler;
      foreach (WeaponDisplayDragHandler handler in dragHandlers)
      {
        if (handler != dragHandler)
        {
          // If another slot can take the dragged weapon but its own weapon can't move back to the
          // dragged slot, that slot shows the move-to-inventory feedback.
          bool canReceiveWeapon = handler.WeaponDisplay.CanReceiveWeapon(dragHandler.WeaponDisplay.HeroWeapon);
          if (canReceiveWeapon)
          {
            if (handler.WeaponDisplay.HeroWeapon && !dragHandler.WeaponDisplay.CanReceiveWeapon(handler.WeaponDisplay.HeroWeapon))
            {
              handler.WeaponDisplay.ShowMoveToInventoryFeedback(true);
            }

            // A two-handed weapon also displaces the target's other-hand weapon, which is flagged
            // when the dragged slot's other hand can't take it.
            if (draggedWeapon.WeaponDisplay.HeroWeapon.bothHand)
            {
              WeaponDisplay otherHandDisplay = handler.WeaponDisplay.OtherHandDisplay;
              if (otherHandDisplay && otherHandDisplay.HeroWeapon != null)
              {
                WeaponDisplay draggedOtherHandDisplay = dragHandler.WeaponDisplay.OtherHandDisplay;
                if (draggedOtherHandDisplay && !draggedOtherHandDisplay.CanReceiveWeapon(otherHandDisplay.HeroWeapon))
                {
                  otherHandDisplay.ShowMoveToInventoryFeedback(true);
                }
              }
            }
          }
          // Slots that can't receive the weapon stay blocked for the rest of the drag.
          handler.WeaponDisplay.SetBlocked(!canReceiveWeapon);
        }
      }
    }

    public void OnEndDrag(WeaponDisplayDragHandler dragHandler)
    {
      // Only the active drag can end it; ending it clears the block and feedback on every
      // registered display, including the dragged one.
      if (draggedWeapon == dragHandler)
      {
        draggedWeapon = null;
        foreach (WeaponDisplayDragHandler handler in dragHandlers)
        {
          handler.WeaponDisplay.SetBlocked(false);
          handler.WeaponDisplay.ShowMoveToInventoryFeedback(false);
        }
      }
      else
      {
        Debug.LogError("OnEndDrag is called whith the wrong handler");
      }
    }
  }
}
}
