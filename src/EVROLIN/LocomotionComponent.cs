/*
 * Moves a CharacterController-driven character on a navigation grid in one of four ways: following
 * a node path, being pushed a number of cells along a force, a staged teleport, or a short snap to
 * a cell. Update runs while the controller is enabled. A teleport is stepped on its own. Otherwise
 * grounding is refreshed first, then the snap movement, or the sum of push and path movement, is
 * gathered into totalMovement. In NoAnimation mode that movement is applied right away. In the
 * other modes OnAnimatorMove adds root motion and applies it, so gravity and the controller Move
 * go through ApplyMovement. onStartMoving and onStopMoving bracket each movement, and their Awake
 * listeners freeze the locomotion style chosen at the start until the movement ends.
 */
using System;
using UnityEngine;
using FIMSpace.FProceduralAnimation;
using UnityEngine.Events;
using EVROLIN.Navigation;
using EVROLIN.DebugGUI;
using GameplayAttributes;
using ExpressionEngine;
using DG.Tweening;

namespace EVROLIN
{
    /// <summary>
    /// Unified component for locomotion.
    /// 
    /// Handles path following / pushes / teleport, using the locomotion style specified from the inspector
    /// Include animator control.
    /// 
    /// State : is considered "Moving" when following a path / being pushed / teleporting / snapping to a cell
    /// </summary>
    [RequireComponent(typeof(CharacterController), typeof(NavigationAnchorComponent))]
    public class LocomotionComponent : MonoBehaviour, IDrawDebugGUI
    {
        private const string speedGroup = "Speed Configuration";
        private const string teleportGroup = "Teleport Configuration";
        private const string debugGroup = "Debug";
        private const string animationGroup = "Animation Configuration";

        [SerializeField]
        private LocomotionStyle locomotionStyle;
        [SerializeField]
        private bool useSpecificBattleLocomotionStyle = false;
        [SerializeField]
        private LocomotionStyle battleLocomotionStyle;
        /// <summary>
        /// True when either the normal style or the style in effect during battle is Teleport;
        /// BattleLocomotionStyle falls back to the normal style, so a disabled battle style never
        /// makes this true on its own.
        /// </summary>
        private bool ShowTeleportConfig()
        {
            return LocomotionStyle == LocomotionStyle.Teleport || (BattleLocomotionStyle == LocomotionStyle.Teleport);
        }
        /// <summary>
        /// When set, a teleport tweens the transform scale to zero before moving and back to
        /// originalScale after, each tween lasting teleportScaleSpeed seconds.
        /// </summary>
        [SerializeField]
        private bool teleportScaleInOut;
        [SerializeField]
        private GameObject teleportFxPrefab;
        /// <summary>
        /// Seconds waited after the departure animation or scale-down finishes before the position
        /// actually changes (assigned in OnTeleportAnimDone).
        /// </summary>
        [SerializeField]
        private float teleportDelay = 1f;
        [SerializeField]
        private float teleportScaleSpeed = 0.5f;
        /// <summary>
        /// Not serialized, so these events exist only in code; Awake registers the listeners that
        /// lock and unlock the locomotion style.
        /// </summary>
        [NonSerialized]
        public UnityEvent<GameObject> onFollowPathComplete= new();
        [NonSerialized]
        public UnityEvent<GameObject> onStartMoving = new();
        [NonSerialized]
        public UnityEvent<GameObject> onStopMoving = new();

        /// <summary>
        /// Units per second added along transform.forward while walking a path, scaled by the speed
        /// factor; zero or less adds nothing, leaving only root motion to move the character.
        /// </summary>
        [SerializeField]
        private float locomotionMoveSpeed;
        /// <summary>
        /// Degrees per second; this is the default turn rate for RotateToward when no explicit
        /// speed is passed.
        /// </summary>
        [SerializeField, Sirenix.OdinInspector.Unit(Sirenix.OdinInspector.Units.DegreesPerSecond)]
        private float rotationSpeed = 270f;
        /// <summary>
        /// If the time needed to face the next target (angle / rotationSpeed) exceeds this many
        /// seconds, the speed factor drops to 0 so the character turns in place; 0 disables the
        /// check. Example: 135° at 270°/s needs 0.5 s, which stops forward motion for any threshold
        /// below 0.5.
        /// </summary>
        [SerializeField, Sirenix.OdinInspector.Unit(Sirenix.OdinInspector.Units.Second)]
        private float turnInPlaceThreeshold = 0;
        /// <summary>
        /// Downward acceleration subtracted from vertical velocity every ApplyMovement; the Fly
        /// style zeroes it while ascending and restores it from previousGravity.
        /// </summary>
        [SerializeField]
        private float gravity = 9.81f;

        /// <summary>
        /// With adaptSpeed, distanceCurve is sampled at the 2D distance to the path destination and
        /// rotationCurve at the remaining angle in degrees; the smaller of the two results becomes
        /// the speed factor.
        /// </summary>
        [SerializeField]
        private bool adaptSpeed;
        [SerializeField]
        private AnimationCurve distanceCurve;
        [SerializeField]
        private AnimationCurve rotationCurve;

        [SerializeField]
        private bool canJump = true;
        /// <summary>
        /// Minimum horizontal speed at take-off, and the floor the jump speed is held at while
        /// airborne.
        /// </summary>
        [SerializeField]
        private float jumpForwardSpeed = 2.5f;
        /// <summary>
        /// Quadratic drag on the jump horizontal speed, applied per second in FollowPath.
        /// </summary>
        [SerializeField]
        private float jumpFriction = 0.2f;
        [SerializeField]
        private float ascendingSpeed = 1f;
        /// <summary>
        /// Rate at which the speed factor approaches its new target each frame; see the smoothing
        /// step in FollowPath.
        /// </summary>
        [SerializeField]
        private float speedFactorTransitionSpeed = 10f;

        /// <summary>
        /// NoAnimation applies movement from Update; Mecanism and AnimationFsm defer it to
        /// OnAnimatorMove so root motion can be added.
        /// </summary>
        [SerializeField]
        private AnimationMode animationMode = AnimationMode.Mecanism;

        [SerializeField]
        private Animator animator;
        /// <summary>
        /// These names are hashed in Awake only in Mecanism mode with an animator; otherwise the
        /// ids stay 0, which the animator setters treat as "no parameter".
        /// </summary>
        [SerializeField, Sirenix.OdinInspector.ShowIf(nameof(animationMode), AnimationMode.Mecanism)]
        private string animatorJumpTrigger = "jump";
        [SerializeField, Sirenix.OdinInspector.ShowIf(nameof(animationMode), AnimationMode.Mecanism)]
        private string animatorJumpStateParameter = "";
        [SerializeField, Sirenix.OdinInspector.ShowIf(nameof(animationMode), AnimationMode.Mecanism)]
        private string animatorGroundedParameter = "grounded";
        [SerializeField, Sirenix.OdinInspector.ShowIf(nameof(animationMode), AnimationMode.Mecanism)]
        private string animatorLocomotionParameter = "locomotion";
        /// <summary>
        /// In AnimationFsm mode this controller supplies the Animator, jump state, locomotion speed
        /// ratio and the optional teleport animation state.
        /// </summary>
        [SerializeField]
        private AnimationFsm.AnimationStateMachineControllerBase animationFsm;

