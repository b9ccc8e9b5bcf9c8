/*
 * Tracks every registered character, split into heroes and monsters, and drives selection, group
 * movement and the assignment of characters to cells in an area. Grid cell clicks and
 * long-distance marker requests both end up in StartFreeRoamMove, which paths every group hero
 * toward one cell and staggers them into a column. A long-distance move keeps a destination and a
 * best sector so far, and retargets as world-map sectors load until the destination's own sector
 * is reached. Selection, registration and movement changes are published through UnityEvents so
 * other systems can react without polling this manager.
 */
using EVROLIN;
using EVROLIN.DebugGUI;
using System;
using System.Collections.Generic;
using EVROLIN.Navigation;
using EVROLIN.Progression;
using EVROLIN.WorldMap;
using UnityEngine;
using UnityEngine.Events;
using EVROLIN.GameUI;
using EVROLIN.GPE;

public class CharactersManager : MonoBehaviour, IDrawDebugGUI
{
    /// <summary>
    /// These events are built by the field initializers and marked NonSerialized so Unity keeps
    /// those instances instead of serializing its own.
    /// </summary>
    [NonSerialized]
    public UnityEvent<Character> onCharacterSelected = new UnityEvent<Character>();
    [NonSerialized]
    public UnityEvent<Character> onCharacterUnSelected = new UnityEvent<Character>();
    [NonSerialized]
    public UnityEvent<Character> onCharacterRegistered = new UnityEvent<Character>();
    [NonSerialized]
    public UnityEvent<Character> onCharacterUnRegistered = new UnityEvent<Character>();
    [NonSerialized]
    public UnityEvent<Monster> onMonsterStartMoving = new UnityEvent<Monster>();
    [NonSerialized]
    public UnityEvent onLongDistanceMoveStopped = new UnityEvent();

    /// <summary>
    /// Every registered character in registration order; SelectNext cycles through this order, and
    /// the Find methods return the first match in it.
    /// </summary>
    private readonly List<Character> characters = new List<Character>();
    public List<Character> Characters => characters;

    private readonly List<Hero> heroes = new List<Hero>();
    public List<Hero> Heroes => heroes;

    private readonly List<Monster> monsters = new List<Monster>();
    public List<Monster> Monsters => monsters;

    /// <summary>
    /// Starts null and is set only through SetCurrentSelection, which also keeps the selection
    /// feedback and events in step.
    /// </summary>
    private Character currentSelection = null;
    public Hero SetMovementLeader(Hero hero) => movementLeader = hero;
    /// <summary>
    /// Falls back to the main hero when no leader is set; the test uses Unity's implicit bool
    /// conversion, so a destroyed leader also falls back.
    /// </summary>
    public Hero MovementLeader => movementLeader ? movementLeader : mainHero;

    /// <summary>
    /// Set by RegisterCharacter to the most recently registered hero of type Main.
    /// </summary>
    private Hero mainHero = null;

    private EVROLIN.Navigation.NavigationGridComponentBase navigationGridComponent = null;
    private Battle.BattleManager battleManager = null;
    private EVROLIN.WorldMap.WorldMapComponent worldMapComponent = null;

    /// <summary>
    /// Rewritten by each StartFreeRoamMove: reset to null, then set to the first hero that actually
    /// starts moving.
    /// </summary>
    private Hero movementLeader = null;

    /// <summary>
    /// Created lazily on the first SetCurrentSelection call and reused afterwards.
    /// </summary>
    private EVROLIN.GameUI.CurrentSelectedGaoFeedback currentSelectedGaoFeedback = null;
    
    /// <summary>
    /// While true, grid cell clicks outside battle no longer start a free-roam move.
    /// </summary>
    private bool isFreeRoamMoveBlocked = false;
    
    // Long distance move members
    private MarkerData longDistanceDestination = null;

    /// <summary>
    /// Best sector found so far toward longDistanceDestination; it is the destination sector itself
    /// once that sector has been found.
    /// </summary>
    private EVROLIN.WorldMap.Sector closestSectorToLongDistanceDestination;
    
