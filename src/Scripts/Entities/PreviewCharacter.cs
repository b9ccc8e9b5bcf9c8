/*
 * Mirrors a real Character for previews. SetOriginalCharacter binds this object to that character
 * and sets up its preview attribute, navigation anchor and life components along with copies of
 * its weapons. Sync then copies the character's position, weapons and life state and applies a
 * PreviewConfig. Movement never animates: MoveTo and MoveToNavigationAnchor work out a distance or
 * path and jump straight to the end cell. Navigation context, filters, action lists and triggered
 * effects are forwarded to the original, so SetOriginalCharacter must run before those members or
 * Sync are used.
 */
using System;
using System.Collections.Generic;
using Battle;
using CardEngine;
using CardEngine.CardEffect;
using CardEngine.Debugging;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Assertions;

/// <summary>
/// Unity adds these components along with this one, which is why the lookups in
/// SetOriginalCharacter are expected to find them.
/// </summary>
[RequireComponent(typeof(PreviewLifeComponent), typeof(PreviewAttributesComponent))]
[RequireComponent(typeof(PreviewNavigationAnchorComponent))]
public class PreviewCharacter : MonoBehaviour, ICharacter, IAttributesProvider, ExpressionEngine.IAdditionalVariableInfo
{
    /// <summary>
    /// Set only by SetOriginalCharacter and null until then; the forwarding members dereference it.
    /// </summary>
    private Character originalCharacter;
    public Character OriginalCharacter { get => originalCharacter; }

    private PreviewNavigationAnchorComponent navigationAnchor;
    private PreviewAttributesComponent previewAttributesComponent;
    private PreviewLifeComponent lifeComponent;
    private PreviewWeapon leftHandWeapon;
    private PreviewWeapon rightHandWeapon;
    /// <summary>
    /// Copied once at binding; Sync does not refresh it.
    /// </summary>
    private LocomotionStyle locomotionStyle;
    public LocomotionStyle LocomotionStyle => locomotionStyle;

    public EVROLIN.Navigation.NavigationContext NavigationContext
    {
        get
        {
            // Uses the original's context, so walkable flags and node lookup match the real
            // character.
            return originalCharacter.NavigationContext;
        }
    }

    public EVROLIN.Navigation.NavigationAnchorComponentBase NavigationAnchor
    {
        get
        {
            return navigationAnchor;
        }
    }
    
    public IAttributesComponent AttributesComponent
    {
        get
        {
            return previewAttributesComponent;
        }
    }

    public BaseLifeComponent LifeComponent
    {
        get
        {
            return lifeComponent;
        }
    }

    /// <summary>
    /// Returns null when there is no weapon or the weapon gives no copy. A copy is reparented to
    /// this object and placed at its origin.
    /// </summary>
    private PreviewWeapon CreateWeaponMentalRepresentation(CharacterWeapon weapon)
    {
        // Unity's bool conversion also treats a destroyed CharacterWeapon as absent.
        if (weapon)
        {
            PreviewWeapon mentalWeapon = weapon.CreateWeaponMentalRepresentation(this);
            
            if (mentalWeapon != null)
            {
                mentalWeapon.transform.parent = transform;
                mentalWeapon.transform.SetLocalPositionAndRotation (Vector3.zero, Quaternion.identity);
                return mentalWeapon;
            }
        }

        return null;
    }

    public void SetOriginalCharacter(Character character)
    {
        originalCharacter = character;
        // Throws if the character has no LocomotionComponent.
        locomotionStyle = character.GetComponent<LocomotionComponent>().CurrentLocomotionStyle;

        // A missing component is logged, not thrown, and the matching field stays null.
        if (TryGetComponent<PreviewAttributesComponent>(out previewAttributesComponent))
        {
            previewAttributesComponent.SetOriginalAttributeComponent(originalCharacter.GetComponent<AttributesComponent>());
        }
        else
        {
            Debug.LogError("No Preview attribute component in the Mental Representation");
        }

        if (TryGetComponent<PreviewNavigationAnchorComponent>(out navigationAnchor))
        {
            navigationAnchor.Initialize(OriginalCharacter.NavigationAnchor as EVROLIN.Navigation.NavigationAnchorComponent);
        }
        else
        {
            Debug.LogError("No NavigationAnchorComponent in the Mental Representation");
        }

        if (TryGetComponent<PreviewLifeComponent>(out lifeComponent))
        {
            lifeComponent.Initialize(originalCharacter.LifeComponent as LifeComponent);
        }
        else
        {
            Debug.LogError("No LifeComponent in the Mental Representation");
        }

        // Copies from an earlier binding are released before new ones are made.
        ReleaseWeapons();

        leftHandWeapon = CreateWeaponMentalRepresentation (character.LeftHandWeapon as CharacterWeapon);

        // At binding only a Hero gets a right-hand copy. Sync later reconciles the right hand
        // through the original's RightHandWeapon.
        if (character is Hero hero)
        {
            rightHandWeapon = CreateWeaponMentalRepresentation (hero.RightHandWeapon as CharacterWeapon);
        }
    }