        [SerializeField]
        private bool debugDraw, debugDrawGrounded;

        /// <summary>
        /// Result of CreatePushContext: the intended push line, where the grid stopped it, and who
        /// was hit; kept in pushContext while the push runs.
        /// </summary>
        public class PushContext
        {
            /// <summary>
            /// Ideal end point: origin + normalized force * cell size * cell count, regardless of
            /// obstacles.
            /// </summary>
            public Vector3 pushDestination;
            /// <summary>
            /// Position of the cell where the grid raycast stopped, or pushDestination when nothing
            /// stopped it; UpdatePush ends the push once past this point.
            /// </summary>
            public Vector3 pushDestinationOnNavigationGrid;
            public Vector3 pushOrigin;
            public Vector3 pushForce;
            public ICharacter pusher;
            /// <summary>
            /// Cell returned by the raycast as blocking, or NavigationNode.invalid when the full
            /// distance was clear.
            /// </summary>
            public NavigationNode pushIntersectingCell;
            /// <summary>
            /// Living character found on a blocking cell; it takes push damage too if the push ends
            /// short.
            /// </summary>
            public BaseLifeComponent lifeComponentOnIntersection;
            /// <summary>
            /// Cells accepted by the raycast, in order; only allocated when a trajectory was
            /// requested.
            /// </summary>
            public System.Collections.Generic.List<NavigationNode> pushTrajectory;
        }

        /// <summary>
        /// Holds the style captured when movement starts and is cleared when it stops, so a battle
        /// starting or ending mid-move does not switch styles.
        /// </summary>
        private System.Nullable<LocomotionStyle> lockedLocomotionStyle;
        /// <summary>
        /// Priority: locked style first, then the battle style when a battle is ongoing and a
        /// battle style is enabled, else the normal style.
        /// </summary>
        public LocomotionStyle CurrentLocomotionStyle
        {
            get
            {
                if (lockedLocomotionStyle is { } style) { return style; }
                if (battleManager != null && battleManager.IsInOnGoingBattle() && useSpecificBattleLocomotionStyle)
                { return battleLocomotionStyle; }
                return locomotionStyle;
            }
        }
        public LocomotionStyle LocomotionStyle => locomotionStyle;
        public LocomotionStyle BattleLocomotionStyle => useSpecificBattleLocomotionStyle ? battleLocomotionStyle : locomotionStyle;
        /// <summary>
        /// Horizontal magnitude of the controller velocity measured after the last Move; also the
        /// base for jump speed.
        /// </summary>
        public float HorizontalSpeed => horizontalSpeed;

        /// <summary>
        /// Looked up from the parents on each enable; its CellSize drives push length, pause radius
        /// and jump height.
        /// </summary>
        private NavigationGridComponentBase navigationGridComponent;
        /// <summary>
        /// Non-null only while a walked or flown path is active; teleports use teleportContext
        /// instead.
        /// </summary>
        private PathFollower currentPath;
        /// <summary>
        /// Created in Awake only when a SlomoComponent exists; used by the pause-on-cell slow
        /// motion.
        /// </summary>
        private SlomoId slomoId;
        private SlomoComponent slomoComponent;

        enum AnimationMode
        {
            NoAnimation,
            Mecanism,
            AnimationFsm
        }

        #region Members
        private NavigationAnchorComponent anchorComponent;
        private CharacterController characterController;
        private Battle.BattleManager battleManager;
        private LegsAnimator legsAnimator;
        /// <summary>
        /// Flags returned by the last CharacterController.Move; a side hit ends a push.
        /// </summary>
        private CollisionFlags lastCollision;
        /// <summary>
        /// Only the y component is used: jump impulse and accumulated gravity, integrated in
        /// ApplyMovement.
        /// </summary>
        private Vector3 characterVerticalVelocity;
        private PushContext pushContext;
        private int animatorJumpTriggerId;
        private int animatorGroundedParameterId;
        private int animatorLocomotionParameterId;
        private int animatorJumpStateParameterId;
        /// <summary>
        /// Set by Jump and cleared by the landing check in UpdateGrounded; while set, root motion
        /// is ignored (except in Fly style) and path movement uses jumpHorizontalSpeed.
        /// </summary>
        private bool isJumping;
        private float jumpHorizontalSpeed;
        // used for animation 
        private float horizontalSpeed;
        #endregion

        private void Awake()
        {
            characterController = GetComponent<CharacterController>();
            anchorComponent = GetComponent<NavigationAnchorComponent>();
            battleManager = GameManagers.GetManager<Battle.BattleManager>();
            // The slow-motion channel is created with Death and Hit macro-state flags.
            if (TryGetComponent(out slomoComponent)) { slomoId = slomoComponent.CreateSlomoId(AnimationFsm.MacroStateFlags.Death | AnimationFsm.MacroStateFlags.Hit); }

            if (animationMode == AnimationMode.Mecanism && animator != null)
            {
                animatorJumpTriggerId = Animator.StringToHash(animatorJumpTrigger);
                animatorGroundedParameterId = Animator.StringToHash(animatorGroundedParameter);
                animatorLocomotionParameterId = Animator.StringToHash(animatorLocomotionParameter);
                animatorJumpStateParameterId = Animator.StringToHash(animatorJumpStateParameter);
            }
            else if (animationMode == AnimationMode.AnimationFsm && animationFsm != null)
            {
                // In FSM mode the Animator is taken from the controller, so root motion
                // deltaPosition and the grounded setter use it.
                animator = animationFsm.Animator;
            }
            // Optional procedural legs; every call to it below is guarded by a null check.
            legsAnimator = GetComponentInChildren<LegsAnimator>();

            // The lock reads CurrentLocomotionStyle when the event fires, after the movement
            // context is created; onStopMoving releases it.
            onStartMoving.AddListener(go => lockedLocomotionStyle = CurrentLocomotionStyle);
            onStopMoving.AddListener(go => lockedLocomotionStyle = null);

            // Recorded once so a teleport scale-up returns to the authored scale.
            originalScale = transform.localScale;
        }

        /// <summary>
        /// Resets push, teleport, snap, jump and pause state, so re-enabling does not resume an
        /// interrupted push, teleport or snap.
        /// </summary>
        private void OnEnable()
        {
            navigationGridComponent = GetComponentInParent<NavigationGridComponentBase>();
            pushContext = null;
            teleportContext = null;
            teleportContext = null;
            totalMovement = Vector3.zero;
            isJumping = false;
            nodesToPauseOn.Clear();
            jumpHorizontalSpeed = 0f;
            horizontalSpeed = 0;
            snapingDestination = NavigationNode.invalid;
        }

