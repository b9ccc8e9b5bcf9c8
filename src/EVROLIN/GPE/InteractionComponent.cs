/*
 * Lets a selectable object be used by player characters outside battle. Selecting it picks the
 * users, routes them to anchor cells, and starts the interaction once every chosen user stands on
 * one, which marks it started and raises onStartInteraction. StartInteraction fills
 * interactionUsers and sends each character along a path whose arrival callback,
 * OnDestinationReach, moves that user to InPosition; Update polls that state every frame. Anchors
 * come from the inspector or are generated on the cells next to the object's own navigation cell.
 * CancelInteraction is reached from users, from battle start and from listeners such as chests and
 * portals; it resets user states and raises onStopInteraction only if the interaction had started.
 */
using System.Collections.Generic;
using System.Linq;
using Battle;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.GPE
{
    /// <summary>
    /// OnEnable and OnDisable reach SelectableObject.onSelect through GetComponent without a null
    /// check, so the component must exist.
    /// </summary>
    [RequireComponent(typeof(SelectableObject))]
    public class InteractionComponent : MonoBehaviour
    {
        /// <summary>
        /// With None, no mode branch matches, so StartInteraction leaves interactionUsers empty and
        /// dispatches nobody.
        /// </summary>
        [SerializeField] private ExplorationInteractionMode explorationInteractionMode;
        [SerializeField] private BattleInteractionMode battleInteractionMode;
        /// <summary>
        /// Each anchor's CurrentCell is a path goal and the test for a user being in position.
        /// </summary>
        [SerializeField] private List<InteractionAnchor> interactionAnchors;

        /// <summary>
        /// Filled by StartInteraction and emptied by CancelInteraction, OnDisable or a failed
        /// dispatch; a non-empty list is what lets Update start the interaction.
        /// </summary>
        private readonly List<IInteractionUser> interactionUsers = new List<IInteractionUser>();
        private CharactersManager charactersManager;
        /// <summary>
        /// Both events pass this GameObject. onStopInteraction fires only when a started
        /// interaction is cancelled.
        /// </summary>
        public UnityEvent<GameObject> onStartInteraction = new UnityEvent<GameObject>();
        public UnityEvent<GameObject> onStopInteraction = new UnityEvent<GameObject>();
        private LineWorkWrapper lineWorkWrapper;

        /// <summary>
        /// True from the frame Update starts the interaction until CancelInteraction. It keeps
        /// Update from starting twice and decides whether cancelling raises onStopInteraction.
        /// </summary>
        private bool interactionStarted;

        private readonly List<IInteractionUser> usersInNeighboors = new List<IInteractionUser>();
        /// <summary>
        /// Set only when GenerateAnchorsAroundGameObject created anchors. Generation refuses a
        /// non-empty list, so when this is true every anchor in the list was generated and
        /// OnDisable may destroy them all.
        /// </summary>
        private bool destroyAnchorsOnDisable;

        private BattleManager battleManager;

        private void FindAnchors()
        {
            interactionAnchors = this.transform.parent.GetComponentsInChildren<InteractionAnchor>().ToList();
        }

        public List<IInteractionUser> InteractionUsers => interactionUsers;

        public List<InteractionAnchor> InteractionAnchors => interactionAnchors;

        public bool IsInteracting()
        {
            return interactionStarted;
        }

        /// <summary>
        /// Managers are fetched here because OnEnable, which runs right after Awake, subscribes to
        /// battleManager; LineWorkWrapper is optional and every use checks it first.
        /// </summary>
        private void Awake()
        {
            battleManager = GameManagers.GetManager<BattleManager>();
            charactersManager = GameManagers.GetManager<CharactersManager>();
            lineWorkWrapper = GetComponent<LineWorkWrapper>();
        }

        private void OnDrawGizmos()
        {
            // Null entries are skipped so destroyed anchors are not dereferenced.
            foreach (InteractionAnchor anchor in interactionAnchors)
            {
                if (anchor != null)
                    Gizmos.DrawLine(transform.position, anchor.transform.position);
            }
        }

        /// <summary>
        /// Passing null makes CancelInteraction reset and drop every user when a battle begins.
        /// </summary>
        private void OnBattleStart()
        {
            CancelInteraction(null);
        }

        private void OnEnable()
        {
            // Subscriptions live only while enabled, so a disabled component ignores both
            // selection and battle start; ItemChest relies on this for opened chests.
            GetComponent<SelectableObject>().onSelect.AddListener(OnSelected);
            battleManager.onBattleStart.AddListener(OnBattleStart);
        }

        private void OnDisable()
        {
            GetComponent<SelectableObject>().onSelect.RemoveListener(OnSelected);
            battleManager.onBattleStart.RemoveListener(OnBattleStart);

            // Only the list is emptied; SetUserState is not called, so each InteractionUser keeps
            // the state and CurrentInteraction it had.
            interactionUsers.Clear();
            if (lineWorkWrapper)
                lineWorkWrapper.SetSelected(false);


            // Generated anchors are destroyed and the flag reset, so a later
            // GenerateAnchorsAroundGameObject call finds an empty list and can build them again.
            if (destroyAnchorsOnDisable)
            {
                foreach (InteractionAnchor anchor in interactionAnchors)
                {
                    Destroy(anchor.gameObject);
                }

                interactionAnchors.Clear();
                destroyAnchorsOnDisable = false;
            }
        }

        /// <summary>
        /// Creates one anchor on each valid cell within Manhattan distance 1 of this object's
        /// navigation cell. The center cell is skipped in case GetAdjancentCells includes it.
        /// Without a NavigationAnchorComponent nothing happens; with existing anchors an error is
        /// logged.
        /// </summary>
        public void GenerateAnchorsAroundGameObject()
        {
            if (InteractionAnchors.Count == 0)
            {
                if (TryGetComponent<NavigationAnchorComponent>(out NavigationAnchorComponent anchor))
                {
                    foreach (NavigationNode adjCell in anchor.CurrentCell.GetAdjancentCells(1, DistanceAlgorithm.ManhatanDistance))
                    {
                        if (adjCell.IsValid() && adjCell != anchor.CurrentCell)
                        {
                            GameObject newAnchorGao = new GameObject("InteractionAnchor");
                            newAnchorGao.transform.SetParent(this.transform.parent);
                            newAnchorGao.transform.position = adjCell.GetPosition();
                            InteractionAnchor interactionAnchor = newAnchorGao.AddComponent<InteractionAnchor>();
                            interactionAnchor.Configure(true, NavigationAnchorComponentBase.BlockingMode.NoneBlocking);
                            InteractionAnchors.Add(interactionAnchor);
                            destroyAnchorsOnDisable = true;
                        }
                    }
                }
            }
            else
            {
                Debug.LogError ("InteractionAnchors already set");
            }
        }

        /// <summary>
        /// The cursor, hit and object arguments are ignored; any selection starts the interaction.
        /// </summary>
        private void OnSelected(Vector2 cursorPos, Vector3 hitPos, GameObject gao)
        {
            StartInteraction();
        }

        /// <summary>
        /// Does something only outside battle. It rebuilds the user list from the exploration mode,
        /// collects every anchor cell as a goal, and asks CharactersManager to spread the chosen
        /// characters over those cells. It then marks each user Going and sends it along its path.
        /// </summary>
        public void StartInteraction()
        {
            // A disabled component ignores start requests, which is how opened chests stop
            // reacting.
            if (!enabled)
                return;

            // isolate flow exploration
            if (!battleManager.IsInBattle())
            {
                // Each start rebuilds the user set from scratch rather than adding to the previous
                // one.
                interactionUsers.Clear();

                if (explorationInteractionMode == ExplorationInteractionMode.AllCharacters)
                {
                    foreach (Character chara in charactersManager.Characters)
                    {
                        if (chara.TryGetComponent<IInteractionUser>(out IInteractionUser user) && user.CanUseInteraction(this))
                        {
                            interactionUsers.Add(user);
                        }
                    }
                }
                else if (explorationInteractionMode == ExplorationInteractionMode.ClosestCharacter)
                {
                    NavigationGridComponentBase grid = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();

                    // Starts true and turns false on the first discovered anchor. Pathing may
                    // cross undiscovered cells only when every anchor is undiscovered, or when
                    // there are no anchors, since the loop then never runs.
                    bool findClosestToFogOfWar = true;
                    foreach (InteractionAnchor anchor in interactionAnchors)
                    {
                        if (anchor.CurrentCell.HasFlag(CellFlags.Undiscovered) == false)
                        {
                            findClosestToFogOfWar = false;
                            break;
                        }
                    }


                    List<NavigationNode> minPath = null;
                    IInteractionUser closestInteractionUser = null;
                    foreach (Character chara in charactersManager.Characters)
                    {
                        if (chara.TryGetComponent<IInteractionUser>(out IInteractionUser user) && user.CanUseInteraction(this))
                        {
                            CellFlags flags = chara.NavigationContext.WalkableFlags;
                            if (findClosestToFogOfWar)
                            {
                                flags = flags | CellFlags.Undiscovered;
                            }

                            // The predicate accepts any anchor cell as the goal, so each character
                            // is measured against whichever anchor the search reaches.
                            List<NavigationNode> path = grid.FindPathWithPredicate(chara.NavigationAnchor.CurrentCell, cell =>
                            {
                                return interactionAnchors.Exists(item => item.CurrentCell == cell);
                            }, flags);
                            // A null path means the character cannot reach an anchor, so it is
                            // ignored.
                            if (path != null)
                            {
                                // The first reachable user sets minPath before it is ever read.
                                // Ties keep the earlier character: lengths 5 then 5 keep the
                                // first, 5 then 3 switch to the second.
                                if (closestInteractionUser == null || path.Count < minPath.Count)
                                {
                                    minPath = path;
                                    closestInteractionUser = user;
                                }
                            }
                        }
                    }

                    if (closestInteractionUser != null)
                    {
                        interactionUsers.Add(closestInteractionUser);
                    }
                    else
                    {
                        Debug.LogError("Couldn't find any interaction user");
                    }
                }

                if (interactionUsers.Count > 0)
                {
                    // Every dispatched character is routed with the main hero's walkable flags,
                    // widened below to undiscovered cells if any anchor is undiscovered.
                    CellFlags reservedCellsflags = charactersManager.GetMainHero().NavigationContext.WalkableFlags;

                    List<ICharacter> charactersToDispatch = new List<ICharacter>(interactionUsers.Count);
                    foreach (IInteractionUser user in interactionUsers)
                    {
                        charactersToDispatch.Add(user.Character);
                    }

                    List<NavigationNode> goals = new List<NavigationNode>(interactionAnchors.Count);
                    foreach (InteractionAnchor anchor in interactionAnchors)
                    {
                        goals.Add(anchor.CurrentCell);
                        if (anchor.CurrentCell.HasFlag(CellFlags.Undiscovered)) 
                        {
                            reservedCellsflags |= CellFlags.Undiscovered;
                        }
                    }

                    // A null result is treated as a failed dispatch. The list is emptied so Update
                    // cannot start this request.
                    List<CharactersManager.CharacterWithPath> path = charactersManager.DispatchCharacterInArea(charactersToDispatch, goals, reservedCellsflags);
                    if (path != null)
                    {
                        charactersManager.CancelLongDistanceMove(false);

                        // The highlight stays on while users travel and is cleared by Update at
                        // start or by a cancel that leaves no users.
                        if (lineWorkWrapper)
                            lineWorkWrapper.SetSelected(true);


                        int charaIndex = 0;
                        foreach (CharactersManager.CharacterWithPath pathEntry in path)
                        {
                            // Only the first dispatched entry can become movement leader, and only
                            // if it is a Hero; otherwise no leader is set here.
                            if (charaIndex == 0)
                            {
                                if (pathEntry.character is Hero leader)
                                {
                                    charactersManager.SetMovementLeader(leader);
                                }
                            }

                            // Users are marked Going before moving, which OnDestinationReach
                            // requires before promoting them. Only the concrete InteractionUser
                            // type is looked up here.
                            if (pathEntry.character.TryGetComponent<InteractionUser>(out InteractionUser user))
                            {
                                user.SetUserState(this, UserState.Going);
                            }

                            if (pathEntry.character.TryGetComponent<LocomotionComponent>(out LocomotionComponent locoComp))
                            {
                                // foreach gives pathEntry a fresh variable each iteration, so each
                                // callback reports its own character.
                                locoComp.FollowPath(pathEntry.path, forceRun: false,
                                    onDestinationReached: () => { OnDestinationReach(pathEntry.character.gameObject); });
                            }

                            charaIndex++;
                        }
                    }
                    else
                    {
                        interactionUsers.Clear();
                        return;
                    }
                }
            }
            else
            {
                // combat
            }
        }

        /// <summary>
        /// Promotes an arriving user to InPosition only if it is still Going toward this very
        /// interaction and stands on an anchor cell. Callbacks from a cancelled or replaced
        /// interaction, or arrivals off an anchor, only log.
        /// </summary>
        private void OnDestinationReach(GameObject gao)
        {
            if (gao.TryGetComponent<InteractionUser>(out InteractionUser user))
            {
                if (user.UserState == UserState.Going && user.CurrentInteraction == this)
                {
                    if (IsUserInPosition(user))
                    {
                        user.SetUserState(this, UserState.InPosition);
                    }
                    else
                    {
                        Debug.Log("OnDestinationReach received without being in position");
                    }
                }
                else
                {
                    Debug.Log("OnDestinationReach receveid outside of an interaction");
                }
            }
            else
            {
                Debug.Log("OnDestinationReach received for game object with no InteractionUser component");
            }
        }

        /// <summary>
        /// Starts the interaction on the first frame where the list is non-empty and every user is
        /// InPosition. All users become Using before onStartInteraction listeners run, and
        /// interactionStarted keeps this from repeating.
        /// </summary>
        private void Update()
        {
            if (interactionUsers.Count > 0 && !interactionStarted && AreAllUsersInPosition() == true)
            {
                interactionStarted = true;
                foreach (IInteractionUser user in interactionUsers)
                {
                    user.SetUserState(this, UserState.Using);
                }

                onStartInteraction.Invoke(gameObject);

                if (lineWorkWrapper)
                    lineWorkWrapper.SetSelected(false);
            }
        }

        /// <summary>
        /// Returns true for an empty list, which is why Update checks Count first.
        /// </summary>
        private bool AreAllUsersInPosition()
        {
            foreach (IInteractionUser user in interactionUsers)
            {
                if (user.UserState != UserState.InPosition)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any anchor counts, not necessarily the cell this user was dispatched to.
        /// </summary>
        private bool IsUserInPosition(IInteractionUser interactionUser)
        {
            return interactionAnchors.Exists(item => interactionUser.Character.NavigationAnchor.CurrentCell == item.CurrentCell);
        }

        /// <summary>
        /// With a user, only that user is reset and removed; with null, every user is. Either way
        /// interactionStarted becomes false, after onStopInteraction fires if it was true.
        /// </summary>
        public void CancelInteraction(IInteractionUser user)
        {
            if (interactionStarted)
            {
                onStopInteraction.Invoke(gameObject);
            }
            interactionStarted = false;
            if (user != null)
            {
                // Because the user's current interaction is this component, SetUserState does not
                // call back into this method, and None clears the user's CurrentInteraction.
                user.SetUserState(this, UserState.None);
                interactionUsers.Remove(user);
            }
            else
            {
                foreach (IInteractionUser interactionUser in interactionUsers)
                {
                    interactionUser.SetUserState(this, UserState.None);
                }

                interactionUsers.Clear();
            }

            // The highlight is cleared only once no user is left.
            if (this.interactionUsers.Count == 0 && lineWorkWrapper)
                lineWorkWrapper.SetSelected(false);
        }

        /// <summary>
        /// AllCharacters takes every willing character; ClosestCharacter takes the single willing
        /// one with the shortest path to an anchor.
        /// </summary>
        private enum ExplorationInteractionMode
        {
            None,
            AllCharacters,
            ClosestCharacter
        }

        private enum BattleInteractionMode
        {
            None
        }
    }
}
