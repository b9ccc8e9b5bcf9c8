/*
 * Makes a map character a Unity component that caches its sibling components in Awake, then on
 * enable looks up the global managers, subscribes to the battle manager's start and end events and
 * switches its colliders, selection and locus on. Disabling, dying or destruction undo that setup
 * once, guarded by the characterActivated flag. When a battle that includes the character starts,
 * it adds its serialized modifiers, HeroWeapon modifiers and a turn-draw bonus to the battle
 * manager's attributes, and keeps each reference so they can be removed at battle end. Move
 * requests are resolved on the navigation grid and handed to the locomotion component, and
 * teleporting characters get a two-node path. A reference-counted head-shot camera renders the
 * character into a shared render texture while it is moved to a preview layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Battle;
using CardEngine;
using CardEngine.CardEffect;
using CardEngine.CardEffect.Triggers;
using CardEngine.Debugging;
using Dino.LocalizationKeyGenerator;
using Cysharp.Threading.Tasks;
using ExpressionEngine;
using GameplayAttributes;
using Sirenix.OdinInspector;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

using EVROLIN.DebugGUI;
using EVROLIN.GameUI;
using EVROLIN.Navigation;
using EVROLIN.WorldMap;
using AnimationFsm;
using System.Security;
using System.Threading;
using UnityEngine.SceneManagement;

namespace EVROLIN
{
	/// <summary>
	/// Unity adds these components next to this one in the editor, so Awake can look up the anchor
	/// and locomotion component on the same object.
	/// </summary>
	[RequireComponent(typeof(LifeComponent),
		typeof(NavigationAnchorComponent))]
	[RequireComponent(typeof(SelectableObject), typeof(LocomotionComponent))]
	public class Character : MonoBehaviour, ICharacter, IAttributesProvider, IAdditionalVariableInfo, IDrawDebugGUI
	{
		protected const string         tabGroup     = "tabgroup";
		protected const string         baseConfigTab = "Base Config";
		protected const string         modifiersTab  = "Modifiers";
		protected const string         generalTab    = "General";
		protected const string         reactionTab   = "Reactions";

		[SerializeField, AutoKey("{rootName}_Name")]
		private LocalizedString characterName;

		[SerializeField, LocalizedStringOptional, AutoKey("{rootName}_Description")]
		private LocalizedString characterDescription;

		/// <summary>
		/// A live character is its own original, so code that receives either a character or its
		/// preview can reach the real one through this property.
		/// </summary>
		public Character  OriginalCharacter => this;

		public LocalizedString GetCharacterName ()
		{
			return characterName;
		}

		public LocalizedString GetCharacterDescription ()
		{
			return characterDescription;
		}

		/// <summary>
		/// Added to the battle manager's attributes when a battle that includes this character
		/// starts, and removed again when that battle ends.
		/// </summary>
		[SerializeField]
		private List<SerializedModifier>  battleManagerModifiers;

		[SerializeField]
		List<HelpData>   additionalHelpData = new List<HelpData>();

		public List<HelpData>   AdditionalHelpData 
		{
			get { return additionalHelpData; }
		}

		[SerializeField]
		protected CharacterFilter    characterFlags;

		public LocomotionStyle       LocomotionStyle => locomotionComponent.CurrentLocomotionStyle;

		[SerializeField]
		protected UnityEngine.Camera             headShotCamera;
		/// <summary>
		/// Only SetSelected and SetTargeted change these two flags, and their callbacks fire only
		/// when the value actually changes.
		/// </summary>
		private bool                 isSelected;
		private bool                 isTargeted;
		protected NavigationGridComponentBase navigationGridComponent;
		protected NavigationAnchorComponent   navigationAnchor;

		NavigationContext    navigationContext;
		public NavigationContext    NavigationContext => navigationContext;

		public NavigationAnchorComponentBase NavigationAnchor => navigationAnchor;

		protected CharactersManager    charactersManager;
		protected BattleManager        battleManager;
		protected CardEffectDebugger   cardEffectDebugger;

		/// <summary>
		/// The texture is created on the first StartHeadShotCamera call and then reused; the
		/// counter holds how many callers currently use the camera.
		/// </summary>
		RenderTexture    headShotRenderTexture = null;
		int              headShotCameraRefCount = 0;

		protected LineWorkWrapper      lineWorkWrapper;
		protected AttributesComponent attributesComponent;
		protected LifeComponent       lifeComponent;
		protected Animator             animator;
		protected IntAttribute         movementRangeAttribute;
		protected LocomotionComponent  locomotionComponent;

		public BaseLifeComponent    LifeComponent => lifeComponent;
		
		public IAttributesComponent AttributesComponent => attributesComponent;
		public CardEffectDebugger   CardEffectDebugger => cardEffectDebugger;
		
		/// <summary>
		/// Returns 0 whenever CanMove reports false, even if the movement range attribute still has
		/// points left.
		/// </summary>
		public int           MovementRangeLeft
		{
			get
			{
				if (! this.CanMove ()) {
					return 0;
				}

				return attributesComponent.GetCurrentValue(movementRangeAttribute);
			}
		}

		/// <summary>
		/// OR-ing with All leaves All unchanged only if no bit lies outside it. For example, if All
		/// were 0b0111, a value of 0b1001 gives 0b1111 and is rejected. The zero check and the
		/// message read the serialized characterFlags field, not the argument.
		/// </summary>
		private bool         ValidateCharacterFlags(CharacterFilter characterFilter, ref string errorMessage)
		{
			if ((characterFilter | CharacterFilter.All) != CharacterFilter.All) {
				errorMessage = String.Format ("You character flags seems corrupted. Value = {0}", (int) characterFlags);
				return false;
			}

			if (characterFlags == 0) {
				errorMessage = $"Pleasae set your character flags";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Found among the children in Awake; DrawDebugGUI reads it without a null check.
		/// </summary>
		AnimationStateMachineControllerBase fsmController;
		public AnimationStateMachineControllerBase FsmController => fsmController;

		/// <summary>
		/// EnumerateTriggeredEffects merges these inline entries, the reaction assets and the
		/// reactions held in the attributes.
		/// </summary>
		[SerializeField]
		List<CharacterTriggeredEffects>       triggeredEffects = new List<CharacterTriggeredEffects> ();
		
		[SerializeField]
		List<CharacterReactionSO>       triggeredEffectsSO = new List<CharacterReactionSO> ();

		PreviewCharacter mentalRepresentation;

		public PreviewCharacter    MentalRepresentation  => mentalRepresentation;

		public void SetMentalRepresentation (PreviewCharacter mentalRepresentation)
		{
			this.mentalRepresentation = mentalRepresentation;
		}

		public virtual bool MatchFilter (CharacterFilter filter, MatchingPolicy matchingPolicy = MatchingPolicy.Any)
		{
			return MatchFilter (characterFlags, filter, matchingPolicy);
		}

		/// <summary>
		/// Any needs at least one shared bit, All needs every filter bit set, and ExactMatch needs
		/// equal values. With flags 0b0101 and filter 0b0100, Any and All are true and ExactMatch
		/// is false; with filter 0b0110 only Any is true. An unknown policy yields false.
		/// </summary>
		protected static bool MatchFilter (CharacterFilter characterFlags, CharacterFilter filter, MatchingPolicy matchingPolicy)
		{
			switch (matchingPolicy) {
				case MatchingPolicy.Any:
					return (characterFlags & filter) != 0;
				case MatchingPolicy.All:
					return (characterFlags & filter) == filter;
				case MatchingPolicy.ExactMatch:
					return characterFlags == filter;
			}

			return false;
		}

		public bool    IsSelected () { return isSelected; }
		public bool    IsTargeted () { return isTargeted; }
		public bool    IsFollowingPath () { return locomotionComponent.IsFollowingPath (); }
		public bool    IsMoving () { return locomotionComponent.IsMoving (); }

		/// <summary>
		/// Calling this again with the current value does nothing, so OnSelected and OnUnSelected
		/// only run on a real transition.
		/// </summary>
		public void    SetSelected (bool selected)
		{
			if (isSelected != selected) {
				isSelected = selected;
				if (selected) {
					OnSelected ();
				}
				else {
					OnUnSelected ();
				}
			}
		}

		public void SetTargeted (bool targeted)
		{
			if (isTargeted != targeted) {
				isTargeted = targeted;
				if (targeted) {
					OnTargeted ();
				}
				else {
					OnUnTargeted ();
				}
			}
		}
		protected virtual void OnSelected ()
		{
			UpdateTargetOutline ();
		}

		protected virtual void OnUnSelected ()
		{
			UpdateTargetOutline ();
		}

		protected virtual void OnTargeted ()
		{
			UpdateTargetOutline ();
		}

		protected virtual void OnUnTargeted ()
		{
			UpdateTargetOutline ();
		}

		void UpdateTargetOutline ()
		{

		}

		/// <summary>
		/// The base character has no weapons; subclasses override this together with LeftHandWeapon
		/// and RightHandWeapon.
		/// </summary>
		public virtual bool HasAnyWeaponOf (HeroWeapon.CategoryFlags weapons)
		{
			return false;
		}

		/// <summary>
		/// Only caches references here. Managers are looked up later, when the character is
		/// activated. The onDie listener is added only if a LifeComponent exists, and a missing
		/// anchor is logged but Awake still finishes.
		/// </summary>
		protected virtual void Awake ()
		{
			movementRangeAttribute = GlobalSettings.GameplayAttributes.movementRange;

			animator = GetComponent<Animator>(); 
			lineWorkWrapper = GetComponent<LineWorkWrapper> ();
			attributesComponent = GetComponent<AttributesComponent>();
			locomotionComponent = GetComponent<LocomotionComponent>();
			fsmController = GetComponentInChildren<AnimationStateMachineControllerBase> ();

			if (TryGetComponent (out lifeComponent)) {
				lifeComponent.onDie.AddListener (OnDie);
			}

			if (! TryGetComponent (out navigationAnchor)) {
				Debug.LogError ("You Character doesn't have an Anchor");
			}

			navigationContext = GetComponent<NavigationContext>();
		}

		/// <summary>
		/// Makes the CharacterController collide only with the collision manager's locomotion
		/// layers, by including that mask and excluding its bitwise complement, which covers every
		/// other layer.
		/// </summary>
		private void Start ()
		{
			if (TryGetComponent<CharacterController> (out var characterController) ) {
				var collisionManager = GameManagers.GetManager<CollisionManager> ();
				characterController.includeLayers = collisionManager.LocomotionLayers;
				characterController.excludeLayers = ~collisionManager.LocomotionLayers;
			} 
		}

		/// <summary>
		/// Keeps activation and deactivation paired. Because disable, death and destruction all
		/// call DeactivateCharacter, a character that died and is later disabled or destroyed runs
		/// OnDeactivateCharacter only once.
		/// </summary>
		bool characterActivated = false;

		protected void ActivateCharacter ()
		{
			if (!characterActivated) {
				OnActivateCharacter ();
			} 

			characterActivated = true;
		}

		/// <summary>
		/// isInBattle is reset before the battle events are subscribed. OnEnable then catches up
		/// with a battle that is already running. The card effect debugger is optional, so
		/// cardEffectDebugger may stay null.
		/// </summary>
		protected virtual void OnActivateCharacter ()
		{
			if (lineWorkWrapper) {
				lineWorkWrapper.SetSeeThrough (true);
			}

			isInBattle = false;

			if (headShotCamera) {
				headShotCamera.gameObject.SetActive (false);
			}

			charactersManager = GameManagers.GetManager<CharactersManager> ();
			battleManager     = GameManagers.GetManager<BattleManager> ();
			cardEffectDebugger = GameManagers.TryGetManager<CardEffectDebugger> ();

			battleManager.onBattleStart.AddListener (OnBattleStartInternal);
			battleManager.onBattleEnd.AddListener (OnBattleEndInternal);

			navigationGridComponent = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase> ();
			ActivateColliders ();
		}

		/// <summary>
		/// Returns null when no head-shot camera is assigned. The camera is switched on and the
		/// hierarchy is moved to the preview layer only on the first reference. For example, two
		/// callers raise the count to 2; the first stop leaves it at 1, and only the second
		/// restores the layer and turns the camera off.
		/// </summary>
		public RenderTexture    StartHeadShotCamera ()
		{
			if (headShotCamera) {
				if (headShotRenderTexture == null) {
					headShotRenderTexture = new RenderTexture(256, 256, 16);
				}
				headShotCamera.targetTexture = headShotRenderTexture;

				if (headShotCameraRefCount == 0) {
					headShotCamera.gameObject.SetActive (true);
					ApplyLayerRecursively(gameObject, GlobalSettings.Settings.charactersPreviewLayer, true);
				}
				headShotCameraRefCount += 1;

				return headShotRenderTexture;
			}

			return null;
		}

		public void    StopHeadShotCamera (RenderTexture renderTexture)
		{
			if (headShotCamera) {
				// Clamped at zero, so extra stop calls cannot push the count negative and break
				// the next start.
				headShotCameraRefCount = Mathf.Max (0, headShotCameraRefCount - 1);
				if (headShotCameraRefCount == 0) {
					ApplyLayerRecursively(gameObject, GlobalSettings.Settings.charactersLayer, true);
					headShotCamera.gameObject.SetActive (false);
				}
			}
		}

		/// <summary>
		/// Set only while this character takes part in the current battle, so OnBattleStart and
		/// OnBattleEnd run in matching pairs.
		/// </summary>
		bool isInBattle;
		private void OnBattleStartInternal ()
		{
			// The battle-start event reaches every active character, but only those the battle
			// manager reports as participants react.
			if (! isInBattle && battleManager.IsPartOfBattle (this)) {
				isInBattle = true;
				OnBattleStart ();
			}
		}

		private void OnBattleEndInternal ()
		{
			if (isInBattle) {
				if (lineWorkWrapper) lineWorkWrapper.SetSelected (false);
				OnBattleEnd ();
				isInBattle = false;
			}
		}

		protected void DeactivateCharacter ()
		{
			if (characterActivated) {
				OnDeactivateCharacter ();
			}

			characterActivated = false;
		}

		/// <summary>
		/// Unsubscribes first, then ends any battle in progress, so a character removed mid-battle
		/// takes its modifiers off the battle manager. It also stops blocking grid cells.
		/// </summary>
		protected virtual void OnDeactivateCharacter ()
		{
			if (lineWorkWrapper) {
				lineWorkWrapper.SetSeeThrough (false);
			}

			battleManager.onBattleStart.RemoveListener (OnBattleStartInternal);
			battleManager.onBattleEnd.RemoveListener (OnBattleEndInternal);
			OnBattleEndInternal ();
			ActivateColliders (false);
		}

		/// <summary>
		/// Toggles every child collider. Deactivation also makes the anchor non-blocking, so a
		/// deactivated character no longer occupies its cell; reactivation restores the anchor's
		/// original blocking mode. SelectableObject and Locus are toggled only when present.
		/// </summary>
		public void    ActivateColliders (bool activate = true)
		{
			foreach (var collider in GetComponentsInChildren<Collider> ()) {
				collider.enabled = activate;
			}

			if (activate) {
				navigationAnchor.RestoreOriginalBlockingMode (); 
				if (TryGetComponent (out SelectableObject selectableObject)) {
					selectableObject.enabled = true;
				}

				if (TryGetComponent (out Locus locus)) {
					locus.enabled = true;
				}
			}
			else {
				navigationAnchor.SetBlockingMode (NavigationAnchorComponentBase.BlockingMode.NoneBlocking); 
				if (TryGetComponent (out SelectableObject selectableObject)) {
					selectableObject.enabled = false;
				}

				if (TryGetComponent (out Locus locus)) {
					locus.enabled = false;
				}
			}
		}

		private void OnEnable ()
		{
			// Must run first, because battleManager is assigned during activation and is used on
			// the next line. A character enabled mid-battle joins through OnBattleStartInternal,
			// which still checks participation.
			ActivateCharacter ();
			if (battleManager.IsInBattle ()) {
				OnBattleStartInternal ();
			}
		}

		protected virtual void OnBattleStart ()
		{
			ApplyBattleManagerModifiers ();
		}

		private void OnDisable ()
		{
			DeactivateCharacter ();
		}

		protected virtual void OnBattleEnd ()
		{
			RemoveBattleManagerModifiers ();
		}

		protected virtual void OnDie ()
		{
			DeactivateCharacter ();
		}

		protected virtual void OnDestroy ()
		{
			DeactivateCharacter ();
		}

		#region Card reactions, movement and turn phases

		public virtual void OnTargetedByCard (CardLogic card) { }
		public virtual void OnPositionChangedByCard () { }
		
		/// <summary>
		/// Returns the number of nodes in the path that was followed, or 0 when no path is found or
		/// no locomotion component exists. A supplied path is used as given; otherwise one is
		/// searched with the context's walkable flags. Teleporting skips the search and returns the
		/// rounded Manhattan distance instead, so a distance of 4.0 returns 4.
		/// </summary>
		public virtual int MoveTo (NavigationNode destination, Quaternion? rotation = null, List<NavigationNode> searchSpace = null, bool forceRun = false, List<NavigationNode> path = null)
		{
			if (locomotionComponent) {
				
				if (locomotionComponent.CurrentLocomotionStyle == LocomotionStyle.Teleport) {
					List<NavigationNode> path1 = new List<NavigationNode> { navigationAnchor.CurrentCell, destination };
					locomotionComponent.FollowPath (path1, searchSpace, forceRun, 0, rotation);
					return Mathf.RoundToInt(navigationAnchor.CurrentCell.ComputeManhatanDistanceFromOtherCell (destination));
				}

				if (path == null) {
					path = navigationGridComponent.FindPath (navigationAnchor.CurrentCell, destination, NavigationContext.WalkableFlags, searchSpace);
				}
				
				if ( path != null ) {
					
					// Marks the destination as reserved while the character walks there. The local
					// handler removes the flag and unregisters itself, so it runs only for the
					// completion of this move.
					var destinationCellFlags = new CellFlagsContainer (CellFlags.ReservedDestination);
					destination.AddAdditionalFlags (destinationCellFlags);

					void OnFollowCompleted (GameObject obj)
					{
						destination.RemoveAdditionalFlags (destinationCellFlags);
						locomotionComponent.onFollowPathComplete.RemoveListener (OnFollowCompleted);
					}

					locomotionComponent.onFollowPathComplete.AddListener (OnFollowCompleted);
					locomotionComponent.FollowPath (path, searchSpace, forceRun, 0, rotation);
					return path.Count;
				}
			}
			else {
				Debug.LogError ("Trying to follow a path without a Locomotion Component");
			}

			return 0;
		}
		
		/// <summary>
		/// A blocking anchor is reached by any cell within Manhattan distance 1 of its cell; a
		/// non-blocking anchor only by its own cell. The character ends up facing the anchor with
		/// the direction flattened to the horizontal plane. closestNode is the last node of the
		/// path, or NavigationNode.invalid when the method returns 0.
		/// </summary>
		public virtual int MoveToNavigationAnchor (NavigationAnchorComponentBase destinationAnchor, out NavigationNode closestNode, List<NavigationNode> searchSpace = null, bool forceRun = false)
		{
			if (locomotionComponent) {

				if (locomotionComponent.CurrentLocomotionStyle == LocomotionStyle.Teleport) {
					// Teleporting does not search the grid; it jumps straight to the nearest
					// unblocked neighbour of the anchor's cell.
					var closestCell = ((ICharacter) this).FindClosestUnblockedNeighboor (destinationAnchor.CurrentCell);

					var path1 = new List<NavigationNode> { navigationAnchor.CurrentCell, closestCell };
					var direction = (destinationAnchor.CurrentCell.GetPosition () - path1[^1].GetPosition ());
					direction.y = 0;
					direction.Normalize ();
					locomotionComponent.FollowPath (path1, searchSpace, forceRun, 0, Quaternion.LookRotation (direction));
					closestNode = path1[^1];
					return Mathf.RoundToInt (navigationAnchor.CurrentCell.ComputeManhatanDistanceFromOtherCell (closestCell));
				}

				var path = navigationGridComponent.FindPathWithPredicate(navigationAnchor.CurrentCell,
						cell => {
						if (destinationAnchor.IsBlocking) {
							return cell.ComputeManhatanDistanceFromOtherCell (destinationAnchor.CurrentCell) <= 1.0f;
						}
						else {
							return cell == destinationAnchor.CurrentCell;
						}
					},
					NavigationContext.WalkableFlags,
					destinationAnchor.CurrentCell,
					-1,
					null,
					searchSpace: searchSpace);

				if (path != null) {
					var direction = (destinationAnchor.CurrentCell.GetPosition() - path[^1].GetPosition());
					direction.y = 0;
					direction.Normalize();

					locomotionComponent.FollowPath (path, searchSpace, forceRun, 0, Quaternion.LookRotation(direction));
					closestNode = path[^1];
					return path.Count;
				}
			}
			else {
				Debug.LogError ("Trying to follow a path without a Locomotion Component");
			}

			closestNode = NavigationNode.invalid;
			return 0;
		}
		
		protected virtual void OnBeginCharacterPhase ()
		{

		}

		/// <summary>
		/// Clears the life component's record of last attackers at the end of each of this
		/// character's phases.
		/// </summary>
		protected virtual void OnEndCharacterPhase ()
		{
			lifeComponent.ClearLastAttackers ();
		}

		/// <summary>
		/// The take-damage trigger is raised only when bleeding dealt positive damage, and isLethal
		/// reflects life after the bleed. Death is checked again after the effects have been
		/// awaited, and only then is the die trigger raised. Each pooled trigger is released after
		/// its effects finish.
		/// </summary>
		public async UniTask ApplyBleeding (CancellationToken cancellationToken = default)
		{
			int bleedingValue = LifeComponent.ApplyBleeding ();
			if (bleedingValue> 0) {
				OnCharacterTakeDamage triggerData =
					TriggerPool.Acquire<OnCharacterTakeDamage> ()
					           .Init (this, new DamageContext (
						           bleedingValue,
						           null,
						           null,
						           DamageType.Bleeding), bleedingValue, isLethal: LifeComponent.IsDead ());
				await battleManager.ApplyTriggeredEffects (triggerData, cancellationToken: cancellationToken);
				TriggerPool.Release (triggerData);
				
				if (LifeComponent.IsDead ()) {
					OnCharacterDie dieTriggerData =
						TriggerPool.Acquire<OnCharacterDie> ()
						           .Init (this, new DamageContext ());
					await battleManager.ApplyTriggeredEffects (dieTriggerData, cancellationToken: cancellationToken);
					TriggerPool.Release (dieTriggerData);
				}
			}
		}
		
		/// <summary>
		/// Holds exactly the references added to the battle manager, so removal leaves modifiers
		/// from other characters in place.
		/// </summary>
		readonly HashSet<ModifierReference> appliedModifiers = new HashSet<ModifierReference>();

		/// <summary>
		/// Only HeroWeapon instances contribute weapon modifiers, and the base weapons are null. A
		/// non-zero characterTurnDraw becomes a permanent additive base-value modifier on the
		/// battle's turnDraw; a value of 2 adds 2 to the base turn draw.
		/// </summary>
		private void ApplyBattleManagerModifiers ()
		{
			void ApplyWeaponBattleManagerModifiers (IWeapon weapon, AttributesComponent battleAttributes)
			{
				if (weapon is HeroWeapon aHeroWeapon) {
					aHeroWeapon.ApplyBattleManagerModifiers (battleAttributes, appliedModifiers);
				}
			}

			if (battleManager.TryGetComponent (out AttributesComponent battleManagerAttributes)) {
				foreach (var modifier in battleManagerModifiers) {
					var appliedModifier = battleManagerAttributes.AddModifier (modifier.Modifier);
					appliedModifiers.Add (appliedModifier);
				}

				ApplyWeaponBattleManagerModifiers (RightHandWeapon, battleManagerAttributes);
				ApplyWeaponBattleManagerModifiers (LeftHandWeapon,  battleManagerAttributes);


				var turnDraw = AttributesComponent.TryGetCurrentValue (GlobalSettings.GameplayAttributes.characterTurnDraw, 0);
				if (turnDraw != 0) {
					var modifierReference = battleManagerAttributes.AddModifier (
						new IntModifier (
							GlobalSettings.GameplayAttributes.turnDraw,
							turnDraw, ValueOperation.Add,
							Modifier.Target.BaseValue,
							LifeSpan.Permanent,
							1));
					appliedModifiers.Add (modifierReference);
				}
			}
			else {
				Debug.LogError ("Can't find attribute component on battle manager");
			}
		}

		private void RemoveBattleManagerModifiers ()
		{
			// The battleManager check uses Unity's null test, so teardown after the manager was
			// destroyed is skipped. If the attributes component is missing, the recorded
			// references are kept.
			if (battleManager && battleManager.TryGetComponent (out AttributesComponent battleManagerAttributes)) {
				foreach (var modifierReference in appliedModifiers) {
					battleManagerAttributes.RemoveModifier (modifierReference);
				}
				appliedModifiers.Clear ();
			} 
		}

		protected bool IsMobile ()
		{
			// Reads the mobile attribute, which defaults to false when the attributes do not
			// define it.
			return attributesComponent.TryGetCurrentValue (GlobalSettings.GameplayAttributes.mobile, false);
		}


		public virtual IWeapon LeftHandWeapon => null;
		public virtual IWeapon RightHandWeapon => null;
		/// <summary>
		/// Each call returns a new empty list.
		/// </summary>
		public virtual List<MonsterCardDescriptor> GetActionList () => new List<MonsterCardDescriptor> ();

		#endregion

		public IEnumerable<CharacterTriggeredEffects> GetTriggeredEffectToShowInCharacterStats ()
		{
			foreach (var effect in EnumerateTriggeredEffects ()) {
				if (effect != null && effect.showInCharacterStatPanel) {
					yield return effect;
				}
			}
		}

		/// <summary>
		/// GetComponentsInChildren includes the root itself. Objects already on the selection
		/// collider layer keep it unless that setting is 0. With ignoreRectTransform set, UI
		/// objects keep their layer.
		/// </summary>
		public static void ApplyLayerRecursively(GameObject rootGao, int layer, bool ignoreRectTransform = false)
		{
			foreach (var child in rootGao.GetComponentsInChildren<Transform>()) {
				if (GlobalSettings.Settings.selectionColliderLayer == 0 ||  child.gameObject.layer !=  GlobalSettings.Settings.selectionColliderLayer ) {
					if (!ignoreRectTransform || ! (child as RectTransform)) {
						child.gameObject.layer = layer;
					}
				}
			}
		}

		/// <summary>
		/// Produced lazily, in this order: inline entries, reaction assets, then the current
		/// characterReactions attribute value, which is read only when enumeration reaches it.
		/// Serialized entries may be null, so callers filter them.
		/// </summary>
		public IEnumerable<CharacterTriggeredEffects>    EnumerateTriggeredEffects()
		{
			foreach (var e in triggeredEffects) {
				yield return e;
			}

			foreach (var e in triggeredEffectsSO) {
				yield return e.triggeredEffects;
			}
			
			foreach (CharacterReactionSO e in attributesComponent.GetCurrentValue (GlobalSettings.GameplayAttributes.characterReactions)) {
				yield return e.triggeredEffects;
			}
		}
		
		#region IAdditionalVariableInfo

		/// <summary>
		/// Lets the expression engine expose this character as a variable typed ICharacter.
		/// </summary>
		public Type GetVariableType()
		{
			return typeof(ICharacter);
		}

		public object GetVariableValue()
		{
			return this;
		}

		public string GetDebugGUIName ()
		{
			return "Character";
		}

		/// <summary>
		/// These explicit ICharacter members forward to the Unity Component methods of the same
		/// name.
		/// </summary>
		bool ICharacter.TryGetComponent<T> (out T component)
		{
			return TryGetComponent (out component);
		}

		T ICharacter.GetComponent<T> ()
		{
			return GetComponent<T> ();
		}

		T[] ICharacter.GetComponentsInChildren<T> ()
		{
			return GetComponentsInChildren<T> ();
		}
		
		T ICharacter.GetComponentInChildren<T> ()
		{
			return GetComponentInChildren<T> ();
		}

		Transform   ICharacter.transform => transform;
		string      ICharacter.name => name;
		GameObject  ICharacter.gameObject => gameObject;

		#endregion
		#region IDrawDebugGUI

		public virtual void DrawDebugGUI ()
		{
			GUILayout.Label ("Animation: ");
			DebugGUI.Helpers.BeginIndent ();
			DebugGUI.Helpers.LabelField ("Macro State", $"{fsmController.GetCurrentMacroState ()}");
			DebugGUI.Helpers.LabelField ("State", fsmController.StateMachine.CurrentState);
			DebugGUI.Helpers.LabelField ("Is Jumping", $"{fsmController.IsInJumpingState ()}");
			DebugGUI.Helpers.LabelField ("Is Playing Action", $"{fsmController.IsPlayingAction ()}");
			DebugGUI.Helpers.EndIndent ();
		}

		#endregion
	}
}