        /// <summary>
        /// Counts an active teleport as path following, and reports false whenever the
        /// CharacterController is disabled.
        /// </summary>
        public bool IsFollowingPath()
        {
            return (currentPath != null && characterController.enabled) || IsTeleporting();
        }

        public bool IsTeleporting()
        {
            return teleportContext != null && characterController.enabled;
        }

        /// <summary>
        /// Snapping counts as moving even though it has no context object, which blocks Teleport
        /// and Push during a snap.
        /// </summary>
        public bool IsMoving()
        {
            return IsFollowingPath() || IsBeingPushed() || IsTeleporting() || snapingDestination != NavigationNode.invalid;
        }

        public bool IsBeingPushed()
        {
            return pushContext != null && characterController.enabled;
        }

        /// <summary>
        /// Without a path, this is the current cell position, so callers always get a position.
        /// </summary>
        public Vector3 Destination
        {
            get
            {
                if (currentPath == null) { return anchorComponent.CurrentCell.GetPosition(); }
                return currentPath.GetDestination();
            }
        }

        public NavigationNode DestinationCell
        {
            get
            {
                if (currentPath == null) { return anchorComponent.CurrentCell; }
                return currentPath.GetDestinationCell();
            }
        }

        /// <summary>
        /// Priority is path, then push, then teleport (just its start and end nodes); null when
        /// nothing is in progress.
        /// </summary>
        public System.Collections.Generic.List<NavigationNode> GetMovementTrajectory()
        {
            if (currentPath != null) { return currentPath.Path; }
            if (pushContext != null) { return pushContext.pushTrajectory; }
            if (teleportContext != null)
            {
                var res = new System.Collections.Generic.List<NavigationNode>();
                res.Add(teleportContext.startingNode);
                res.Add(teleportContext.destinationNode);
                return res;
            }
            return null;
        }

        /// <summary>
        /// Cells near which the character slows via slow motion; registered by RequestPauseOnCell
        /// and cleared by each new path, push or enable.
        /// </summary>
        private readonly System.Collections.Generic.List<EVROLIN.Navigation.NavigationNode> nodesToPauseOn = new();

        /// <summary>
        /// NavigationNode.invalid means no snap is in progress; UpdateSnaping and ApplyMovement
        /// clear it on arrival.
        /// </summary>
        private NavigationNode snapingDestination = NavigationNode.invalid;
        /// <summary>
        /// Starts moving along a node list: a teleport context when the style is Teleport,
        /// otherwise a PathFollower, with an optional start delay and arrival callback.
        /// </summary>
        public void FollowPath(
            System.Collections.Generic.List<NavigationNode> path,
            System.Collections.Generic.List<NavigationNode> navigableSpace = null,
            bool forceRun = false,
            float delay = 0,
            System.Nullable<Quaternion> rotation = null,
            Action onDestinationReached = null
            )
        {
            // Each new path starts with no pause cells; RequestPauseOnCell must be called again
            // after this.
            this.nodesToPauseOn.Clear();
            this.forceRun = forceRun;
            this.delay = delay;
            // A null or empty path only drops the current path; no events fire.
            if (path != null && path.Count > 0)
            {
                // A single node means the character is already there, so the callback and
                // onFollowPathComplete fire at once without onStartMoving or onStopMoving.
                if (path.Count == 1)
                {
                    // Le path est trivial / la destination est la cell actuelle
                    currentPath = null;
                    if (onDestinationReached != null) { onDestinationReached(); }
                    onFollowPathComplete.Invoke(gameObject);
                }
                else
                {
                    if (CurrentLocomotionStyle == LocomotionStyle.Teleport)
                    {
                        // Teleporting needs the FSM's teleport state, so only AnimationFsm mode
                        // builds a teleport context.
                        if (this.animationMode != AnimationMode.AnimationFsm)
                        {
                            Debug.LogError("Teleporting is not supported with mecanism animation mode");
                        }
                        else
                        {
                            // Unless a rotation is given, the character faces horizontally from
                            // its current position toward the last node.
                            var destination = path[path.Count - 1];
                            Vector3 dir = (destination.GetPosition() - transform.position);
                            dir.y = 0;
                            dir.Normalize();
                            Quaternion teleportRotation = rotation ?? Quaternion.LookRotation(dir);
                            // The delay is stored in the context and counted down in the Pending
                            // state.
                            teleportContext = new TeleportContext(path[0], path[path.Count - 1], teleportRotation, delay, onDestinationReached);
                        }
                    }
                    else
                    {
                        // The controller's stepOffset and the optional navigable space are handed
                        // to the follower.
                        currentPath = new PathFollower(anchorComponent, path, characterController.stepOffset, navigableSpace, onDestinationReached);
                    }
                    // Fired for both teleport and walking, after the context exists, so IsMoving
                    // is already true for listeners.
                    onStartMoving.Invoke(gameObject);
                }
            }
            else
            {
                currentPath = null;
            }
        }

        private bool forceRun;
        private float delay;

        /// <summary>
        /// Only signals the follower; currentPath stays set here and is released by the arrival
        /// check in FollowPath().
        /// </summary>
        public void StopFollowPath()
        {
            if (currentPath != null)
            {
                currentPath.Stop();
            }
        }

        /// <summary>
        /// Switches to FSM mode and sets the controller used by teleport, jump and speed-ratio
        /// calls.
        /// </summary>
        public void ConfigureAnimationFsm(AnimationFsm.AnimationStateMachineController controller)
        {
            animationMode = AnimationMode.AnimationFsm;
            animationFsm = controller;
        }

        public void Teleport(Vector3 destination)
        {
            Teleport(destination, transform.rotation);
        }

        /// <summary>
        /// An instant move that is refused while any movement runs; the start and stop events still
        /// fire around it, so the style lock is set and released.
        /// </summary>
        public void Teleport(Vector3 destination, Quaternion rotation)
        {
            if (!IsMoving())
            {
                onStartMoving.Invoke(gameObject);
                transform.SetPositionAndRotation(destination, rotation);
                // Syncs physics with the new transform before the anchor recomputes its cell and
                // the legs are reset.
                Physics.SyncTransforms();
                anchorComponent.Teleport();
                if (legsAnimator != null)
                {
                    legsAnimator.User_Teleport(destination);
                }
                onStopMoving.Invoke(gameObject);
            }
            else
            {
                Debug.LogError("Can't teleport a moving locomotion component (" + gameObject.name + ")");
            }
        }