    void Awake()
    {
        // Awake caches these references before OnEnable subscribes to the grid, since Unity runs
        // Awake before OnEnable.
        battleManager = GameManagers.GetManager<Battle.BattleManager>();
        navigationGridComponent = GameManagers.WorldMap.GetComponent<EVROLIN.Navigation.NavigationGridComponentBase>();
        worldMapComponent = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
    }

    void OnEnable()
    {
        navigationGridComponent.onCellSelected.AddListener(OnCellSelected);
    }

    void OnDisable()
    {
        navigationGridComponent.onCellSelected.RemoveListener(OnCellSelected);
    }

    /// <summary>
    /// Null input is ignored. A duplicate is not added to a list again and logs an error, but its
    /// select listener is still added.
    /// </summary>
    public void RegisterCharacter(Character character) 
    {
        if (character != null)
        {
            var selectableObject = character.GetComponent<SelectableObject>();
            if (selectableObject)
            {
                selectableObject.onSelect.AddListener(OnCharacterSelected);
            }

            if (!characters.Contains(character))
            {
                characters.Add(character);
                onCharacterRegistered.Invoke(character);
            }
            else
            {
                Debug.LogError($"{character} is already registerd in characters");
            }

            // Only heroes and monsters get their own lists; other Character types exist only in
            // characters.
            if (character is Hero hero)
            {
                if(!heroes.Contains(hero))
                {
                    heroes.Add(hero);
                    if (hero.GetHeroType() == Hero.HeroType.Main)
                    {
                        // If several Main heroes register, the last one registered becomes
                        // mainHero.
                        mainHero = hero;
                    }
                }
                else
                {
                    Debug.LogError($"{hero} is already registered in heroes");
                }
            }
            else if(character is Monster monster)
            {
                if(!monsters.Contains(monster))
                {
                    monsters.Add(monster);
                    if (monster.TryGetComponent<LocomotionComponent>(out var locomotionComponent))
                    {
                        // The monster's locomotion start is relayed through OnMonsterStartMoving
                        // as onMonsterStartMoving with the Monster component.
                        locomotionComponent.onStartMoving.AddListener(OnMonsterStartMoving);
                    }
                }
                else
                {
                    Debug.LogError($"{monster} is already registerd in monsters");
                }
            }
        }
    }

    void OnMonsterStartMoving(GameObject gao)
    {
        onMonsterStartMoving.Invoke(gao.GetComponent<Monster>());
    }

    /// <summary>
    /// Counts only heroes whose IsPartOfTheGroup returns true, the same heroes that
    /// StartFreeRoamMove moves.
    /// </summary>
    public int GetGroupSize()
    {
        int sum = 0;
        foreach (var hero in Heroes)
        {
            if (hero.IsPartOfTheGroup())
            {
                ++sum;
            }
        }
        return sum;
    }

    /// <summary>
    /// Reverses RegisterCharacter: listeners come off before removal, and onCharacterUnRegistered
    /// fires only when the character was in the list.
    /// </summary>
    public void UnRegisterCharacter(Character character)
    {
        if (character != null)
        {
            var selectableObject = character.GetComponent<SelectableObject>();
            if (selectableObject)
            {
                selectableObject.onSelect.RemoveListener(OnCharacterSelected);
            }

            if (!characters.Remove(character))
            {
                Debug.LogError("Character not registered");
            }
            else
            {
                onCharacterUnRegistered.Invoke(character);
            }

            if (character is Hero hero)
            {
                heroes.Remove(hero);
            }
            else if (character is Monster monster)
            {
                if (monster.TryGetComponent<LocomotionComponent>(out var locomotionComponent))
                {
                    locomotionComponent.onStartMoving.RemoveListener(OnMonsterStartMoving);
                }

                monsters.Remove(monster);
            }
        }
    }