    /// <summary>
    /// Releases the weapon copies first, then deactivates the anchor found at binding.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseWeapons();
        navigationAnchor.DeactivateAnchor();
    }
    
    private void ReleaseWeapons()
    {
        if (leftHandWeapon)
        {
            leftHandWeapon.Release();
        }
        
        if (rightHandWeapon)
        {
            rightHandWeapon.Release();
        }
    }

    /// <summary>
    /// Order matters here. Weapons are reconciled first so their attribute components get the
    /// config, then preview modifiers are cleared, then life is synced and the life state decides
    /// whether the anchor stays active.
    /// </summary>
    public void Sync(PreviewConfig previewConfig)
    {
        transform.position = originalCharacter.transform.position;
        previewAttributesComponent.SetPreviewConfig(previewConfig);

        if (leftHandWeapon != null)
        {
            // A copy whose source is no longer the held weapon is replaced; e.g. after a weapon
            // swap the old copy is released and a new one built. If the hand is now empty, the new
            // copy is null.
            if (!leftHandWeapon.IsOriginalWeapon(originalCharacter.LeftHandWeapon as CharacterWeapon))
            {
                leftHandWeapon.Release();
                leftHandWeapon = CreateWeaponMentalRepresentation(originalCharacter.LeftHandWeapon as CharacterWeapon);
            }
        }
        else if (originalCharacter.LeftHandWeapon != null)
        {
            leftHandWeapon = CreateWeaponMentalRepresentation(originalCharacter.LeftHandWeapon as CharacterWeapon);
        }
        
        if (rightHandWeapon != null)
        {
            if (!rightHandWeapon.IsOriginalWeapon(originalCharacter.RightHandWeapon as CharacterWeapon))
            {
                rightHandWeapon.Release();
                rightHandWeapon = CreateWeaponMentalRepresentation(originalCharacter.RightHandWeapon as CharacterWeapon);
            }
        }
        else if (originalCharacter.RightHandWeapon != null)
        {
            rightHandWeapon = CreateWeaponMentalRepresentation(originalCharacter.RightHandWeapon as CharacterWeapon);
        }

        if (leftHandWeapon != null)
        {
            // Weapon attribute components that are not preview components are skipped.
            var attributesComponent = leftHandWeapon.AttributesComponent as PreviewAttributesComponent;
            attributesComponent?.SetPreviewConfig(previewConfig);
        }
        
        if (rightHandWeapon != null)
        {
            var attributesComponent = rightHandWeapon.AttributesComponent as PreviewAttributesComponent;
            attributesComponent?.SetPreviewConfig(previewConfig);
        }
        
        // Runs after the configs are set, so every Sync starts with the preview modifiers of the
        // character and both weapons cleared.
        ClearPreviewModifiers();
        
        lifeComponent.Sync(previewConfig);

        // A dead preview gives up its anchor; a living one keeps its anchor and syncs it.
        if (lifeComponent.IsDead())
        {
            navigationAnchor.DeactivateAnchor();
        }
        else
        {
            navigationAnchor.Sync(null);
        }
    }
    
    public IWeapon LeftHandWeapon => leftHandWeapon;

    public IWeapon RightHandWeapon => rightHandWeapon;

    /// <summary>
    /// Previews expose no debugger and no animation controller; callers get null.
    /// </summary>
    public CardEffectDebugger CardEffectDebugger => null;
    public AnimationFsm.AnimationStateMachineControllerBase FsmController => null;

    public bool MatchFilter(CharacterFilter filter, MatchingPolicy matchingPolicy = MatchingPolicy.Any)
    {
        return originalCharacter.MatchFilter(filter, matchingPolicy);
    }

    public List<MonsterCardDescriptor> GetActionList()
    {
        return originalCharacter.GetActionList();
    }
    
    public bool HasAnyWeaponOf(HeroWeapon.CategoryFlags weapons)
    {
        // The right hand is checked first. A missing hand counts as no match, so a character with
        // no weapons returns false.
        return (RightHandWeapon != null && RightHandWeapon.MatchFilter(weapons) || (LeftHandWeapon != null && LeftHandWeapon.MatchFilter(weapons)));
    }
    
    public int MoveTo(NavigationNode destination, Quaternion? targetRotation, List<NavigationNode> searchSpace = null, bool forceRun = false, List<NavigationNode> path = null)
    {
        if (LocomotionStyle == LocomotionStyle.Teleport)
        {
            // In Teleport style the rounded Manhattan distance is returned, e.g. 3.4 gives 3, and
            // the preview jumps to destination with no pathfinding.
            int distance = Mathf.RoundToInt(navigationAnchor.CurrentCell.ComputeManhatanDistanceFromOtherCell(destination));
            TeleportToCell(destination);
            return distance;
        }
        
        if (path != null && searchSpace != null)
        {
            // Passing both is only logged. The given path is then used as it is, and searchSpace
            // is ignored because no search runs.
            Debug.LogError ("You can't provide both a path and a search space");
        }
        
        if (path == null)
        {
            path = NavigationAnchor.NavigationGridComponent
                .FindPath(navigationAnchor.CurrentCell, destination, NavigationContext.WalkableFlags, searchSpace);
        }
        
        // Returns the number of nodes in the path and leaves the preview on the last one, e.g. 5
        // for a five-node path. It returns 0 when no path is found.
        if (path != null && path.Count > 0)
        {
            TeleportToCell(path[path.Count - 1]);
            return path.Count;
        }

        return 0;
    }

    public int MoveToNavigationAnchor(NavigationAnchorComponentBase destinationAnchor, out NavigationNode closestNode, List<NavigationNode> searchSpace = null, bool forceRun = false)
    {
        if (locomotionStyle == LocomotionStyle.Teleport)
        {
            // Teleporting aims at the nearest unblocked neighbour of the target's cell. If there
            // is none, the method falls through to return 0 with an invalid closestNode.
            var closestCell = ((ICharacter) this).FindClosestUnblockedNeighboor(destinationAnchor.CurrentCell);
            if (closestCell.IsValid())
            {
                int distance = Mathf.RoundToInt(navigationAnchor.CurrentCell.ComputeManhatanDistanceFromOtherCell(closestCell));
                TeleportToCell(closestCell);
                closestNode = closestCell;
                return distance;   
            }
        }
        else
        {
            // The search stops at any cell whose Manhattan distance to the target's cell is at
            // most 1, which is that cell or a neighbour of it.
            var path = NavigationAnchor.NavigationGridComponent.FindPathWithPredicate(navigationAnchor.CurrentCell,
                (cell) => cell.ComputeManhatanDistanceFromOtherCell(destinationAnchor.CurrentCell) <= 1.0f,
                NavigationContext.WalkableFlags, destinationAnchor.CurrentCell, -1, null, searchSpace);

            // A non-null path is expected to be non-empty, since its last node is read.
            if (path != null)
            {
                TeleportToCell(path[path.Count - 1]);
                closestNode = path[path.Count - 1];
                return path.Count;
            }
        }

        closestNode = NavigationNode.invalid;
        return 0;
    }

    public void TeleportToPosition(Vector3 position)
    {
        // Snaps the world position to a grid node using the original's navigation context.
        TeleportToCell(NavigationAnchor.NavigationGridComponent.FindNodeFromPosition(position, NavigationContext));
    }

    public void TeleportToCell(NavigationNode targetCell)
    {
        // The transform and the anchor are moved together so that the visible position and the
        // grid cell agree.
        transform.position = targetCell.GetPosition();
        NavigationAnchor.SetCell(targetCell);
    }

    private void Update()
    {
        
    }

    public void ClearPreviewModifiers()
    {
        previewAttributesComponent.ClearPreviewModifiers();
        
        if (leftHandWeapon != null)
        {
            var attributesComponent = leftHandWeapon.AttributesComponent as PreviewAttributesComponent;
            attributesComponent?.ClearPreviewModifiers();
        }
        
        if (rightHandWeapon != null)
        {
            var attributesComponent = rightHandWeapon.AttributesComponent as PreviewAttributesComponent;
            attributesComponent?.ClearPreviewModifiers();
        }
    }

    public void OnTargetedByCard(CardLogic card)
    {
    }

    public void OnPositionChangedByCard()
    {
    }

    /// <summary>
    /// Returns the GameObject's name.
    /// </summary>
    public override string ToString()
    {
        return name;
    }
    
    /// <summary>
    /// Together with GetVariableValue, this lets expressions see the preview as an ICharacter
    /// value.
    /// </summary>
    public Type GetVariableType()
    {
        return typeof(ICharacter);
    }

    public object GetVariableValue()
    {
        return this;
    }

    /// <summary>
    /// Triggered effects come from the original character, not from any preview state.
    /// </summary>
    public IEnumerable<CharacterTriggeredEffects> EnumerateTriggeredEffects()
    {
        return originalCharacter.EnumerateTriggeredEffects();
    }
}