        /// <summary>
        /// Builds a push by marching a grid raycast from the target's cell toward the ideal end
        /// point, recording where it is blocked and by whom.
        /// </summary>
        public static PushContext CreatePushContext(ICharacter pusher, ICharacter target, Vector3 pushForce, int amountOfCells, bool generatePushTrajectory = false)
        {
            var pushContext = new PushContext
            {
                pushOrigin = target.NavigationAnchor.CurrentCell.GetPosition(),
                pushForce = pushForce,
                pusher = pusher,
                pushTrajectory = generatePushTrajectory ? new System.Collections.Generic.List<NavigationNode>() : null
            };
            NavigationGridComponentBase navigationGridComponent = target.NavigationAnchor.NavigationGridComponent;
            // Example: origin (0,0,0), force (3,0,0), cell size 2 and 2 cells give pushDestination
            // (4,0,0); the force's magnitude does not affect distance.
            pushContext.pushDestination = pushContext.pushOrigin + pushForce.normalized * navigationGridComponent.CellSize * amountOfCells;
            var previousCell = target.NavigationAnchor.CurrentCell;
            // The callback accepts a cell by returning true. It rejects invalid cells, cells
            // higher than the last accepted one, and cells holding another living character; a
            // valid returned id is then treated as the blocking cell.
            GridNodeID intersectPush = navigationGridComponent.Raycast(pushContext.pushOrigin, pushContext.pushDestination,
                cellID =>
            {
                NavigationNode cell = navigationGridComponent.GetNavigationNode(cellID);
                if (!cell.IsValid())
                { return false; }
                // Compared with the last accepted cell, so a push can go down or stay level but
                // never climbs even one step.
                if (cell.GetPosition().y > previousCell.GetPosition().y)
                { return false; }

                if (navigationGridComponent.IsBlockedByAnAnchor(cellID))
                {
                    // A cell occupied only by the target itself or by dead characters does not
                    // stop the push.
                    if (cell.FindFirstAnchorsWithComponent<BaseLifeComponent>(component =>
                    {
                        return target.gameObject != component.gameObject && !component.IsDead();
                    }) != null)
                    {
                        pushContext.lifeComponentOnIntersection = cell.FindFirstAnchorsWithComponent<BaseLifeComponent>(component => !component.IsDead());
                        return false;
                    }
                }
                // Only accepted cells advance previousCell and join the trajectory.
                previousCell = cell;
                pushContext.pushTrajectory?.Add(cell);
                return true;
            }, false, target.NavigationAnchor.NavigationContext);

            // When blocked, the push ends at the blocking cell's position; otherwise it ends at
            // the full ideal destination.
            if (intersectPush.IsValid())
            {
                pushContext.pushIntersectingCell = navigationGridComponent.GetNavigationNode(intersectPush);
                pushContext.pushDestinationOnNavigationGrid = pushContext.pushIntersectingCell.GetPosition();
            }
            else
            {
                pushContext.pushIntersectingCell = NavigationNode.invalid;
                pushContext.pushDestinationOnNavigationGrid = pushContext.pushDestination;
            }
            return pushContext;
        }

        /// <summary>
        /// Pushes only when idle and when this object has a Character; otherwise nothing happens.
        /// </summary>
        public void Push(Character pusher, Vector3 pushForce, int amountOfCells)
        {
            if (!IsMoving())
            {

                nodesToPauseOn.Clear();
                if (TryGetComponent(out Character character))
                {
                    // Dead characters get their colliders back for the push; UpdatePush turns them
                    // off again when it ends.
                    if (character.LifeComponent.IsDead())
                    { character.ActivateColliders(activate: true); }
                    pushContext = CreatePushContext(pusher, character, pushForce, amountOfCells, true);
                    onStartMoving.Invoke(gameObject);
                }
            }
            else
            {
                Debug.LogError("You are trying to push a locomotion component while its moving");
            }
        }

        /// <summary>
        /// Skips missing animators and id 0, the value left when Awake did not hash names.
        /// </summary>
        void SetAnimatorTrigger(int parameterId)
        {
            if (animator != null && parameterId != 0)
            {
                animator.SetTrigger(parameterId);
            }
        }

        void SetAnimatorBool(int parameterId, bool value)
        {
            if (animator != null && parameterId != 0)
            {
                animator.SetBool(parameterId, value);
            }
        }

        /// <summary>
        /// NaN means no previous value to smooth from. Update resets newSpeedFactor, FollowPath
        /// sets it while walking, and Update copies it to lastSpeedFactor, so smoothing carries
        /// only across consecutive walking frames.
        /// </summary>
        float lastSpeedFactor = float.NaN;
        float newSpeedFactor = float.NaN;
        private void Update()
        {
            newSpeedFactor = float.NaN;
            if (characterController.enabled)
            {
                // Pause slow motion is evaluated even during teleports.
                UpdatePauseOnNodes();
                if (IsTeleporting()) { UpdateTeleport(); }
                else
                {
                    // Grounding is refreshed before any movement so jump landing and gravity
                    // clamping use this frame's state.
                    UpdateGrounded();
                    // Reset each frame so OnAnimatorMove adds only this frame's code movement to
                    // root motion.
                    totalMovement = Vector3.zero;
                    if (snapingDestination != NavigationNode.invalid)
                    {
                        // We ignore push and path following while snapping
                        var snapingMovement = UpdateSnaping();
                        // With legs and animation, the snap is applied here directly rather than
                        // through totalMovement.
                        if (legsAnimator && animationMode != AnimationMode.NoAnimation)
                        {
                            ApplyMovement(snapingMovement);
                        }
                        else
                        {
                            totalMovement += snapingMovement;
                        }
                    }
                    else
                    {
                        totalMovement += UpdatePush();
                        totalMovement += FollowPath();
                    }
                    // Only NoAnimation applies here; other modes apply in OnAnimatorMove.
                    if (animationMode == AnimationMode.NoAnimation)
                    {
                        ApplyMovement(totalMovement);
                    }
                }
            }
            else if (legsAnimator) { legsAnimator.User_SetIsMoving(moving: false); }

            lastSpeedFactor = newSpeedFactor;
        }

        /// <summary>
        /// Slows time as the character nears a registered cell. The ratio is horizontal distance
        /// divided by half a cell size, clamped to [0,1], and the smallest ratio becomes the
        /// slow-motion value. Example: cell size 2 at 0.25 units gives 0.25. Beyond half a cell
        /// every ratio is 1 and the value is reset to 1.
        /// </summary>
        private void UpdatePauseOnNodes()
        {
            var setMainSlomo = false;
            if (nodesToPauseOn.Count > 0)
            {
                var closestDistance = 1f;
                foreach (var navigationNode in nodesToPauseOn)
                {
                    Vector3 distance = transform.position - navigationNode.GetPosition();
                    distance.y = 0;
                    var distanceRatio = Mathf.Clamp01(distance.magnitude / (navigationGridComponent.CellSize / 2f));
                    if (distanceRatio < closestDistance)
                    {
                        closestDistance = distanceRatio;
                    }
                }
                if (closestDistance < 1)
                {
                    setMainSlomo = true;
                    // slomoComponent exists here because RequestPauseOnCell adds nodes only when
                    // it is present.
                    slomoComponent.SetSlomo(slomoId, closestDistance, 0);
                }
            }

            if (slomoComponent != null &&!setMainSlomo) { slomoComponent.SetSlomo(slomoId, 1, 1); }
        }
        /// <summary>
        /// All movement timing uses this, so slow motion slows walking, pushes, jumps, snaps and
        /// teleport delays alike.
        /// </summary>
        float LocalDeltaTime => slomoComponent ? slomoComponent.LocalDeltaTime : Time.deltaTime;