    /// <summary>
    /// Both overloads scan Characters in order and return the first match, or null.
    /// </summary>
    public Character FindCharacterFromOriginalPrefab(GameObject originalPrefab)
    {
        foreach (var character in Characters)
        {
            if (PoolablePrefab.GetOriginalPrefab(character) == originalPrefab)
            {
                return character;

            }
        }

        return null;
    }

    public Hero FindHeroFromDeckId(CardEngine.DeckID deckId)
    {
        foreach(var hero in Heroes)
        {
            if(hero.DeckID == deckId)
            {
                return hero;
            }
        }

        return null;
    }

    public Character FindCharacterFromOriginalPrefab(PrefabId originalPrefabGuid)
    {
        foreach (var character in Characters)
        {
            if (character.TryGetComponent<PrefabIdentifier>(out var prefabIdentifier))
            {
                if (prefabIdentifier.OriginalPrefabGuid == originalPrefabGuid)
                {
                    return character;
                }
            }
        }

        return null;
    }

    public Character GetCurrentSelection()
    {
        return currentSelection;
    }

    public Hero GetSelectedHero()
    {
        return currentSelection as Hero;
    }

    public Hero GetMainHero()
    {
        return mainHero;
    }

    public bool IsMainHeroAlive()
    {
        return mainHero != null && !mainHero.LifeComponent.IsDead();
    }

    /// <summary>
    /// The previous selection is deselected and its unselected event fires before the new one is
    /// stored, so listeners always see the old value. Passing null clears the selection and points
    /// the feedback at nothing.
    /// </summary>
    public void SetCurrentSelection(Character selection)
    {
        if (currentSelection)
        {
            currentSelection.SetSelected(false);
            onCharacterUnSelected.Invoke(currentSelection);
        }

        currentSelection = selection;

        if (currentSelectedGaoFeedback == null)
        {
            currentSelectedGaoFeedback = Instantiate(GlobalSettings.Settings.characterSelectionTilePrefab,
                GameManagers.WorldMap.transform);
        }

        currentSelectedGaoFeedback.SetGameObject(currentSelection != null ? currentSelection.gameObject : null);

        if (currentSelection)
        {
            currentSelection.SetSelected(true);
            onCharacterSelected.Invoke(currentSelection);
        }
    }

    /// <summary>
    /// A hero in the group can be selected only during battle; heroes outside the group and
    /// non-hero characters can be selected at any time.
    /// </summary>
    void OnCharacterSelected(Vector2 cursorPos, Vector3 hitPos, GameObject gao)
    {
        var character = gao.GetComponent<Character>();
        if(character is Hero hero)
        {
            if(hero.IsPartOfTheGroup() == false || GameManagers.GetManager<Battle.BattleManager>().IsInBattle())
            {
                SetCurrentSelection(hero);
            }
        }
        else
        {
            SetCurrentSelection(character);
        }
    }

    /// <summary>
    /// Selects the next character after the current one that matches the filter, wrapping around
    /// the list; reverse walks backward.
    /// </summary>
    public void SelectNext(CharacterFilter filter = CharacterFilter.All, bool reverse = false)
    {
        var currentIndex = 0;
        // If the current selection is not found, currentIndex ends at characters.Count, which the
        // modulo below treats as index 0.
        if (currentSelection != null)
        {
            foreach (var character in characters)
            {
                if (character == currentSelection)
                {
                    break;
                }

                ++currentIndex;
            }
        }

        // Avoid infinite loop
        for (int i = 1; i < characters.Count; ++i)
        {
            int increment = reverse ? -i : i;

            // The double modulo keeps negative offsets in range: with 4 characters, currentIndex 0
            // and reverse, i=1 gives ((-1 % 4) + 4) % 4 = 3, the last character.
            var character = characters[((currentIndex + increment) % characters.Count + characters.Count) % characters.Count];
            if(character != null && character.MatchFilter(filter))
            {
                SetCurrentSelection(character);
                break;
            }
        }
    }

