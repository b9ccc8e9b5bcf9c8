/*
 * Chooses, a few milliseconds per frame, what each monster in a battle will do next, then hands
 * the choice to the live monsters. Game events such as a played card, a phase start, a move, a
 * death or a roster change call RequestBattlePlanUpdate; some also drop the cached plan list so it
 * is rebuilt. Update then steps a state machine from Requested through Preparing, Computing,
 * ComputingDumbMonstersPlan when needed, and Finalizing back to Idle, doing one state per frame.
 * The monsters closest to a hero get a full search over action, target and play-order
 * combinations; the rest are searched afterwards on top of that best plan. The mental image is
 * re-synced after every evaluation, and Finalizing pushes the best plan to each Monster through
 * SetNewPlan and fills playOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CardEngine;
using Drawing;
using GameplayAttributes;
using Helpers;
using EVROLIN.Navigation;
using EVROLIN.DebugGUI;
using Battle;
using Unity.Profiling;
using EVROLIN;
using Character = EVROLIN.Character;

namespace Battle
{
    /// <summary>
    /// The owner must call Update every frame and OnDestroy on teardown; OnDestroy removes every
    /// listener the constructor and OnCharacterRegister added.
    /// </summary>
    public class BattleBrain
    {
        #region Debug

        /// <summary>
        /// Static, so the toggle in DrawDebugGUI changes the value for every instance at once.
        /// </summary>
        public static bool useQuickDistancePruning = true;
        /// <summary>
        /// How many monsters, ranked by path length to a hero, get the full search; the rest go to
        /// dumbMonsters. A change from the debug GUI applies only when plansList is next rebuilt,
        /// because GenerateAllPlans skips all work while plansList is not null.
        /// </summary>
        private static int maxActiveMonsters = 6;
        /// <summary>
        /// Seconds of evaluation allowed per frame, here 5 ms. The check runs after each
        /// evaluation, so a frame can overrun by one evaluation and one Sync, and at least one plan
        /// is always evaluated per frame.
        /// </summary>
        private const double timeBudget = 0.005f;
        /// <summary>
        /// Counts every frame spent from Computing through Finalizing, for the log line and the
        /// debug GUI.
        /// </summary>
        private int computeFrameCount = 0;
        /// <summary>
        /// Set in PrepareBattlePlanCompute; the duration therefore excludes any frames spent
        /// waiting in Requested.
        /// </summary>
        private double computeStartTime = 0;
        private float lastComputeDuration;
        /// <summary>
        /// Resume cursor for the time-sliced loops; ComputeDumbMonstersPlan reuses it for its own
        /// list after ComputeBattlePlan resets it to 0.
        /// </summary>
        private int currentPlanIndex = 0;
        /// <summary>
        /// Resume cursor for the outer permutation loop of ComputeBattlePlan.
        /// </summary>
        private int currentPermutation = 0;
        /// <summary>
        /// Highest-scoring pooled plan so far. A plan that loses or is replaced goes back to the
        /// pool with ReturnToPool. After Finalizing it is kept so the debug GUI can list its steps.
        /// </summary>
        private EvaluatedPlan bestPlan = null;
        /// <summary>
        /// Best plan of the active monsters, passed as the base when dumb monster plans are
        /// evaluated and returned to the pool once that phase ends.
        /// </summary>
        private EvaluatedPlan dumbMonstersBasePlan = null;
        private int iterationCount = 0;
        /// <summary>
        /// Sum of GC heap size differences measured around each ComputeBattlePlan call; a garbage
        /// collection during a call can make a term negative.
        /// </summary>
        private long memoryConsumed = 0;
        // markers
        private static readonly ProfilerMarker markerComputeBattlePlans = new ProfilerMarker("BattleBrain.ComputeBattlePlan");
        private static readonly ProfilerMarker markerComputeDumbMonsterPlans = new ProfilerMarker("BattleBrain.ComputeDumbMonsterPlans");
        private static readonly ProfilerMarker markerFinalizeBattlePlan = new ProfilerMarker("BattleBrain.FinalizeBattlePlan");
        private static readonly ProfilerMarker markerGenerateAllPlans = new ProfilerMarker("BattleBrain.GenerateAllPlans");
        #endregion

        #region Private Variables

        /// <summary>
        /// Seeds randomGenerator on every prepare, so repeated computations within one turn share a
        /// random sequence; OnEnemiesPhaseStop draws a new seed.
        /// </summary>
        private int turnSeed;
        private readonly CharactersManager charactersManager;
        private readonly BattleManager battleManager;
        /// <summary>
        /// The live grid: used for the distance ranking in GenerateAllPlans and as the parent grid
        /// that Finalizing moves path nodes onto.
        /// </summary>
        private readonly NavigationGridComponentBase originalNavigationGridComponent;
        /// <summary>
        /// The grid of the mental image, given to every plan evaluation in place of the live grid.
        /// </summary>
        private NavigationGridComponentMentalRepresentation mentalNavigationGridComponent;

        // Use to generate all plan combination
        // Precomputed list containing all action combination
        private List<Plan> plansList;
        // A plan to monster action. The plan does not contain target info
        // ex : monster1 Action1, monster2-Action2-[targets] Action2, monster3-Action3-[targets] Action3
        private List<Plan> dumbMonstersPlansList;

        /// <summary>
        /// Total target-count cost of plansList from ComputePlansIterationCost; it caps how many
        /// play-order permutations are kept.
        /// </summary>
        private int planIterationCost;
        // The list of all monsters list permutations
        // The gives the order of evaluation for all permutations
        // ex : permutationTable[1] = {3,2,1}
        // Means that for the second evaluation, the 3rd monster will be evaluated first
        private List<List<int>> permutationsTable;
        /// <summary>
        /// Preview copy of the battle that plans are simulated against; Sync reloads it from the
        /// live battle.
        /// </summary>
        private BattlePreview mentalImage;
        /// <summary>
        /// Recreated from turnSeed at each prepare.
        /// </summary>
        private System.Random randomGenerator;
        // A copy of all character in the mental image
        private List<PreviewCharacter> allCharacters;
        #endregion

        #region Public Variables

        /// <summary>
        /// Filled by FinalizeBattlePlan in the step order of the best plan, or in allCharacters
        /// order when no plan was found.
        /// </summary>
        public List<Monster> playOrder = new List<Monster>();
        /// <summary>
        /// Monsters ranked past maxActiveMonsters, with their path length; cleared and refilled
        /// only when plansList is rebuilt.
        /// </summary>
        private List<(PreviewCharacter, float)> dumbMonsters = new List<(PreviewCharacter, float)>();
        #endregion

        /// <summary>
        /// Also true while a request is still waiting in Requested for a card to finish playing.
        /// </summary>
        public bool IsComputing()
        {
            return _computationState != BattlePlanComputationState.Idle;
        }

        #region Private methods

        /// <summary>
        /// The request made here only sets the state, so the first computation runs on the first
        /// Update outside the monsters' turn.
        /// </summary>
        public BattleBrain(BattlePreview mentalImage, BattleManager battleManager, NavigationGridComponentBase navigationGridComponent, CharactersManager charactersManager)
        {
            this.charactersManager = charactersManager;
            this.battleManager = battleManager;
            originalNavigationGridComponent = navigationGridComponent;
            RequestBattlePlanUpdate();
            turnSeed = UnityEngine.Random.Range(0, int.MaxValue);

            // Starting the heroes' turn and its finalize phase both ask for a re-evaluation
            // without discarding the generated plans.
            battleManager.RegisterOnPhaseStartListener(TurnPhase.HeroesTurn, OnPhaseStart);
            battleManager.RegisterOnPhaseStartListener(TurnPhase.FinalizeHeroesTurn, OnPhaseStart);
            // The end of the monsters' turn rerolls the seed and forces a full rebuild, see
            // OnEnemiesPhaseStop.
            battleManager.RegisterOnPhaseEndListener(TurnPhase.MonstersTurn, OnEnemiesPhaseStop);
            battleManager.CardsManager.onPlayedCard.AddListener(OnPlayedCard);
            battleManager.CardsManager.onActiveDiscardUsed.AddListener(OnActiveDiscardUsed);

            // Characters registered before this object existed are hooked here; the registration
            // events below only report later ones.
            foreach (Character character in charactersManager.Characters)
            {
                OnCharacterRegister(character);
            }

            this.mentalImage = mentalImage;
            mentalNavigationGridComponent =
                mentalImage.GetComponent<NavigationGridComponentMentalRepresentation>();

            // A register or unregister both rebuild the character cache and force a plan rebuild
            // through OnCharacterManagerUpdated, besides adding or removing per-character hooks.
            charactersManager.onCharacterRegistered.AddListener(OnCharacterManagerUpdated);
            charactersManager.onCharacterRegistered.AddListener(OnCharacterRegister);
            charactersManager.onCharacterUnRegistered.AddListener(OnCharacterManagerUpdated);
            charactersManager.onCharacterUnRegistered.AddListener(OnCharacterUnRegister);
        }

        /// <summary>
        /// Linear search of the mental image; returns null for a character with no preview
        /// counterpart.
        /// </summary>
        public PreviewCharacter GetMentalRepresentation(Character character)
        {
            foreach (PreviewCharacter mentalCharacter in mentalImage.AllCharacters)
            {
                if (mentalCharacter.OriginalCharacter == character)
                {
                    return mentalCharacter;
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors the constructor; the CardsManager check lets teardown proceed when the card
        /// manager is already gone.
        /// </summary>
        public void OnDestroy()
        {
            charactersManager.onCharacterRegistered.RemoveListener(OnCharacterManagerUpdated);
            charactersManager.onCharacterUnRegistered.RemoveListener(OnCharacterManagerUpdated);
            charactersManager.onCharacterRegistered.RemoveListener(OnCharacterRegister);
            charactersManager.onCharacterUnRegistered.RemoveListener(OnCharacterUnRegister);

            if (battleManager.CardsManager != null)
            {
                battleManager.CardsManager.onPlayedCard.RemoveListener(OnPlayedCard);
                battleManager.CardsManager.onActiveDiscardUsed.RemoveListener(OnActiveDiscardUsed);
            }
            
            battleManager.RemoveOnPhaseEndListener(TurnPhase.MonstersTurn, OnEnemiesPhaseStop);
            battleManager.RemoveOnPhaseStartListener(TurnPhase.HeroesTurn, OnPhaseStart);
            battleManager.RemoveOnPhaseStartListener(TurnPhase.FinalizeHeroesTurn, OnPhaseStart);
            foreach (Character character in charactersManager.Characters)
            {
                OnCharacterUnRegister(character);
            }
        }


        /// <summary>
        /// A change of this attribute on a monster discards the cached plan list, so monsters and
        /// their target lists are rebuilt from the new state.
        /// </summary>
        private void OnFakeHeroChanged(AttributeDescriptor attributeDescriptor)
        {
            RequestBattlePlanUpdate(true);
        }

        /// <summary>
        /// Phase starts, played cards and discards only re-evaluate the existing plan list; moves,
        /// deaths, roster changes and the attribute hook above also rebuild it.
        /// </summary>
        private void OnPhaseStart()
        {
            RequestBattlePlanUpdate();
        }

        private void OnCharacterMove(GameObject character)
        {
            // During the monsters' turn monsters move while executing the plan, so no request is
            // made; OnEnemiesPhaseStop requests a rebuild when that phase ends.
            if (!battleManager.IsInPhase(TurnPhase.MonstersTurn))
            {
                RequestBattlePlanUpdate(true);
            }
        }

        private void OnMonsterDie()
        {
            // Same reasoning as OnCharacterMove: deaths caused while the plan executes do not
            // restart planning.
            if (!battleManager.IsInPhase(TurnPhase.MonstersTurn))
            {
                RequestBattlePlanUpdate(true);
            }
        }

        private void OnPlayedCard(CardDescriptor cardDescriptor)
        {
            RequestBattlePlanUpdate();
        }

        private void OnActiveDiscardUsed(ActiveDiscardDescriptor activeDiscardDescriptor,
            CardDescriptor cardDescriptor)
        {
            RequestBattlePlanUpdate();
        }

        /// <summary>
        /// Monsters get the attribute and death hooks; any character with a LocomotionComponent,
        /// hero or monster, gets the stop-moving hook.
        /// </summary>
        private void OnCharacterRegister(Character character)
        {
            if (character is Monster)
            {
                if (character.TryGetComponent(out AttributesComponent attributesComponent))
                {
                    attributesComponent.AddCurrentValueChangedListener(
                        GlobalSettings.GameplayAttributes.fakeHero,
                        OnFakeHeroChanged);
                }

                character.LifeComponent.onDie.AddListener(OnMonsterDie);
            }

            if (character.TryGetComponent(out LocomotionComponent characterLocomotionComponent))
            {
                characterLocomotionComponent.onStopMoving.AddListener(OnCharacterMove);
            }
        }

        /// <summary>
        /// Exact mirror of OnCharacterRegister, so each listener added there is removed here.
        /// </summary>
        private void OnCharacterUnRegister(Character character)
        {
            if (character is Monster)
            {
                if (character.TryGetComponent(out AttributesComponent attributesComponent))
                {
                    attributesComponent.RemoveCurrentValueChangedListener(
                        GlobalSettings.GameplayAttributes.fakeHero,
                        OnFakeHeroChanged);
                }

                character.LifeComponent.onDie.RemoveListener(OnMonsterDie);
            }

            if (character.TryGetComponent(out LocomotionComponent characterLocomotionComponent))
            {
                characterLocomotionComponent.onStopMoving.RemoveListener(OnCharacterMove);
            }
        }

        /// <summary>
        /// Refills allCharacters in place, keeping the same list instance, and only once
        /// PrepareBattlePlanCompute has created it; before that the first prepare copies the mental
        /// image itself.
        /// </summary>
        private void OnCharacterManagerUpdated(Character c)
        {
            if (allCharacters != null)
            {
                allCharacters.Clear();
                foreach (PreviewCharacter mentalCharacter in mentalImage.AllCharacters)
                {
                    allCharacters.Add(mentalCharacter);
                }
            }
            if (!battleManager.IsInPhase(TurnPhase.MonstersTurn))
            {
                RequestBattlePlanUpdate(true);
            }

            // Dropping bestPlan also empties the step list shown by DrawDebugGUI and stops
            // DrawDebug from drawing circles.
            bestPlan = null;
        }

        /// <summary>
        /// During the monsters' turn no computation step runs; a pending Requested state survives
        /// and starts after the phase ends, while any state past Requested is reset to Idle with an
        /// error.
        /// </summary>
        public void Update()
        {
            if (battleManager.IsInPhase(TurnPhase.MonstersTurn))
            {
                if (_computationState != BattlePlanComputationState.Idle && _computationState != BattlePlanComputationState.Requested)
                {
                    Debug.LogError("Battleplan should never be updated during Enemies Phase");
                    _computationState = BattlePlanComputationState.Idle;
                }

                return;
            }

            // A request waits in Requested while a card is being played, so the plan is not built
            // from a half-applied card.
            if (_computationState == BattlePlanComputationState.Requested &&
                battleManager.CardsManager.CardInstanceBeingPlayed == null)
            {
                _computationState = BattlePlanComputationState.Preparing;
            }

            // Exactly one state runs per frame; since Preparing is entered just above, the prepare
            // work happens in the same frame the request is released.
            switch (_computationState)
            {
                case BattlePlanComputationState.Preparing:
                    PrepareBattlePlanCompute();
                    break;
                case BattlePlanComputationState.Computing:
                    // The GC reading is taken around the whole time slice, so it includes
                    // allocations of evaluation, pooling and Sync.
                    long beforeMem = System.GC.GetTotalMemory(false);
                    ComputeBattlePlan();
                    long afterMem = System.GC.GetTotalMemory(false);
                    memoryConsumed += (afterMem - beforeMem);
                    break;
                case BattlePlanComputationState.ComputingDumbMonstersPlan:
                    ComputeDumbMonstersPlan();
                    break;
                case BattlePlanComputationState.Finalizing:
                    FinalizeBattlePlan();
                    break;
            }

            DrawDebug();
        }

        /// <summary>
        /// Any state, including a computation in progress, goes back to Requested, and the later
        /// prepare resets every cursor, so a running search restarts from the beginning. Setting
        /// plansList to null makes GenerateAllPlans rebuild monsters, plans and permutations.
        /// </summary>
        private void RequestBattlePlanUpdate(bool clearPlanList = false)
        {
            _computationState = BattlePlanComputationState.Requested;
            if (clearPlanList)
            {
                plansList = null;
            }
        }

        /// <summary>
        /// Order matters: allCharacters must exist before GenerateAllPlans reads it, and Sync runs
        /// first so the preview characters it filters, ranks and targets mirror the live battle.
        /// </summary>
        private void PrepareBattlePlanCompute()
        {
            randomGenerator = new System.Random(turnSeed);
            if (allCharacters == null)
            {
                allCharacters = new List<PreviewCharacter>(mentalImage.AllCharacters);
            }

            mentalImage.Sync(GetPreviewConfig(battleManager));
            GenerateAllPlans();
            currentPermutation = 0;
            bestPlan = null;
            iterationCount = 0;
            computeFrameCount = 0;
            computeStartTime = Time.realtimeSinceStartupAsDouble;
            currentPlanIndex = 0;
            memoryConsumed = 0;
            // The search itself starts on the next frame.
            _computationState = BattlePlanComputationState.Computing;
        }

        /// <summary>
        /// Evaluates every plan under every kept play order, plansList.Count times
        /// permutationsTable.Count evaluations in all, spread over frames. With 3 permutations and
        /// 10 plans that is 30 evaluations; a frame stopping after plan 4 of permutation 1 saves
        /// plan 5 and permutation 1, and the next frame resumes there.
        /// </summary>
        private void ComputeBattlePlan()
        {
            using (markerComputeBattlePlans.Auto())
            {
                computeFrameCount++;
                double start = Time.realtimeSinceStartupAsDouble;
                // For each deployment, evaluate the 1d battlePlanList
                // Deployment exemple 3-1-2
                for (int permutationIndex = currentPermutation; permutationIndex < permutationsTable.Count; permutationIndex++)
                {
                    // Only the resumed permutation starts mid-list; after it the cursor is reset
                    // to 0 so later permutations start at their first plan.
                    for (int planIndex = currentPlanIndex; planIndex < plansList.Count; planIndex++)
                    {
                        iterationCount++;
                        // Pass the current plan index to the planlist
                        // The planlist will return the correct action and target for that evaluation
                        EvaluatedPlan result = EvaluatedPlan.EvaluatePlan(
                            plansList[planIndex],
                            // The permutation of monsters index
                            permutationsTable[permutationIndex],
                            mentalNavigationGridComponent,
                            battleManager.PreviewBattleManager,
                            allCharacters);

                        // A null result is dropped. Only a strictly higher score replaces the best
                        // plan, so among equal scores the first evaluated one wins.
                        if (result != null && (bestPlan == null || result.Score > bestPlan.Score))
                        {
                            // Update best plan
                            bestPlan?.ReturnToPool();
                            bestPlan = result;
                        }
                        else
                        {
                            result?.ReturnToPool();
                        }

                        // Re-syncing after each evaluation gives the next evaluation the same
                        // starting state as this one.
                        mentalImage.Sync(GetPreviewConfig(battleManager));
                        if (Time.realtimeSinceStartupAsDouble - start >= timeBudget)
                        {
                            // If planIndex was the last plan, the saved index equals the count;
                            // the next frame runs no inner iteration, resets the cursor to 0 and
                            // moves to the following permutation.
                            currentPlanIndex = planIndex + 1;
                            currentPermutation = permutationIndex;
                            return;
                        }
                    }

                    currentPlanIndex = 0;
                }

                // If computation of battle plan is done and there is still a list of dumb monsters, compute the dumb monsters plan
                // Otherwise, the computation is finished
                if (dumbMonsters.Count > 0)
                {
                    // The active monsters' best plan becomes the base for the dumb monster search,
                    // and bestPlan restarts empty so only plans built on that base compete.
                    currentPlanIndex = 0;
                    dumbMonstersBasePlan = bestPlan;
                    bestPlan = null;
                    _computationState = BattlePlanComputationState.ComputingDumbMonstersPlan;
                }
                else
                {
                    _computationState = BattlePlanComputationState.Finalizing;
                }
            }
        }
        
        /// <summary>
        /// Evaluates each dumb monster plan once, with no play-order permutation, on top of
        /// dumbMonstersBasePlan; the winner replaces the active monsters' plan as bestPlan. It is
        /// time-sliced with the same budget and cursor as ComputeBattlePlan.
        /// </summary>
        private void ComputeDumbMonstersPlan()
        {
            using (markerComputeDumbMonsterPlans.Auto())
            {
                computeFrameCount++;
                double start = Time.realtimeSinceStartupAsDouble;
                for (int i = currentPlanIndex; i < dumbMonstersPlansList.Count; i++)
                {
                    iterationCount++;
                    // Pass the current plan index to the planlist
                    // The planlist will return the correct action and target for that evaluation
                    EvaluatedPlan result = EvaluatedPlan.EvaluatePlan(
                        dumbMonstersPlansList[i],
                        null,  // No permutation for dumb monsters, only need 1 plan
                        mentalNavigationGridComponent,
                        battleManager.PreviewBattleManager,
                        allCharacters,
                        dumbMonstersBasePlan);

                    // Same selection rule as in ComputeBattlePlan: nulls dropped, strict
                    // improvement only.
                    if (result != null && (bestPlan == null || result.Score > bestPlan.Score))
                    {
                        // Update best plan
                        bestPlan?.ReturnToPool();
                        bestPlan = result;
                    }
                    else
                    {
                        result?.ReturnToPool();
                    }

                    mentalImage.Sync(GetPreviewConfig(battleManager));
                    if (Time.realtimeSinceStartupAsDouble - start >= timeBudget)
                    {
                        currentPlanIndex = i + 1;
                        return;
                    }
                }

                // The base plan is pooled only after the whole list has been evaluated, since
                // every evaluation above reads it.
                dumbMonstersBasePlan?.ReturnToPool();
                _computationState = BattlePlanComputationState.Finalizing;
            }
        }

        /// <summary>
        /// Runs within one frame: applies the best plan to the live monsters, or clears every
        /// monster's plan when none was found, then logs statistics and returns to Idle.
        /// </summary>
        private void FinalizeBattlePlan()
        {
            using (markerFinalizeBattlePlan.Auto())
            {
            computeFrameCount++;

            if (bestPlan != null)
            {
                // Sync before the string preparation and again after it, so PreviewEffect starts
                // from the synced state.
                mentalImage.Sync(GetPreviewConfig(battleManager));
                
                // Prepare strings start
                bestPlan.PrepareSmartStringArgs(mentalNavigationGridComponent, battleManager.PreviewBattleManager);
                mentalImage.Sync(GetPreviewConfig(battleManager));
                // Prepare strings end

                bestPlan.PreviewEffect(mentalNavigationGridComponent, battleManager.PreviewBattleManager);

                // playOrder follows the step order of the best plan, which reflects the
                // permutation it was evaluated under.
                playOrder.Clear();
                foreach (EvaluatedStep step in bestPlan)
                {
                    playOrder.Add((Monster)step.Monster.OriginalCharacter);

                    if (step.Monster.OriginalCharacter is Monster monster)
                    {
                        // Path nodes were found on the mental grid; moving them onto the live grid
                        // lets the monster follow them in the real battle.
                        if (step.pathToTarget != null)
                        {
                            for (int i = 0; i < step.pathToTarget.Count; i++)
                            {
                                NavigationNode cell = step.pathToTarget[i];
                                cell.ChangeParentGrid(originalNavigationGridComponent.RtGrid);
                            }
                        }

                        // Preview targets are translated to their live characters; targets stays
                        // null when the step has none.
                        List<Character> targets = null;
                        if (step.targets != null)
                        {
                            targets = new List<Character>(step.targets.Count);
                            foreach (PreviewCharacter target in step.targets)
                            {
                                targets.Add(target.OriginalCharacter);
                            }
                        }

                        if (step.Action != null)
                        {
                            // TargetList needs to be converted to Monster.Target
                            TargetList targetList = new TargetList();
                            foreach (PreviewCharacter target in step.targets)
                            {
                                targetList.targets.Add(new Target(target));
                            }
                        }
                            
                        // When the step cannot play its action, only the path, preview and string
                        // arguments are given, so the monster moves without acting.
                        monster.SetNewPlan(
                            step.canPlayAction ? step.Action : null,
                            targets,
                            step.EffectPreview,
                            step.pathToTarget,
                            step.SmartStringArgs);
                    }
                }
            }
            else
            {
                // No plan: every monster in allCharacters is listed in that order and given an
                // empty plan.
                playOrder.Clear();
                foreach (PreviewCharacter character in allCharacters)
                {
                    Monster monster = character.OriginalCharacter as Monster;
                    if (monster != null)
                    {
                        playOrder.Add(monster);
                        monster.SetNewPlan(null, null, null, null, null);
                    }
                }
            }
            
            {
                // The braces only group the statistics and logging.
                lastComputeDuration = (float)(Time.realtimeSinceStartupAsDouble - computeStartTime);
                if (bestPlan != null)
                {
                    lastPlanResult = $"A plan has been found in {computeFrameCount} frame ({lastComputeDuration:0.0}s) and {iterationCount} iterations.";
                    Debug.Log(lastPlanResult);
                    foreach (EvaluatedStep step in bestPlan)
                    {
                        // The first path node is counted as the starting cell, so a path of 4
                        // nodes is logged as a move of 3.
                        int moveCount = step.pathToTarget != null ? step.pathToTarget.Count - 1 : 0;
                        if (step.Action != null)
                        {
                            Debug.Log($"{step.Monster.name} - {step.Action.name} - {step.targets.ContentToString<PreviewCharacter>(true)} with a move of {moveCount} cells");
                        }
                        else
                        {
                            Debug.Log($"{step.Monster.name} will move of {moveCount} cells");
                        }
                    }
                }
                else
                {
                    // The denominator is the full search size; for example 10 plans and 3
                    // permutations print iterations out of 30.
                    lastPlanResult = $"No plan has been found in {computeFrameCount} frame and {iterationCount}/{plansList.Count * permutationsTable.Count} iterations. ({plansList.Count} * {permutationsTable.Count})";
                    Debug.Log(lastPlanResult);
                }
            }
            // Only here does a completed search return to Idle; a new request at any earlier point
            // restarts it.
            _computationState = BattlePlanComputationState.Idle;
            }
        }

        /// <summary>
        /// Besides the new seed and rebuild, shuffling allCharacters changes the order
        /// GenerateAllPlans meets monsters and candidate targets in, and the fallback play order.
        /// </summary>
        private void OnEnemiesPhaseStop()
        {
            turnSeed = UnityEngine.Random.Range(0, int.MaxValue);
            RequestBattlePlanUpdate(true);
            allCharacters.Shuffle();
        }
        
        // Generate a list representing all permutation combination
        // For 3 monsters : (0,1,2) (0,2,1) (1,0,2) (1,2,0) (2,0,1) (2,1,0)
        // planListIterationCost = Cost of iteration when evaluating
        // BattlePlanList
        private List<List<int>> GeneratePermutationsTable(int monstersCount, int planListIterationCost)
        {
            // Starts from the identity order 0, 1, ..., monstersCount - 1.
            List<int> deployment = new List<int>(monstersCount);

            for (int i = 0; i < monstersCount; i++)
            {
                deployment.Add(i);
            }

            List<List<int>> permutations = new List<List<int>>();
            int iterationCount = 0;
            // Each kept order costs planListIterationCost, and the loop stops before the next
            // would pass maxIterationStep. With cost 100 and a maximum of 350: after the first the
            // sum is 100 and 200 fits, after the second 200 and 300 fits, after the third 300 and
            // 400 does not, so 3 orders are kept. Each order is copied into its own list.
            foreach (List<int> t in deployment.Permutate())
            {
                permutations.Add(new List<int>(t));
                iterationCount += planListIterationCost;
                if (iterationCount + planListIterationCost > GlobalSettings.GameplaySettings.maxIterationStep)
                {
                    break;
                }
            }

            return permutations;
        }
        
        /// <summary>
        /// Destination test for the pathfinding in GenerateAllPlans: a cell qualifies when one of
        /// its valid neighbours holds a living, targetable hero. Per neighbour only the first
        /// living character anchored there is checked.
        /// </summary>
        private static bool IsNextToAnyHero(NavigationNode cell)
        {
            for (int i = 0; i < cell.GetNeighboorsCount(); i++)
            {
                NavigationNode node = cell.GetNeighboor(i);
                if (node.IsValid())
                {
                    ICharacter character = node.FindFirstAnchorsWithComponent<ICharacter>(
                        filter: character => !character.LifeComponent.IsDead());
                
                    if (character != null)
                    {
                        if (character.MatchFilter(
                                filter: CharacterFilter.Hero,
                                matchingPolicy: MatchingPolicy.Any)&&
                            !character.LifeComponent.IsDead() &&
                            character.IsTargetable())
                        {
                            return true;
                        }
                    }
                }
            }
        
            return false;
        }
        
        // Generate a plan for all monsters
        // Example for 3 monsters with 3 action
        // Monster1_Action1 Monster2_Action1 Monster3_Action1
        // Monster1_Action2 Monster2_Action1 Monster3_Action1
        // Monster1_Action3 Monster2_Action1 Monster3_Action1
        // Monster1_Action1 Monster2_Action2 Monster3_Action1
        // Monster1_Action2 Monster2_Action2 Monster3_Action1
        // Monster1_Action3 Monster2_Action2 Monster3_Action1
        // Monster1_Action1 Monster2_Action3 Monster3_Action1
        // Monster1_Action2 Monster2_Action3 Monster3_Action1
        // Monster1_Action3 Monster2_Action3 Monster3_Action1
        // Monster1_Action1 Monster2_Action1 Monster3_Action2
        // Monster1_Action2 Monster2_Action1 Monster3_Action2
        // Monster1_Action3 Monster2_Action1 Monster3_Action2
        // Monster1_Action1 Monster2_Action2 Monster3_Action2
        // Monster1_Action2 Monster2_Action2 Monster3_Action2
        // Monster1_Action3 Monster2_Action2 Monster3_Action2
        // Monster1_Action1 Monster2_Action3 Monster3_Action2
        // Monster1_Action2 Monster2_Action3 Monster3_Action2
        // Monster1_Action3 Monster2_Action3 Monster3_Action2
        // Monster1_Action1 Monster2_Action1 Monster3_Action3
        // Monster1_Action2 Monster2_Action1 Monster3_Action3
        // Monster1_Action3 Monster2_Action1 Monster3_Action3
        // Monster1_Action1 Monster2_Action2 Monster3_Action3
        // Monster1_Action2 Monster2_Action2 Monster3_Action3
        // Monster1_Action3 Monster2_Action2 Monster3_Action3
        // Monster1_Action1 Monster2_Action3 Monster3_Action3
        // Monster1_Action2 Monster2_Action3 Monster3_Action3
        // Monster1_Action3 Monster2_Action3 Monster3_Action3
        private void GenerateAllPlans()
        {
            // Rebuilds nothing while plansList is set; dumbMonsters, permutationsTable and
            // planIterationCost then keep their values from the last rebuild.
            using (markerGenerateAllPlans.Auto())
            {
                if (plansList == null)
                {
                    List<(PreviewCharacter, float)> monstersWithDistances = new List<(PreviewCharacter, float)>();
                dumbMonsters.Clear();
                    // Only living monsters are ranked; their distance is the node count of a path
                    // to a cell next to a hero.
                    foreach (PreviewCharacter monster in allCharacters)
                {
                        if (monster.MatchFilter(CharacterFilter.Monster, MatchingPolicy.Any) &&
                            !monster.LifeComponent.IsDead())
                    {
                            // Searched on the live grid with no distance limit and with blocking
                            // anchors respected.
                            List<NavigationNode> path = originalNavigationGridComponent.FindPathWithPredicate(
                            startCell: monster.NavigationAnchor.CurrentCell,
                                destinationReachPredicate: IsNextToAnyHero,
                                allowedCellFlags: monster.NavigationContext.WalkableFlags, 
                                heuristicDestination:null,
                                maxDist: -1,
                                anchorsToIgnore: null,
                                searchSpace: null,
                                ignoreBlockingAnchors: false);

                            // Without a path the distance is float.MaxValue, so unreachable
                            // monsters sort last and are the first to become dumb monsters.
                            float distance = path != null ? path.Count : float.MaxValue;
                            monstersWithDistances.Add((monster, distance));
                    }
                    }

                    // Sort monsters by distance
                    monstersWithDistances.Sort((a, b) => a.Item2.CompareTo(b.Item2));

                    // Take closest six monsters
                    // Create a list of "undemanding" monsters
                    if (monstersWithDistances.Count > maxActiveMonsters)
                    {
                        // With 8 monsters and a limit of 6, the two farthest, at indices 6 and 7,
                        // become dumb monsters and are cut from the active list.
                        for (int i = maxActiveMonsters; i < monstersWithDistances.Count; i++)
                        {
                            dumbMonsters.Add(monstersWithDistances[i]);
                        }

                        monstersWithDistances.RemoveRange(maxActiveMonsters, monstersWithDistances.Count - maxActiveMonsters);
                    }
                    
                // The list starts with one empty plan sized for the active monsters; the recursion
                // extends it and branches copies off it.
                plansList = new List<Plan> { new Plan(monstersWithDistances.Count) };
                    GenerateAllPlans(monstersWithDistances, plansList, 0, 0);
                planIterationCost = ComputePlansIterationCost(plansList);
                // The permutation cap uses the final plan cost, so more plans leave room for fewer
                // play orders.
                permutationsTable = GeneratePermutationsTable(monstersWithDistances.Count, planIterationCost);

                    // Generate a plan list for "undemanding" monsters
                    if (dumbMonsters.Count > 0)
                    {
                        // Dumb monsters get their own combination list, built by the same
                        // recursion.
                        dumbMonstersPlansList = new List<Plan> { new Plan(dumbMonsters.Count) };
                        GenerateAllPlans(dumbMonsters, dumbMonstersPlansList, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Counts, over every plan, one per step whose action is not null, except TargetSelection
        /// steps count their number of targets. Two plans each holding a TargetSelection step over
        /// 3 heroes and one other step cost (3 + 1) * 2 = 8.
        /// </summary>
        private int ComputePlansIterationCost(List<Plan> plans)
        {
            int cost = 0;
            foreach (Plan plan in plans)
            {
                foreach (PlanStep step in plan.Steps)
                {
                    if (step.action != null)
                    {
                        cost += step.action.GetTargetType() == CardEngine.CardTarget.TargetType.TargetSelection
                            ? step.targets.Count
                            : 1;
                    }
                }
            }

            return cost;
        }

        // Recursive function that generate a plan for each possible action combination
        // monsters = List of all monster not including heroes
        // actionsList = ref the list of all generated plans for all monsters (this function is called recursively)
        private void GenerateAllPlans(
            List<(PreviewCharacter, float)> monsters,
            List<Plan> actionsList,
            int index,
            int currentPermutation)
        {
            // Base case: no monster left at this index.
            if (monsters.Count <= index)
            {
                return;
            }

            PreviewCharacter monster = monsters[index].Item1;
            var monsterCards = monster.GetActionList();

            // This parameter is a running product of action counts, not the field of the same
            // name: with 3 then 2 actions it holds 3, then 6. Once it passes maxIterationStep this
            // monster and every later one get no steps on this branch.
            if (currentPermutation == 0)
            {
                currentPermutation = monsterCards.Count();
            }
            else
            {
                currentPermutation *= monsterCards.Count();
            }

            if (currentPermutation > GlobalSettings.GameplaySettings.maxIterationStep)
            {
                return;
            }

            // The first action extends the current last plan; each further action starts a new
            // plan by copying the last one with this monster's index.
            bool firstAction = true;
            foreach (MonsterCardDescriptor action in monsterCards)
            {
                if (firstAction)
                {
                    firstAction = false;
                }
                else
                {
                    Plan newPlan = new Plan(actionsList.Last(), index);// Copy everything and the monster index
                    actionsList.Add(newPlan);
                }

                List<PreviewCharacter> heroesTargettable = new List<PreviewCharacter>();
                List<PreviewCharacter> monstersTargettable = new List<PreviewCharacter>();

                // Finding target for each monster
                var targetContext = CardEngine.CardTarget.CardTargetContext.CreateMonsterContext(monster, action.CardUser, battleManager.PreviewBattleManager);

                // Candidates never valid for the action are skipped; the rest are split into
                // heroes and all other characters.
                foreach (PreviewCharacter hero in allCharacters)
                {
                    if (!action.IsCandidateNeverValidTarget(targetContext, hero))
                    {
                        if (hero.MatchFilter(CharacterFilter.Hero, MatchingPolicy.Any))
                        {
                            // Add Hero to the target list
                            heroesTargettable.Add(hero);
                        }
                        else
                        {
                            monstersTargettable.Add(hero);
                        }
                    }
                }

                CardEngine.CardTarget.CardTargetContext.ReleaseContext(targetContext);
                // True while the last plan has no step for this action yet. If the hero or
                // all-targets branch already added one, every single non-hero target starts a new
                // copied plan; otherwise the first target reuses the last plan.
                bool skipFirstTarget = true;
                if (heroesTargettable.Count > 0)
                {
                    skipFirstTarget = false;
                    // All targetable heroes go into one step, ordered nearest first by Manhattan
                    // distance to the monster.
                    heroesTargettable.Sort((char1,
                        char2) => char1.NavigationAnchor
                        .CurrentCell
                        .ComputeManhatanDistanceFromOtherCell(monster.NavigationAnchor.CurrentCell)
                        .CompareTo(char2.NavigationAnchor.CurrentCell
                            .ComputeManhatanDistanceFromOtherCell(monster.NavigationAnchor.CurrentCell)));
                    actionsList.Last().AddStep(new PlanStep
                    {
                        monster = monster,
                        action = action,
                        targets = heroesTargettable
                    });

                    // Recursive call to handle next monster
                    if (monsters.Count > index + 1)
                    {
                        // Later monsters are appended to whatever plan is last, and each of their
                        // branches adds further plans after it.
                        GenerateAllPlans(monsters, actionsList, index + 1, currentPermutation);
                    }
                }

                if (monstersTargettable.Count > 0)
                {
                    // An all-targets action gets one step holding every non-hero candidate.
                    if (action.GetTargetType() == CardEngine.CardTarget.TargetType.AllTargets)
                    {
                        skipFirstTarget = false;
                        
                        actionsList.Last().AddStep(new PlanStep
                        {
                            monster = monster,
                            action = action,
                            targets = monstersTargettable
                        });

                        // Recursive call
                        if (monsters.Count > index + 1)
                        {
                            GenerateAllPlans(monsters, actionsList, index + 1, currentPermutation);
                        }
                    }
                    else
                    {
                        // Any other action gets one plan per single non-hero target. A monster
                        // whose first action hits 2 heroes and whose second hits monsters m1 or m2
                        // yields three plans: heroes, m1, m2. An action with no candidate at all
                        // adds no step and no recursion.
                        for (int j = 0; j < monstersTargettable.Count; j++)
                        {
                            if (skipFirstTarget)
                            {
                                skipFirstTarget = false;
                            }
                            else
                            {
                                Plan newPlan = new Plan(actionsList.Last(), index);// Copy everything and the monster index
                                actionsList.Add(newPlan);
                            }

                            actionsList.Last().AddStep(new PlanStep
                            {
                                monster = monster,
                                action = action,
                                targets = new List<PreviewCharacter>(new[] { monstersTargettable[j] })
                            });

                            // Recursive call
                            if (monsters.Count > index + 1)
                            {
                                GenerateAllPlans(monsters, actionsList, index + 1, currentPermutation);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Debug Draw

        /// <summary>
        /// Marks each dumb monster with a blue circle at its feet, only when the toggle is on and a
        /// best plan exists.
        /// </summary>
        private void DrawDebug()
        {
            if (displayDumbMonsters)
            {
                if (bestPlan != null)
                {
                    foreach ((PreviewCharacter, float) character in dumbMonsters)
                    {
                        using (Draw.ingame.WithLineWidth(3))
                        {
                            using (Draw.ingame.InLocalSpace(character.Item1.OriginalCharacter.transform))
                            {
                                Draw.ingame.xz.Circle(Vector3.up * 0.1f, 1, Color.blue);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Debug GUI

        private bool displayDumbMonsters = false;

        /// <summary>
        /// Immediate-mode GUI, drawn each time it is called; the toggles and the monster limit
        /// write straight into the fields above.
        /// </summary>
        public void DrawDebugGUI()
        {
            displayDumbMonsters = GUILayout.Toggle(displayDumbMonsters, "Display dumb monsters");
            useQuickDistancePruning = GUILayout.Toggle(useQuickDistancePruning, "Use Quick Distance Pruning");
            maxActiveMonsters = EVROLIN.DebugGUI.Helpers.IntField("Max Active Monsters", maxActiveMonsters);

            if (battleManager.IsInOnGoingBattle())
            {
                // Clearing the plan list is offered only while no computation is running.
                if (!IsComputing())
                {
                    if (GUILayout.Button("Clear Plan List"))
                    {
                        RequestBattlePlanUpdate(true);
                    }
                }

                if (GUILayout.Button("Update Battle plan"))
                {
                    RequestBattlePlanUpdate();
                }
            }

            if (IsComputing() ||
                 lastPlanResult != null)
            {
                GUILayout.Label(IsComputing() ? "<b>Computing...</b>" : "<b>Stats</b>");
                EVROLIN.DebugGUI.Helpers.BeginIndent(18);
                if (IsComputing() && plansList != null)
                {
                    // Progress counts evaluations done in ComputeBattlePlan: with 10 plans,
                    // permutation 2 and plan 4 show 24 out of permutations times 10.
                    EVROLIN.DebugGUI.Helpers.LabelField("Progress", $"{currentPermutation * plansList.Count + currentPlanIndex}/{permutationsTable.Count * plansList.Count}");
                    EVROLIN.DebugGUI.Helpers.LabelField("Current Permutation", $"{currentPermutation}/{permutationsTable.Count}");
                    EVROLIN.DebugGUI.Helpers.LabelField("Current Plan", $"{currentPlanIndex}/{plansList.Count}");
                }
                EVROLIN.DebugGUI.Helpers.LabelField("Max Iteration Step",GlobalSettings.GameplaySettings.maxIterationStep);
                EVROLIN.DebugGUI.Helpers.LabelField("Plan List Count", plansList?.Count);
                EVROLIN.DebugGUI.Helpers.LabelField("Plan Iteration Cost", planIterationCost);
                EVROLIN.DebugGUI.Helpers.LabelField("Permutation Count", permutationsTable?.Count);
                EVROLIN.DebugGUI.Helpers.LabelField("Dumb Monsters Plan List Count", dumbMonstersPlansList?.Count);
                EVROLIN.DebugGUI.Helpers.LabelField("Frame Count", computeFrameCount);
                EVROLIN.DebugGUI.Helpers.LabelField("Duration", GetDuration());
                EVROLIN.DebugGUI.Helpers.LabelField("Memory Consumed", EVROLIN.DebugGUI.Helpers.ConvertMemoryUsedToString(memoryConsumed));

                EVROLIN.DebugGUI.Helpers.EndIndent();
            }

            if (lastPlanResult != null)
            {
                GUILayout.Label(lastPlanResult);
                if (bestPlan != null)
                {
                    foreach (EvaluatedStep step in bestPlan)
                    {
                        int moveCount = step.pathToTarget != null ? step.pathToTarget.Count - 1 : 0;

                        if (step.Monster == null)
                        {
                            EVROLIN.DebugGUI.Helpers.BulletPoint("Step with a null monster");
                            continue;
                        }

                        if (step.Action != null)
                        {
                            EVROLIN.DebugGUI.Helpers.BulletPoint($"{step.Monster.name} - {step.Action.name} - {step.targets?.ContentToString<PreviewCharacter>(true)} with a move of {moveCount} cells");
                        }
                        else
                        {
                            EVROLIN.DebugGUI.Helpers.BulletPoint($"{step.Monster.name} will move of {moveCount} cells");
                        }
                    }
                }
            }

            // Shows elapsed time while computing, otherwise the duration of the last finished
            // computation.
            string GetDuration()
            {
                if (IsComputing())
                    return $"{(float)(Time.realtimeSinceStartupAsDouble - computeStartTime):0.0}s";
                return $"{lastComputeDuration:0.0}s";
            }
        }

        #endregion

        #region GlobalSettings

        /// <summary>
        /// One shared object for every caller and instance, updated in place rather than replaced.
        /// </summary>
        private static PreviewConfig previewConfig;

        /// <summary>
        /// Recomputes the phases to simulate only when the current phase differs from the cached
        /// one. They run from the current phase up to the monsters' turn; when the current phase is
        /// the monsters' turn the list is null.
        /// </summary>
        public static PreviewConfig GetPreviewConfig(BattleManager battleManager)
        {
            if (previewConfig == null)
                previewConfig = new PreviewConfig();

            TurnPhase currentTurnPhase = battleManager.CurrentTurnPhase;
            if (previewConfig.simulationPhase != currentTurnPhase)
            {
                previewConfig.simulationPhase = currentTurnPhase;
                const TurnPhase final = TurnPhase.MonstersTurn;
                if (final != currentTurnPhase)
                {
                    previewConfig.battlePhasesToSimulate =
                        battleManager.GetBattlePhasesBetween(currentTurnPhase, final);
                }
                else
                {
                    previewConfig.battlePhasesToSimulate = null;
                }
            }

            return previewConfig;
        }

        #endregion
        #region BattlePlanComputation

        /// <summary>
        /// Moves only forward from Requested to Finalizing and back to Idle; any new request jumps
        /// back to Requested from any state.
        /// </summary>
        enum BattlePlanComputationState
        {
            Idle,
            /// <summary>
            /// Set by every request; left for Preparing by Update once no card is being played and
            /// the phase is not the monsters' turn.
            /// </summary>
            Requested,
            Preparing,
            Computing,
            /// <summary>
            /// Entered only when GenerateAllPlans found more monsters than maxActiveMonsters.
            /// </summary>
            ComputingDumbMonstersPlan,
            Finalizing,
        }

        BattlePlanComputationState _computationState = BattlePlanComputationState.Idle;
        /// <summary>
        /// Null until the first finalize; after that it holds the last summary shown by
        /// DrawDebugGUI.
        /// </summary>
        string lastPlanResult;

        #endregion
    }
}