        /// <summary>
        /// A default argument means the current cell. A target more than 1 unit away in 3D is
        /// reached by instant Teleport instead, which itself refuses while moving.
        /// </summary>
        public void SnapToCell(NavigationNode cell = default(NavigationNode))
        {
            if(!cell.IsValid())
            {
                cell = anchorComponent.CurrentCell;
            }
            if ((cell.GetPosition() - transform.position).sqrMagnitude > 1)
            {
                Teleport(cell.GetPosition(), transform.rotation);
                Debug.LogWarning("Locomotion was too far from the target Cell, teleport was used instead of Snaping");
            }
            else
            {
                snapingDestination = cell;
            }
        }

        /// <summary>
        /// Because this method is defined, Unity hands root motion to the script, which combines it
        /// with totalMovement and makes the single Move call.
        /// </summary>
        public void OnAnimatorMove()
        {
            if (animationMode != AnimationMode.NoAnimation)
            {
                if (characterController.enabled && !IsTeleporting())
                {
                    // Le mouvement root motion horizontal s'ajoute au mouvement root motion vertical et à la push
                    var finalMovement = totalMovement;
                    // Jump trajectories are code-driven, so root motion is dropped while jumping
                    // unless the style is Fly.
                    if (!isJumping || CurrentLocomotionStyle == LocomotionStyle.Fly)
                    {
                        finalMovement += animator.deltaPosition;
                    }
                    ApplyMovement(finalMovement);
                }
            }
        }

        /// <summary>
        /// Snap speed in units per second.
        /// </summary>
        private const float snapingMovementSpeed = 1f;

        /// <summary>
        /// Returns a horizontal step toward the snap cell at 1 unit per second; within 0.01 units
        /// the snap ends. Example: 0.5 units away takes about 0.5 s, with ApplyMovement clamping
        /// the last step onto the cell.
        /// </summary>
        private Vector3 UpdateSnaping()
        {
            var movement = Vector3.zero;
            if (snapingDestination != NavigationNode.invalid)
            {
                
                Vector3 destination = snapingDestination.GetPosition();
                Vector3 position = transform.position;
                position.y = destination.y = 0;
                Vector3 delta = destination - position;
                var magnitude = delta.magnitude;
                if (magnitude < 0.01f)
                {
                    snapingDestination = NavigationNode.invalid;
                }
                else
                {
                    movement = LocalDeltaTime * snapingMovementSpeed * delta.normalized;
                }
            }
            return movement;
        }

        /// <summary>Calcul le mouvement de Character.Move s'il est poussé, 0 sinon</summary>
        Vector3 UpdatePush()
        {
            var horizontalMovement = Vector3.zero;

            if (pushContext != null)
            {
                if (debugDraw)
                {
                    Drawing.Draw.ingame.Arrow(pushContext.pushOrigin + Vector3.up, pushContext.pushDestination + Vector3.up);
                    Drawing.Draw.ingame.WireSphere(pushContext.pushDestinationOnNavigationGrid + Vector3.up, 1);
                }
                // Reached once the character is at or past the grid end point along the force.
                // Example: force (1,0,0), end x = 4, position x = 4.1: (0.1)·(-1) = -0.1 ≤ 0, so
                // reached.
                bool reachedDestination = Vector3.Dot(transform.position - pushContext.pushDestinationOnNavigationGrid, -pushContext.pushForce) <= 0;
                bool shouldStopPush = reachedDestination
                    || ((lastCollision & CollisionFlags.Sides) != 0);

                if (shouldStopPush)
                {
                    // Only warns when a side collision stopped the push somewhere other than the
                    // expected blocking cell.
                    if (!reachedDestination && pushContext.pushIntersectingCell != anchorComponent.CurrentCell)
                    {
                        Debug.LogWarning($"{gameObject} has hit a collision before reaching it's push destination");
                    }
                    Vector3 remaining = pushContext.pushDestination - transform.position;
                    remaining.y = 0;
                    // Cells short of the ideal destination, measured horizontally and rounded.
                    // Example: 3.1 units left with cell size 2 gives round(1.55) = 2; no damage
                    // when this is 0.
                    var distanceLeft = (int)Mathf.Round(remaining.magnitude / navigationGridComponent.CellSize);
                    if (distanceLeft > 0)
                    {
                        var characterComponent = GetComponent<Character>();
                        var battleAttributes = GameManagers.GetManager<Battle.BattleManager>().GetComponent<AttributesComponent>();
                        if (TryGetComponent(out LifeComponent lifeComponent))
                        {
                            // The pushed character is damaged with the original pusher as source.
                            int damage = GlobalSettings.GameplaySettings.pushDamageExpression.Evaluate(new ExpressionEngine.ContextAllocator<PushExpressionContext>(() => new PushExpressionContext(battleAttributes)
                            {
                                Self = characterComponent,
                                Pusher = pushContext.pusher,
                                DistanceLeft = distanceLeft
                            }));
                            lifeComponent.ApplyDamage(new DamageContext(damage, pushContext.pusher, null, DamageType.Push));
                        }
                        if (pushContext.lifeComponentOnIntersection != null)
                        {
                            // The character on the blocking cell is damaged with roles swapped:
                            // the pushed character is the pusher.
                            int damage = GlobalSettings.GameplaySettings.pushDamageExpression.Evaluate(new ExpressionEngine.ContextAllocator<PushExpressionContext>(() => new PushExpressionContext(battleAttributes)
                            {
                                Self = pushContext.lifeComponentOnIntersection.GetComponent<Character>(),
                                Pusher = characterComponent,
                                DistanceLeft = distanceLeft
                            }));
                            pushContext.lifeComponentOnIntersection.ApplyDamage(new DamageContext(damage, characterComponent, null, DamageType.Push));
                        }
                    }
                    // ReSharper disable once Unity.NoNullPropagation
                    if (TryGetComponent(out Character character) && character.LifeComponent.IsDead())
                    {
                        character.ActivateColliders(activate: false);
                    }
                    // The event fires before pushContext is cleared, so listeners still see
                    // IsBeingPushed as true.
                    onStopMoving.Invoke(gameObject);
                    pushContext = null;
                }
                else
                {
                    // Turns at 50°/s toward whichever of destination or origin needs less turning,
                    // so a character may slide backward while facing the pusher.
                    if (GetAngleToward(pushContext.pushDestination) < GetAngleToward(pushContext.pushOrigin))
                    { RotateToward(pushContext.pushDestination, 50f); }
                    else { RotateToward(pushContext.pushOrigin, 50f); }
                    // pushForce acts as a velocity in units per second.
                    horizontalMovement = pushContext.pushForce * LocalDeltaTime;
                }
            }

            return horizontalMovement;
        }