    public void BlockFreeRoamMove(bool block)
    {
        isFreeRoamMoveBlocked = block;
    }

    /// <summary>
    /// Handles clicks on grid cells. Outside battle and when not blocked, a click replaces any
    /// long-distance move with a direct group move to that cell.
    /// </summary>
    void OnCellSelected(EVROLIN.Navigation.NavigationNode targetedCell)
    {
        if(!battleManager.IsInBattle() && !isFreeRoamMoveBlocked)
        {
            CancelLongDistanceMove();

            StartFreeRoamMove(targetedCell);
        }
    }

    /// <summary>
    /// Does nothing unless a long-distance move is active, so onLongDistanceMoveStopped fires only
    /// once per move. regroupOnLeader reads the movementLeader field directly, so there is no
    /// fallback to the main hero.
    /// </summary>
    public void CancelLongDistanceMove(bool regroupOnLeader = false)
    {
        if (longDistanceDestination != null)
        {
            if (regroupOnLeader && movementLeader != null)
            {
                StartFreeRoamMove(movementLeader.NavigationAnchor.CurrentCell);
            }
            longDistanceDestination = null;
            closestSectorToLongDistanceDestination = null;
            
            if (worldMapComponent != null)
            {
                worldMapComponent.onSectorLoaded.RemoveListener(OnSectorLoadedForLongDistanceMove);
            }
            
            onLongDistanceMoveStopped.Invoke();
        }
    }
    
    /// <summary>
    /// Starts a long-distance move to a marker. Any active one is stopped first, which fires
    /// onLongDistanceMoveStopped, and then the sector-loaded listener keeps the target sector
    /// current.
    /// </summary>
    public void RequestLongDistanceMove(MarkerData destination)
    {
        CancelLongDistanceMove();

        longDistanceDestination = destination;
        worldMapComponent.onSectorLoaded.AddListener(OnSectorLoadedForLongDistanceMove);

        var destinationSector = worldMapComponent.GetSector(longDistanceDestination.coordinates);
        closestSectorToLongDistanceDestination = null;
        float closestDistance = float.MaxValue;
        // Chooses the sector whose center is closest to the destination, except that finding the
        // destination's own sector ends the search at once and overrides any earlier choice.
        foreach (var sector in worldMapComponent.EnumerateSectors())
        {
            if (sector == destinationSector)
            {
                closestSectorToLongDistanceDestination = sector;
                break;
            }
            
            var dist = Vector3.Distance(sector.GetSectorCenter(), worldMapComponent.ConvertToWorldSpacePosition(destination.coordinates));
            if (dist < closestDistance)
            {
                closestDistance = dist;
                closestSectorToLongDistanceDestination = sector;
            }
        }

        UpdateLongDistanceMove();
    }

    public bool IsLongDistanceDestination(MarkerData destination)
    {
        return longDistanceDestination != null && longDistanceDestination == destination;
    }

    /// <summary>
    /// Each newly loaded sector is compared with the current best; the move is retargeted only when
    /// the new sector's center is strictly closer to the destination.
    /// </summary>
    private void OnSectorLoadedForLongDistanceMove(EVROLIN.WorldMap.Sector sector)
    {
        var destinationCoordinate = worldMapComponent.ConvertToWorldSpacePosition(longDistanceDestination.coordinates);
        var newDist = Vector3.Distance(sector.GetSectorCenter(), destinationCoordinate);
        var bestDist = Vector3.Distance(closestSectorToLongDistanceDestination.GetSectorCenter(), destinationCoordinate);
        if (newDist < bestDist)
        {
            closestSectorToLongDistanceDestination = sector;
            UpdateLongDistanceMove();
        }
    }

    /// <summary>
    /// Runs when the leader arrives at the final node. If the marker content has an interaction, it
    /// starts the first InteractionComponent found in the dressing of the tile at the marker's POI
    /// coordinates. The move is cancelled in every case, which clears state and fires the stopped
    /// event.
    /// </summary>
    void OnLongDistanceMoveDestinationReach()
    {
        if (longDistanceDestination != null)
        {
            if (longDistanceDestination.contentRef != null)
            {
                if (longDistanceDestination.contentRef.GetFirstComponent<InteractionComponent>(false))
                {
                    //We find the gameObject which can be interacted, for POI this works best when the poi reference 
                    //is the X_BASE, but this solution also work otherwise (slightly slower)
                    var sector = worldMapComponent.GetSector(longDistanceDestination.coordinates);
                    var sectorTile = sector.GetTileHolder(
                        worldMapComponent.ConvertToWorldSpacePosition(longDistanceDestination.contentRef
                            .PoiCoordinates));
                    InteractionComponent interactionComponent = null;
                    foreach (var dressing in sectorTile.dressing)
                    {
                        interactionComponent = dressing.GetComponentInChildren<InteractionComponent>();
                        if (interactionComponent != null)
                        {
                            break;
                        }
                    }

                    // GPE can access the target destination content, let's interact :D
                    if (interactionComponent != null)
                    {
                        interactionComponent.StartInteraction();
                    }
                }
            }
        }

        CancelLongDistanceMove();
    }

    /// <summary>
    /// When the best sector is the destination's own sector, the target is the node nearest the
    /// exact destination and the arrival callback is attached. Otherwise the target is the node
    /// nearest that sector's center with no callback, so progress continues only as
    /// OnSectorLoadedForLongDistanceMove finds closer sectors.
    /// </summary>
    void UpdateLongDistanceMove()
    {
        if (longDistanceDestination == null)
        {
            return;
        }

        var position = worldMapComponent.ConvertToWorldSpacePosition(longDistanceDestination.coordinates);

        NavigationNode targetNode = NavigationNode.invalid;
        var destinationSector = worldMapComponent.GetSector(longDistanceDestination.coordinates);
        bool reachDestinationNode = false;
        if (closestSectorToLongDistanceDestination == destinationSector)
        {
            reachDestinationNode = true;
            // Node lookups use the main hero's navigation context, whichever hero ends up leading.
            targetNode = navigationGridComponent.FindClosestNodeFromPosition(position,
                GetMainHero().NavigationContext, true);
        }
        else
        {
            targetNode = navigationGridComponent.FindClosestNodeFromPosition(closestSectorToLongDistanceDestination.GetSectorCenter(), GetMainHero().NavigationContext, true);
        }
        
        if (targetNode.IsValid())
        {
            StartFreeRoamMove(targetNode, reachDestinationNode ? OnLongDistanceMoveDestinationReach : null);
        }
        else
        {
            // No reachable node means the long-distance move ends instead of stalling.
            CancelLongDistanceMove();
        }
    }