        /// <summary>
        /// v = sqrt(2gh) gives a peak height of h. Example: h = 1.5, g = 9.81 gives about 5.42 up;
        /// horizontal speed is at least jumpForwardSpeed.
        /// </summary>
        void Jump(float jumpHeight)
        {
            isJumping = true;
            jumpHorizontalSpeed = Mathf.Max(horizontalSpeed, jumpForwardSpeed);
            characterVerticalVelocity.y = Mathf.Sqrt(jumpHeight * 2f * gravity);
            SetAnimatorTrigger(animatorJumpTriggerId);
            SetAnimationLocomotionSpeedRatio(0);
        }

        /// <summary>
        /// NoAnimation sets nothing; the FSM also receives the jumping flag.
        /// </summary>
        void SetAnimationLocomotionSpeedRatio(float speedRatio)
        {
            switch (animationMode)
            {
                case AnimationMode.Mecanism:
                    if (animator != null && animatorLocomotionParameterId != 0)
                    {
                        animator.SetFloat(animatorLocomotionParameterId, speedRatio);
                    }
                    break;
                case AnimationMode.AnimationFsm:
                    animationFsm.SetLocomotionSpeedRatio(speedRatio, isJumping);
                    break;
            }
        }

        /// <summary>
        /// Runs the teleport stages. Pending waits for the start delay, spawns effects and starts
        /// the departure. TeleportingIn waits for the animation or scale callback. Waiting moves
        /// the character after teleportDelay. TeleportingOut waits before finishing.
        /// </summary>
        private void UpdateTeleport()
        {
            // Called by the FSM teleport animation, by the scale tween, or directly, to begin the
            // Waiting countdown.
            void OnTeleportAnimDone()
            {
                teleportContext.delay = teleportDelay;
                teleportContext.state = TeleportContext.State.Waiting;
            }
            switch (teleportContext.state)
            {
                case TeleportContext.State.Pending:
                    if (teleportContext.delay <= 0)
                    {
                        if (legsAnimator != null)
                        {
                            legsAnimator.User_SetIsGrounded(false);
                        }

                        // On spawn les FX de tp
                        if (teleportFxPrefab != null && teleportContext.teleportFxStartInstance == null && teleportContext.teleportFxDestinationInstance == null)
                        {
                            teleportContext.teleportFxStartInstance = GameManagers.GetManager<PrefabPools>().GetFromPool(teleportFxPrefab);
                            teleportContext.teleportFxDestinationInstance = GameManagers.GetManager<PrefabPools>().GetFromPool(teleportFxPrefab);

                            teleportContext.teleportFxStartInstance.transform.SetPositionAndRotation(transform.position, Quaternion.identity);
                            teleportContext.teleportFxDestinationInstance.transform.SetPositionAndRotation(teleportContext.destinationNode.GetPosition(), Quaternion.identity);

                            teleportContext.teleportFxStartInstance.SetActive(true);
                            teleportContext.teleportFxDestinationInstance.SetActive(true);
                        }

                        // On regarde si notre animation à un Tp
                        teleportContext.teleportAnimationState = animationFsm.RequestTeleportState();

                        // On attend la fin d'animation. Une fois l'animation faite on passe en Waiting state 
                        if (teleportContext.teleportAnimationState != null)
                        {
                            // TeleportingIn has no case below; the state only changes when
                            // OnTeleportAnimDone is called.
                            teleportContext.state = TeleportContext.State.TeleportingIn;
                            teleportContext.teleportAnimationState.onTeleportAnimationDone.AddListener(OnTeleportAnimDone);
                        }
                        else
                        if (teleportScaleInOut)
                        {
                            teleportContext.state = TeleportContext.State.TeleportingIn;
                            transform.DOScale(0, teleportScaleSpeed).OnComplete(OnTeleportAnimDone);
                        }
                        else
                        {
                            // On est déjà "Done"
                            OnTeleportAnimDone();
                        }
                    }
                    else
                    {
                        teleportContext.delay -= LocalDeltaTime;
                    }
                    break;
                case TeleportContext.State.Waiting:
                    if (teleportContext.delay <= 0)
                    {
                        // Physics is synced before the anchor recomputes its cell, as in the
                        // instant Teleport.
                        transform.SetPositionAndRotation(teleportContext.destinationNode.GetPosition(), teleportContext.teleportRotation);
                        Physics.SyncTransforms();
                        anchorComponent.Teleport();

                        if (teleportContext.teleportAnimationState != null)
                        {
                            teleportContext.teleportAnimationState.ExitTeleportState();
                        }

                        // Par défaut, on attend une seconde une fois le perso arrivé avant de déclarer le tp terminé
                        teleportContext.delay = 1;

                        // On fait un sacleInOut
                        if (teleportScaleInOut)
                        {
                            transform.DOScale(originalScale, teleportScaleSpeed);
                            // Waits for the scale-up plus 0.1 s instead of the default second.
                            teleportContext.delay = teleportScaleSpeed + 0.1f;
                        }

                        teleportContext.state = TeleportContext.State.TeleportingOut;
                    }
                    else
                    {
                        teleportContext.delay -= LocalDeltaTime;
                    }
                    break;
                case TeleportContext.State.TeleportingOut:
                    if (teleportContext.delay <= 0)
                    {
                        // Events fire before teleportContext is cleared, so listeners still see
                        // IsTeleporting as true; the caller's callback runs last.
                        teleportContext.teleportAnimationState = null;
                        onStopMoving.Invoke(gameObject);
                        onFollowPathComplete.Invoke(gameObject);
                        teleportContext.onTeleportComplete?.Invoke();
                        teleportContext = null;
                    }
                    else
                    {
                        teleportContext.delay -= LocalDeltaTime;
                    }
                    break;
            }
        }

        /// <summary>
        /// The last grounded state seen and the time it changed, used to delay the landing check.
        /// </summary>
        bool groundedCharacter;
        float groundedChangeTime;
        private void UpdateGrounded()
        {
            if (groundedCharacter != characterController.isGrounded)
            {
                groundedCharacter = characterController.isGrounded;
                groundedChangeTime = Time.time;
            }

            if (groundedCharacter)
            {
                var elapsed = Time.time - groundedChangeTime;
                // En train de sauter ET après un petit temps (pour éviter qu'on teste sur les derniers frames de l'anim d'avant)
                // 3-4 fois le temps d'une frame est largement suffisant en testing
                if (isJumping && elapsed > 0.2f)
                {
                    if (animationMode == AnimationMode.Mecanism)
                    {
                        // Mode Mecanism, l'animation fait le job de nous indiquer si on vole (boolean == true) ou si on atterrit (boolean == false)
                        if (animatorJumpStateParameterId == 0 || animator.GetBool(animatorJumpStateParameterId) == false)
                        {
                            isJumping = false;
                        }
                        else
                        {
                            if (elapsed > 5)
                            {
                                Debug.LogWarning("The animator didn't reset the isJumping parameter after 5s");
                                isJumping = false;
                            }
                        }
                    }
                    else if (animationMode == AnimationMode.AnimationFsm)
                    {
                        isJumping = animationFsm.IsInJumpingState();
                    }
                }

                // On ne chute pas!
                if (characterVerticalVelocity.y < 0)
                {
                    characterVerticalVelocity.y = 0;
                }

                if (debugDrawGrounded)
                {
                    GetComponent<NavigationAnchorComponent>().CurrentCell.DebugDraw(Color.blue, GridNode.DebugDrawStyle.Grid);
                }
            }

            // Grounded state is sent to the animator and legs every frame, not only on change.
            SetAnimatorBool(animatorGroundedParameterId, groundedCharacter);

            if (legsAnimator)
            {
                legsAnimator.User_SetIsGrounded(groundedCharacter);
            }
        }