    /// <summary>
    /// Moves every group hero toward one cell in a column, shortest path first, and gives the
    /// arrival callback only to the hero that leads.
    /// </summary>
    private void StartFreeRoamMove(NavigationNode targetedCell, Action onLeaderArrived = null)
    {
        // Clears the selection first, so no character stays selected while the group moves.
        SetCurrentSelection(null);

        List<(Hero hero, List<NavigationNode> path)> pathPerHero = new List<(Hero, List<NavigationNode>)>(Heroes.Count);
        // The anchors of all group heroes are collected before any path is computed, and the same
        // list goes to every FindPath call.
        List<NavigationAnchorComponentBase> anchorCache = new List<NavigationAnchorComponentBase>(Heroes.Count);
        foreach (var hero in Heroes)
        {
            if (hero.IsPartOfTheGroup())
            {
                anchorCache.Add(hero.GetComponent<NavigationAnchorComponentBase>());
            }
        }

        foreach (var hero in Heroes)
        {
            if (hero.IsPartOfTheGroup())
            {
                var allowedTiles = hero.NavigationContext.WalkableFlags;

                // When the target cell is undiscovered, that flag is added to the allowed flags so
                // the path may use undiscovered cells.
                if (targetedCell.HasFlag(CellFlags.Undiscovered))
                {
                    allowedTiles |= (CellFlags.Undiscovered);
                }

                var path = navigationGridComponent.FindPath(hero.NavigationAnchor.CurrentCell, targetedCell,
                    allowedTiles, null, anchorCache);
                
                pathPerHero.Add((hero, path));
            }
        }

        // Heroes with a path come first, ordered by path length, because false.CompareTo(true) is
        // negative. Heroes with no path sort last.
        pathPerHero.Sort((a, b) =>
        {
            if (a.path == null || b.path == null)
                return (a.path == null).CompareTo(b.path == null);
            return a.path.Count.CompareTo(b.path.Count);
        });

        int offset = 0;
        movementLeader = null;
        foreach (var pair in pathPerHero)
        {
            var hero = pair.hero;

            if (pair.path != null)
            {
                // A hero at sorting position k drops the last k nodes so it stops behind those
                // ahead; a path with k or fewer nodes means that hero does not move.
                if (pair.path.Count > offset)
                {
                    // Example: the third hero (offset 2) with a 6-node path follows its first 4
                    // nodes.
                    var truncatedPath = pair.path.GetRange(0, pair.path.Count - offset);

                    if (hero.TryGetComponent<IInteractionUser>(out var interactionUser))
                    {
                        interactionUser.CancelInteraction();
                    }

                    if (hero.TryGetComponent<LocomotionComponent>(out var locomotionComponent))
                    {
                        if (movementLeader == null)
                        {
                            // The leader is the first hero in sorted order that actually starts
                            // moving, so it is usually the one with the shortest path.
                            movementLeader = hero;
                        }
                        
                        // The value passed is offset times a random 0.3 to 0.5, so offset 2 gives
                        // 0.6 to 1.0 and the leader gets 0.
                        locomotionComponent.FollowPath(truncatedPath, null, false, (offset) * UnityEngine.Random.Range(0.3f, 0.5f), null, movementLeader == hero ? onLeaderArrived : null);
                    }
                }
            }

            // Offset advances for every hero, including those without a path, so the spacing
            // follows sorting position.
            ++offset;
        }
    }