        /// <summary>
        /// -1 means no gravity stored; Fly stores the real value here when it zeroes gravity for
        /// ascent.
        /// </summary>
        private float previousGravity = -1f;

        /// <summary>
        /// Returns this frame's horizontal path movement (plus vertical ascent when flying),
        /// handling arrival, turning, jumps and speed factor.
        /// </summary>
        private Vector3 FollowPath()
        {
            var horizontalMove = Vector3.zero;
            // Déplacement le long du path 
            if (delay > 0)
            {
                delay -= LocalDeltaTime;
            }
            else if (currentPath != null)
            {
                if (debugDraw)
                {
                    currentPath.DebugDraw();
                }
                // Stoppe le chemin si on est arrivé
                if (currentPath.IsArrived(0.2f))
                {
                    Action callback = currentPath.DestinationReachedCallback;
                    currentPath = null;
                    SetAnimationLocomotionSpeedRatio(0);
                    callback?.Invoke();
                    onStopMoving.Invoke(gameObject);
                    onFollowPathComplete.Invoke(gameObject);
                    // Restores gravity if a flight ended while ascent had disabled it.
                    if (CurrentLocomotionStyle == LocomotionStyle.Fly && gravity == 0 && previousGravity >= 0) { gravity = previousGravity; }
                }
                else
                {
                    // On regarde si on change de Cell de base
                    var jumpDetectionThreshold = navigationGridComponent.CellSize/ 2f * 1.5f; //1 cell + marge de sauvegarde au cas ou path/cell size changent

                    // Orientation du perso, "rotationCost" mesure de l'angle par rapport à la cible, plus il est faibles 
                    // Plus le perso s'orientera bas rapidement (l'orientation est aussi utilisé dans l'évaluation du ShouldJump)
                    var rotationCost = RotateToward(currentPath.GetTarget());

                    // Vol vs Sauts
                    if (CurrentLocomotionStyle == LocomotionStyle.Fly)
                    {
                        if (currentPath.ShouldFlyUp())
                        {
                            // Flying up adds vertical speed and disables gravity until a descent
                            // or arrival.
                            horizontalMove.y = ascendingSpeed * LocalDeltaTime;
                            // On "disable" la gravité si elle est actuellement activée
                            if (gravity > 0)
                            {
                                previousGravity = gravity;
                                gravity = 0;
                            }
                        }
                        else
                        if(currentPath.ShouldFlyDown() && gravity == 0 && previousGravity >= 0)
                        {
                            gravity = previousGravity;
                        }
                    }
                    else if (rotationCost > 45 && groundedCharacter)
                    {
                        // Si on fait un demi tour, on saute pas!
                        isJumping = false;
                    }
                    else if (canJump && rotationCost < 45 && groundedCharacter && currentPath.ShouldJump())
                    {
                        Jump(jumpDetectionThreshold);
                    }


                    // Et on applique le déplacement
                    if (isJumping)
                    {
                        // Dans certiains cas, moveDirection est en fait le vecteur à Zéro puisqu'il n'y a pas de movement on calcule donc la direction entre son Anchor et Target
                        var movingDir = transform.forward;
                        var distance2d = currentPath.Get2DDistanceFromTarget();
                        if (distance2d < 0.5f)
                        {
                            movingDir = currentPath.GetTarget() - transform.position;
                            movingDir.y = 0;
                            movingDir.Normalize();
                        }

                        horizontalMove += jumpHorizontalSpeed * LocalDeltaTime * movingDir;

                        // JumpSpeed
                        jumpHorizontalSpeed += jumpFriction * jumpHorizontalSpeed * -jumpHorizontalSpeed * LocalDeltaTime;
                        if (!groundedCharacter && jumpHorizontalSpeed < jumpForwardSpeed)
                        {
                            jumpHorizontalSpeed = jumpForwardSpeed;
                        }
                        }
                        else
                        {
                            var speedFactor = 1f;
                            // Turn In Place
                            float timeBeforeRotation = rotationCost / rotationSpeed;
                            if (turnInPlaceThreeshold != 0f && (timeBeforeRotation > turnInPlaceThreeshold))
                            {
                                speedFactor = 0f;
                            }
                            // Stop & Start Path
                            else if(adaptSpeed)
                            {
                                // forceRun keeps the distance factor at 1, so the character does
                                // not slow near the destination.
                                var speedFactorFromDistance = forceRun ? 1f : distanceCurve.Evaluate(currentPath.Get2DDistanceFromDestination());
                                var speedFactorFromRotation = rotationCurve.Evaluate(rotationCost);
                                speedFactor = Mathf.Min(speedFactorFromDistance, speedFactorFromRotation);
                            }

                            if(!float.IsNaN(lastSpeedFactor))
                            {
                                // Moves a fraction dt·transitionSpeed of the gap. Example: last 0,
                                // target 1, dt 0.02, speed 10 gives 0.2.
                                speedFactor = lastSpeedFactor + (speedFactor - lastSpeedFactor) * LocalDeltaTime * speedFactorTransitionSpeed;
                            }
                            SetAnimationLocomotionSpeedRatio(speedFactor);
                            newSpeedFactor = speedFactor;
                            // Move
                            if (locomotionMoveSpeed > 0) horizontalMove += locomotionMoveSpeed * speedFactor * LocalDeltaTime * transform.forward;
                        }
                    }
            }
            else
            {
                // With no path, the speed ratio is zeroed every frame.
                SetAnimationLocomotionSpeedRatio(0);
            }
            return horizontalMove;
        }

        /// <summary>
        /// Turns horizontally toward a point at most rotationSpeed·dt degrees and returns the angle
        /// left. After Normalize the length is 1 or 0, so it returns 0 without turning only when
        /// the target shares the character's horizontal position.
        /// </summary>
        public float RotateToward(Vector3 targetPosition, float rotationSpeed = float.NaN)
        {
            if(float.IsNaN(rotationSpeed)) { rotationSpeed = this.rotationSpeed; }
            var rotation = targetPosition - transform.position;
            rotation.y = 0;
            rotation.Normalize();
            if (rotation.magnitude < 0.1f)
            {
                return 0;
            }

            Quaternion wantedRotation = Quaternion.LookRotation(rotation);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, wantedRotation, rotationSpeed * LocalDeltaTime);
            return Quaternion.Angle(wantedRotation, transform.rotation);
        }

        /// <summary>
        /// Same angle measure as RotateToward but without turning; used to pick the push facing.
        /// </summary>
        float GetAngleToward(Vector3 targetPosition)
        {
            Vector3 direction = targetPosition - transform.position;
            direction.y = 0;
            direction.Normalize();
            if (direction.magnitude < 0.1f)
            {
                return 0;
            }

            return Quaternion.Angle(Quaternion.LookRotation(direction), transform.rotation);
        }

        /// <summary>
        /// Applique un mouvement horizontal (en addition du mouvement vertical induit par la gravité)
        /// </summary>
        private void ApplyMovement(Vector3 horizontalMovement)
        {
            if(legsAnimator)
            {
                // The legs count the character as moving above 0.015 units of step this frame.
                legsAnimator.User_SetIsMoving(horizontalMovement.magnitude > 0.015f);
            }
            // Standby pour permettre au personnage de détecter qu'il à fini de se déplacer et de s'arrêter
            if (currentPath != null)
            {
                // Near the path target, an oversized step is replaced by the vector to the target,
                // capped at the original length. Example: target 0.3 away, step 0.25 exceeds 0.2,
                // so the character goes straight at the target by 0.25.
                var maxMoveDistance = Mathf.Max(currentPath.Get2DDistanceFromTarget() - 0.1f, 0);
                if (horizontalMovement.magnitude > maxMoveDistance)
                {
                    var biggerMagnitude = horizontalMovement.magnitude;
                    horizontalMovement = currentPath.GetTarget() - transform.position;
                    horizontalMovement.y = 0;
                    if (horizontalMovement.magnitude > biggerMagnitude)
                    {
                        horizontalMovement = horizontalMovement.normalized * biggerMagnitude;
                    }
                }
            }

            //Snaping
            if (snapingDestination != NavigationNode.invalid)
            {
                Vector3 destination = snapingDestination.GetPosition();
                Vector3 position = transform.position;
                position.y = destination.y = 0;
                float moveDistance = ((position - destination)).magnitude;
                // A step that would pass the snap cell lands exactly on it and ends the snap.
                if (horizontalMovement.magnitude > moveDistance)
                {
                    horizontalMovement = destination - position;
                    horizontalMovement.y = 0;
                    snapingDestination = NavigationNode.invalid;
                }
            }

            // Gravity is integrated here, so it only applies on frames where movement is applied.
            characterVerticalVelocity.y -= gravity * LocalDeltaTime;

            // Vertical velocity is scaled by frame time, while horizontalMovement is already a
            // per-frame displacement.
            lastCollision = characterController.Move(characterVerticalVelocity * LocalDeltaTime + horizontalMovement);

            if (legsAnimator)
            {
                legsAnimator.User_SetDesiredMovementDirection(characterController.velocity);
            }

            // On ne calcule que la Velocity horizontal pour l'animation
            Vector3 characterVelocity2D = new Vector3(characterController.velocity.x, 0, characterController.velocity.z);
            // Measured from the resulting controller velocity rather than the requested step.
            this.horizontalSpeed = characterVelocity2D.magnitude;

            // The follower advances its progress after the move, knowing whether a jump is in
            // progress.
            currentPath?.Update(isJumping);
        }

        public string GetDebugGUIName() { return "LocomotionComponent"; }

        public void DrawDebugGUI()
        {
            debugDraw = GUILayout.Toggle(debugDraw, "Debug Draw");
            debugDrawGrounded = GUILayout.Toggle(debugDrawGrounded, "Debug Draw Grounded");
            var speedFactor = !float.IsNaN(lastSpeedFactor) ? lastSpeedFactor.ToString("F2") : "N/A";
            DebugGUI.Helpers.LabelField("Speed Factor", speedFactor);
            DebugGUI.Helpers.LabelField("Is Jumping", isJumping);
            DebugGUI.Helpers.LabelField("Is Moving", IsMoving());
            DebugGUI.Helpers.BeginIndent(18);
            DebugGUI.Helpers.LabelField("Is Following Path", IsFollowingPath());
            DebugGUI.Helpers.LabelField("Is Being Pushed", IsBeingPushed());
            DebugGUI.Helpers.LabelField("Is Teleporting", IsTeleporting());
            DebugGUI.Helpers.LabelField("Snaping Destination", snapingDestination.IsValid() ? snapingDestination.ToString() : "N/A");
            DebugGUI.Helpers.EndIndent();
        }

        /// <summary>
        /// Requires a SlomoComponent. The cell is added to the slow-down list, and registered as
        /// mandatory on the current path if one exists; duplicates are kept.
        /// </summary>
        public void RequestPauseOnCell(NavigationNode navigationNode)
        {
            if (slomoComponent != null)
            {
                nodesToPauseOn.Add(navigationNode);
                currentPath?.AddMandatoryNode(navigationNode);
            }
            else
            {
                Debug.LogError($"You need to add a slomo component to the character to be able to pause on a cell");
            }
        }

        public void CancelPauseOnCell(NavigationNode navigationNode)
        {
            // Removes one occurrence; an unknown cell only logs an error.
            if (nodesToPauseOn.Remove(navigationNode) == false)
            {
                Debug.LogError($"Trying to cancel a pause on cell {navigationNode} that was not requested");
            }
        }

        /// <summary>
        /// Values exposed to the push damage expression: the damaged character, its pusher and the
        /// rounded cells left.
        /// </summary>
        public class PushExpressionContext : ContextWithBattleAttributes
        {
            public PushExpressionContext(IAttributesComponent battleAttributes) : base(battleAttributes)
            {
            }

            public ICharacter Self { get; set; }
            public ICharacter Pusher { get; set; }
            public int DistanceLeft { get; set; }
        }

        private TeleportContext teleportContext;

        /// <summary>
        /// Per-teleport state created by FollowPath and cleared when TeleportingOut ends.
        /// </summary>
        private class TeleportContext
        {
            public enum State
            {
                Pending,
                TeleportingIn,
                Waiting,
                TeleportingOut
            }
            public NavigationNode startingNode;
            public NavigationNode destinationNode;
            public Quaternion teleportRotation;
            public AnimationFsm.TeleportState teleportAnimationState;
            public GameObject teleportFxStartInstance;
            public GameObject teleportFxDestinationInstance;
            public State state;
            /// <summary>
            /// Reused as the countdown of whichever state is active.
            /// </summary>
            public float delay;
            public Action onTeleportComplete;

            public TeleportContext(NavigationNode startingNode, NavigationNode destinationNode, Quaternion teleportRotation, float delay = 0, Action onTeleportComplete = null)
            {
                this.startingNode = startingNode;
                this.destinationNode = destinationNode;
                this.teleportRotation = teleportRotation;
                this.delay = delay;
                this.onTeleportComplete = onTeleportComplete;
                teleportFxStartInstance = null;
                teleportFxDestinationInstance = null;
            }
        }

        /// <summary>
        /// This frame's code-driven movement, written in Update and read by OnAnimatorMove.
        /// </summary>
        private Vector3 totalMovement;
        private Vector3 originalScale;

	}
}