    /// <summary>
    /// Pairs a dispatched character with the path chosen for it.
    /// </summary>
    public class CharacterWithPath
    {
        public ICharacter character;
        public List<NavigationNode> path;
    }
    /// <summary>
    /// Assigns each character a distinct reachable cell in the area and chooses the assignment with
    /// the best total score. It returns entries only for characters that got a path, or null if no
    /// assignment worked.
    /// </summary>
    public List<CharacterWithPath> DispatchCharacterInArea(List<ICharacter> charactersToDispatch,
        List<NavigationNode> area, CellFlags allowedCellFlags)
    {
        List<NavigationAnchorComponentBase> anchorCache = new List<NavigationAnchorComponentBase>(charactersToDispatch.Count);
        foreach (var characterToDispatch in charactersToDispatch)
        {
            anchorCache.Add(characterToDispatch.NavigationAnchor);
        }

        List<NavigationNode> deploiementCells =
            new List<NavigationNode>(anchorCache.Count);

        // First pass: each character in list order takes the end cell of a path to any area cell
        // not already claimed, so earlier characters get first pick. A character with no path gets
        // an invalid slot and an error is logged.
        foreach (var characterToDispatch in charactersToDispatch)
        {
            var path = navigationGridComponent.FindPathWithPredicate(characterToDispatch.NavigationAnchor.CurrentCell,
                cell => area.Contains(cell) && !deploiementCells.Contains(cell), allowedCellFlags, null, -1,
                anchorCache, null, false);
            if (path != null)
            {
                var deploiementSlot = path[path.Count - 1];
                deploiementCells.Add(deploiementSlot);
            }
            else
            {
                deploiementCells.Add(NavigationNode.invalid);
                Debug.LogError($"{characterToDispatch.name} couldn't find a reachable cell in the destination area");
            }
        }

        List<List<NavigationNode>> resultPath = null;
        List<List<NavigationNode>> currentPath = new List<List<NavigationNode>>(anchorCache.Count);
        int bestPathLength = Int32.MaxValue;
        // Second pass: each permutation of the claimed cells pairs permutation[j] with character
        // j, and every path is recomputed for that pairing.
        foreach (var permutation in Helpers.Collection.Permutate(deploiementCells))
        {
            int totalPath = 0;
            bool permutationFailed = false;
            // currentPath is reused across permutations and replaced only when it becomes the
            // best. Clearing it while it was still stored as resultPath would erase the best
            // result.
            currentPath.Clear();
            for (int j = 0; j < charactersToDispatch.Count; j++)
            {
                if (permutation[j] != NavigationNode.invalid)
                {
                    var path = navigationGridComponent.FindPath(
                        charactersToDispatch[j].NavigationAnchor.CurrentCell,
                        permutation[j],
                        allowedCellFlags, null, anchorCache);
                    if (path != null)
                    {
                        currentPath.Add(path);
                        totalPath += path.Count;
                    }
                    else
                    {
                        permutationFailed = true;
                        break;
                    }
                }
                else
                {
                    // A character paired with an invalid slot gets a null entry; it keeps list
                    // positions aligned and is skipped when the result is built.
                    currentPath.Add(null);
                }
            }

            // get path length differences (all characters should arrive at the same time
            var totalPathLengthDifferences = 0;
            // Each pair is counted in both orders, so paths of 3 and 5 nodes add 4 here.
            foreach (var path0 in currentPath)
            {
                foreach (var path1 in currentPath)
                {
                    if (path0 != null && path1 != null)
                    {
                        if (path1 != path0)
                        {
                            totalPathLengthDifferences += Math.Abs(path0.Count - path1.Count);
                        }
                    }
                }
            }

            // Total length is weighted by 100 so it dominates, and arrival spread only breaks
            // near-ties. Paths of 3 and 5 nodes score 8*100 + 4 = 804.
            var totalScore = totalPath * 100 + totalPathLengthDifferences;
            
            if (!permutationFailed)
            {
                // The first permutation that succeeds is always taken; a later one replaces it
                // only with a strictly lower score.
                if (totalScore < bestPathLength || resultPath == null)
                {
                    bestPathLength = totalScore;
                    resultPath = currentPath;
                    currentPath = new List<List<NavigationNode>>(anchorCache.Count);
                }
            }
        }

        if (resultPath != null)
        {
            var result = new List<CharacterWithPath>(charactersToDispatch.Count);
            for (int i = 0; i < charactersToDispatch.Count; ++i)
            {
                if (resultPath[i] != null)
                {
                    result.Add(new CharacterWithPath
                        {character = charactersToDispatch[i], path = resultPath[i]});
                }
            }

            return result;
        }
        else
        {
            Debug.LogError($"Failed to find dispatch slot");
        }

        return null;
    }

    #region IDrawDebugGUI
    public string GetDebugGUIName()
    {
        return "CharacterManager";
    }

    /// <summary>
    /// Lists heroes with their type and monsters by name; each BeginIndent is paired with an
    /// EndIndent.
    /// </summary>
    public void DrawDebugGUI()
    {
        GUILayout.Label("<b>Heroes:</b>");
        EVROLIN.DebugGUI.Helpers.BeginIndent(18);
        {
            foreach (var hero in Heroes)
            {
                EVROLIN.DebugGUI.Helpers.LabelField(hero.name, hero.GetHeroType());
            }
        }
            EVROLIN.DebugGUI.Helpers.EndIndent();

        GUILayout.Label("<b>Monsters</b>");
        EVROLIN.DebugGUI.Helpers.BeginIndent(18);
        {
            foreach (var monster in Monsters)
            {
                EVROLIN.DebugGUI.Helpers.LabelField(monster.name, "");
            }
        }
        EVROLIN.DebugGUI.Helpers.EndIndent();
    }
    #endregion
}
