/*
 * Runs one battle at a time on the world map, from encounter creation through hero deployment and
 * the repeating turn loop to victory or defeat. StartBattle builds the encounter, battle UI and
 * cards manager and sets the status to Starting. Update then drives a state machine: it waits for
 * world streaming, lets the player place heroes inside a flood-filled deploy area, waits for
 * monsters to finish spawning, and cycles through nine BattleTask phases. CheckBattleEnd, called
 * from Update, writes results into progression save data and fires the win or loss events, while
 * StopBattle tears everything down and returns to NotStarted. While a battle is active the same
 * object is registered with the world map as a locus, and it lets other code listen for the start
 * and end of each phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using EVROLIN;
using UnityEngine;
using EVROLIN.Navigation;
using UnityEngine.Events;
using EVROLIN.WorldMap;
using CardEngine;
using EVROLIN.DebugGUI;
using EVROLIN.GameUI;
using EVROLIN.Progression;
using UnityEngine.Assertions;
using GameplayAttributes;

namespace Battle
{
    public class BattleManager : BattleManagerBase, IDrawDebugGUI, IAttributesProvider, ILocus
    {
        /// <summary>
        /// Statuses move from NotStarted to Starting, Deploy, WaitingForMonsterDeploiement and
        /// OnGoing, then to Won or Lost, and go back to NotStarted only through StopBattle.
        /// </summary>
        public enum BattleStatus
        {
            NotStarted = 0,
            Starting = 1,
            Deploy = 2,
            WaitingForMonsterDeploiement = 3,
            OnGoing = 4,
            Won = 5,
            Lost = 6,
        }

        /// <summary>
        /// Excluded from serialization, so every loaded instance begins as NotStarted.
        /// </summary>
        [NonSerialized] public BattleStatus battleStatus = BattleStatus.NotStarted;
        public UnityEvent onBattleStart = new UnityEvent();
        public UnityEvent onBattleWin = new UnityEvent();
        public UnityEvent onBattleLost = new UnityEvent();
        public UnityEvent onBattleEnd = new UnityEvent();
        public UnityEvent onBattleStop = new UnityEvent();
        public UnityEvent onStartDeploy = new UnityEvent();
        public UnityEvent onDeployementValid = new UnityEvent();
        public UnityEvent onDeployementInvalid = new UnityEvent();
        public UnityEvent<TurnPhase, TurnPhase> onChangeBattlePhase = new UnityEvent<TurnPhase, TurnPhase>();
        public Monster forceMonsterForDebug = null;
        [SerializeField] private CardsManager cardsManagerPrefab;
        [SerializeField] private BattleUI battleUIPrefab;
        [SerializeField] private MonstersCollection monstersCollection = null;

        /// <summary>
        /// One slot per TurnPhase, indexed by the phase's numeric value rather than by registration
        /// order; Update walks slots 0 to 8 and wraps, so the enum values define the phase order.
        /// </summary>
        BattleTask[] battleTasks = new BattleTask[9];
        /// <summary>
        /// Index into battleTasks of the running phase; -1 means the turn loop has not started,
        /// which makes CurrentBattleTask null and CurrentTurnPhase Invalid.
        /// </summary>
        int currentPhase = -1;
        NavigationGridComponentBase navigationGridComponent;
        WorldMapComponent worldMapComponent;
        BattlePreview mentalImage;
        CharactersManager charactersManager;
        AttributesComponent battleAttributes;
        /// <summary>
        /// Counts completed laps of the phase loop, so it reads 0 during the first turn.
        /// </summary>
        int currentTurn = 0;
        AreaFeedback areaFeedback;
        Sector battleSector;
        BattleUI battleUI;
        BattleBrain battleBrain;
        CardsManager cardsManager;
        ProgressionManager progressionManager;
        MonstersEncounter currentEncounter;
        EVROLIN.Analytics.AnalyticsManager analyticsManager;
        /// <summary>
        /// Makes PrepareDeploy run only on the first Deploy frame of each battle; StartBattle
        /// resets it.
        /// </summary>
        bool deployPrepared = false;
        /// <summary>
        /// Last validity result, kept so that onDeployementValid and onDeployementInvalid fire only
        /// when the result changes.
        /// </summary>
        bool deployementValid = false;
        /// <summary>
        /// Opening card draw started when the battle leaves Starting; deployment counts as invalid
        /// while it is still pending.
        /// </summary>
        UniTask initialDrawTask;
        /// <summary>
        /// Cells reachable from the first deployed hero, computed by PrepareDeploy; while it is
        /// null, deployment is invalid.
        /// </summary>
        List<NavigationNode> deployArea = null;
        bool debugDrawEncounter = false;
        int toolbarSelection = 0;
        static string[] toolbarStrings = { "Encounter", "BattleBrain" };

        /// <summary>
        /// Target cell per group hero: its current cell when deployment is already valid, otherwise
        /// the last node of the path found by DispatchCharacterInArea.
        /// </summary>
        Dictionary<Hero, NavigationNode> deploiementSlot = new Dictionary<Hero, NavigationNode>();
        // ------- OVERRIDE IBattleManager
        public override NavigationGridComponentBase NavigationGridComponent => navigationGridComponent;

        public BattlePreview BattlePreview => mentalImage;
        public override IAttributesComponent AttributesComponent => battleAttributes;
        /// <summary>
        /// If valid, returns the currently updatable battle task
        /// </summary>
        public BattleTask CurrentBattleTask => currentPhase >= 0 ? battleTasks[currentPhase] : null;

        /// <summary>
        /// If valid, returns the turn phase of the currently updatable battle task
        /// </summary>
        public TurnPhase CurrentTurnPhase => CurrentBattleTask != null ? CurrentBattleTask.TurnPhase : TurnPhase.Invalid;
        public AreaFeedback AreaFeedback => areaFeedback;

        public override Sector BattleSector => battleSector;
        public override IEnumerable<ICharacter> BattleHeroes => charactersManager.Heroes;

        public override IEnumerable<ICharacter> BattleMonsters => charactersManager.Monsters;
        /// <summary>
        /// Counts every hero in CharactersManager, whether or not it is part of the group.
        /// </summary>
        public override int BattleHeroesCount => charactersManager.Heroes.Count;
        /// <summary>
        /// Null until the first valid deployment frame creates the preview, and again after
        /// StopBattle.
        /// </summary>
        public PreviewBattleManager PreviewBattleManager => mentalImage ? mentalImage.GetComponent<PreviewBattleManager>() : null;

        /// <summary>
        /// Yields every hero known to CharactersManager, without filtering by group membership,
        /// then the current encounter's spawned monsters; the monsters are omitted when there is no
        /// encounter.
        /// </summary>
        public override IEnumerable<ICharacter> BattleCharacters
        {
            get
            {
                foreach (var character in charactersManager.Heroes)
                {
                    yield return character;
                }

                if (currentEncounter != null)
                {
                    foreach (var character in currentEncounter.SpawnedMonsters)
                    {
                        yield return character;
                    }
                }
            }
        }

        public bool IsInBattle() { return battleStatus != BattleStatus.NotStarted; }
        public bool IsBattleEnded() { return battleStatus == BattleStatus.Won || battleStatus == BattleStatus.Lost; }
        public bool IsInOnGoingBattle() { return battleStatus == BattleStatus.OnGoing; }
        public bool IsDeploying() { return battleStatus == BattleStatus.Deploy; }
        public bool Victory => battleStatus == BattleStatus.Won;
        public bool DeployementValid => deployementValid;
        public List<NavigationNode> DeployArea => deployArea;
        public Dictionary<Hero, NavigationNode> DeploiementSlot => deploiementSlot;

        /// <summary>
        /// True from the first OnGoing frame and still true after Won or Lost, but false during
        /// Starting, Deploy and the monster-spawn wait.
        /// </summary>
        public bool BattleStarted => IsInOnGoingBattle() || IsBattleEnded();

        public BattleUI BattleUI => battleUI;
        public int MovementPoints => battleAttributes.GetCurrentValue(GlobalSettings.GameplayAttributes.movementPoints);
        public int MovementPointsPotentiallyUsed => battleAttributes.GetCurrentValue(GlobalSettings.GameplayAttributes.movementPointsPotentiallyUsed);
        public CharactersManager CharactersManager => charactersManager;
        public override CardsManagerBase CardsManagerBase => cardsManager;
        public CardsManager CardsManager => cardsManager;
        public override bool IsInPhase(TurnPhase turnPhase) => CurrentTurnPhase == turnPhase;
        /// <summary>
        /// Get the battle phase in which an opponent check shall occur
        /// </summary>
        /// <param name="gameObject"></param>
        /// <returns></returns>
        public TurnPhase GetOwnerBattlePhase(GameObject gameObject)
        {
            // Monsters map to MonstersTurn and any other Character to HeroesTurn; an object
            // without a Character component gets Invalid.
            if (gameObject.TryGetComponent(out Character character))
            {
                if (character is Monster)
                {
                    return TurnPhase.MonstersTurn;
                }
                return TurnPhase.HeroesTurn;
            }

            return TurnPhase.Invalid;
        }

        /// <summary>
        /// A monster belongs to the battle only if the current encounter spawned it, and a hero
        /// only if it is part of the group, wherever it stands; any other character is excluded.
        /// </summary>
        public bool IsPartOfBattle(Character character)
        {
            if (character is Monster monster)
            {
                return currentEncounter != null && currentEncounter.SpawnedMonsters.Contains(monster);
            }

            if (character is Hero hero)
            {
                return hero.IsPartOfTheGroup();
            }

            return false;
        }

        public void AddToBattleForDebug(Monster monsterPrefab)
        {
            currentEncounter?.AddToEncounterForDebug(monsterPrefab);
        }

        /// <summary>
        /// Precondition: no encounter, status NotStarted and the sector not cleared. Otherwise it
        /// logs an error, changes nothing and returns null.
        /// </summary>
        public MonstersEncounter StartBattle(System.Random randomGenerator, Sector battleSector, ChallengeRange requestedChallengeRange)
        {
            if (currentEncounter == null && !IsInBattle() && !battleSector.IsCleared())
            {
                // The save is taken before any battle state is created.
                EVROLIN.Save.SaveDataSingleton<EVROLIN.Save.RunSaveData>.AutoSave();
                // The generator is drawn twice, first for the encounter seed and later for the
                // card seed, so the same generator state gives the same encounter and the same
                // cards.
                currentEncounter = new MonstersEncounter(randomGenerator.Next(), monstersCollection, worldMapComponent, battleSector, requestedChallengeRange);
                if (forceMonsterForDebug)
                {
                    Debug.LogWarning("Forcing spawn of monster " + forceMonsterForDebug.name + " in the encounter");
                    currentEncounter.ForceMonsterForDebug(forceMonsterForDebug);
                }
                this.battleSector = battleSector;
                // Resets the turn loop so that the previous battle's phase index and turn count
                // don't carry over.
                currentPhase = -1;
                currentTurn = 0;
                areaFeedback = new AreaFeedback();
                ProgressionManager progressionManager = GameManagers.GetManager<ProgressionManager>();
                DecksManager decksManager = GameManagers.GetManager<DecksManager>();

                battleUI = Instantiate(battleUIPrefab, GameManagers.SceneCanvas.transform);
                battleUI.Setup(this, progressionManager);
                var camera = Camera.main;
                if (camera != null)
                {
                    cardsManager = Instantiate(cardsManagerPrefab, camera.transform);

                    // The card pool is the permanent cards collected for a default-constructed
                    // DeckID, plus signature cards generated for each Wandering hero; other hero
                    // types add none.
                    List<CardInstance> cardPool = decksManager.CollectCardInstance(new DeckID(), CardInstanceType.PermanentCard);

                    foreach (Hero hero in charactersManager.Heroes)
                    {
                        if (hero.GetHeroType() == Hero.HeroType.Wandering)
                        {
                            foreach (CardEngine.CardInstance cardInstance in hero.GenerateSignatureCards())
                            {
                                cardPool.Add(cardInstance);
                            }
                        }
                    }
                    // The current value of the active discard attribute selects the discard
                    // descriptor; OnActiveDiscardChange repeats this lookup when the value changes
                    // later.
                    ActiveDiscardDescriptor currentAttributeDescriptor = GlobalSettings.CardEngine.GetActiveDiscardDescriptor(battleAttributes.GetCurrentValue(GlobalSettings.CardEngine.activeDiscardAttribute));
                    cardsManager.Setup(new System.Random(
                                                randomGenerator.Next()), cardPool,
                            charactersManager, this,
                            currentAttributeDescriptor,
                            battleUI.deckPosition,
                            battleUI.discardPosition,
                            battleUI.newCardsPosition);
                }
                else
                {
                    // Without a main camera the battle still moves on to Starting, with
                    // cardsManager left null.
                    Debug.LogError("Can't find camera. CardsManager won't be spawned");
                }

                deployPrepared = false;
                // Registration as a locus comes with the Starting status; Update leaves Starting
                // only once the world map reports no active locus preloader and no streaming.
                worldMapComponent.RegisterLocus(this);
                battleStatus = BattleStatus.Starting;
            }
            else
            {
                Debug.LogError("Can't start a battle an this sector");
                return null;
            }

            return currentEncounter;
        }

        /// <summary>
        /// Reverses StartBattle. It reads currentEncounter and battleUI without null checks, so
        /// both must be set as StartBattle leaves them. It removes the monster death listeners
        /// first, then destroys the UI, cards, area feedback, brain and preview, unregisters the
        /// locus, and fires onBattleStop last, after the status is already NotStarted.
        /// </summary>
        public void StopBattle()
        {
            foreach (Monster monster in currentEncounter.SpawnedMonsters)
            {
                if (monster.TryGetComponent(out LifeComponent life))
                {
                    life.onDie.RemoveListener(OnMonsterDie);
                }
            }
            currentEncounter = null;
            Destroy(battleUI.gameObject);
            battleUI = null;
            if (cardsManager != null)
            {
                Destroy(cardsManager.gameObject);
            }
            battleStatus = BattleStatus.NotStarted;
            areaFeedback?.OnDestroy();
            areaFeedback = null;
            battleBrain?.OnDestroy();
            battleBrain = null;
            cardsManager = null;
            if (mentalImage != null)
            {
                mentalImage.ClearCharacterMentalRepresentation();
                Destroy(mentalImage.gameObject);
                mentalImage = null;
            }

            worldMapComponent.UnRegisterLocus(this);
            onBattleStop.Invoke();
        }
        /// <summary>
        /// Looks up the shared managers and builds the phase table here, so battleTasks is filled
        /// before callers register phase listeners from Start or later.
        /// </summary>
        private void Awake()
        {
            navigationGridComponent = GameManagers.WorldMap.GetComponent<NavigationGridComponentBase>();
            worldMapComponent = GameManagers.WorldMap.GetComponent<WorldMapComponent>();
            charactersManager = GameManagers.GetManager<CharactersManager>();
            progressionManager = GameManagers.TryGetManager<ProgressionManager>();
            analyticsManager = GameManagers.TryGetManager<EVROLIN.Analytics.AnalyticsManager>();
            battleAttributes = GetComponent<AttributesComponent>();
            CreateBattlePhase();
        }

        /// <summary>
        /// These subscriptions last for the object's lifetime, not for a single battle.
        /// </summary>
        private void Start()
        {
            battleAttributes.AddCurrentValueChangedListener(GlobalSettings.CardEngine.activeDiscardAttribute, OnActiveDiscardChange);
            charactersManager.onCharacterSelected.AddListener(OnCharacterSelected);
        }

        /// <summary>
        /// Pushes the new descriptor only while a cards manager exists; between battles the change
        /// is logged and otherwise ignored, and the next StartBattle reads the attribute again.
        /// </summary>
        void OnActiveDiscardChange(AttributeDescriptor attributeDescriptor)
        {
            Debug.Log("OnActiveDiscardChange("+attributeDescriptor.name+")");
            if (cardsManager != null)
            {
                ActiveDiscardDescriptor currentAttributeDescriptor = GlobalSettings.CardEngine.GetActiveDiscardDescriptor(battleAttributes.GetCurrentValue(GlobalSettings.CardEngine.activeDiscardAttribute));
                cardsManager.ChangeActiveDiscardDescriptor(currentAttributeDescriptor);
            }
        }

        /// <summary>
        /// Releases the area feedback if the object is destroyed mid-battle; the other battle
        /// objects are released only by StopBattle.
        /// </summary>
        void OnDestroy()
        {
            areaFeedback?.OnDestroy();
            areaFeedback = null;
        }

        /// <summary>
        /// Adds amount to the current movement points for one turn. Only a strictly positive amount
        /// counts as a Buff: 3 gives a Buff, while -2 or 0 give a Debuff.
        /// </summary>
        public override void AddMovementPoints(int amount)
        {
            GameplayAttributes.Modifier.Category category = amount > 0 ? GameplayAttributes.Modifier.Category.Buff : GameplayAttributes.Modifier.Category.Debuff;
            GameplayAttributes.IntModifier itemModifier = new GameplayAttributes.IntModifier(GlobalSettings.GameplayAttributes.movementPoints,
                                        amount, GameplayAttributes.ValueOperation.Add, GameplayAttributes.Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 1, category);
            battleAttributes.AddModifier(itemModifier);
        }

        /// <summary>
        /// Places the task in the slot numbered by its TurnPhase; a second task for the same phase
        /// is logged and dropped, and the first one is kept.
        /// </summary>
        void RegisterTurnPhase(BattleTask battleTask)
        {
            TurnPhase turnPhase = battleTask.TurnPhase;
            if (battleTasks[(int)turnPhase] != null)
            {
                Debug.LogError($"TurnPhase {turnPhase} is already registered");
                return;
            }

            battleTasks[(int)turnPhase] = battleTask;
        }

        /// <summary>
        /// Nine tasks fill the nine slots; the order of registration here does not affect execution
        /// order, which follows slot index.
        /// </summary>
        void CreateBattlePhase()
        {
            RegisterTurnPhase(new BattleTaskWaitWhile(TurnPhase.BeginTurn, this, BattleTaskWaitWhile.WaitWhile.All));

            RegisterTurnPhase(new BattleTaskDraw(TurnPhase.DrawHand, this));
            RegisterTurnPhase(new BattleTaskHeroesTurn(TurnPhase.HeroesTurn, this));
            RegisterTurnPhase(new BattleTaskApplyBleeding(TurnPhase.ApplyHeroBleeding, this, CharacterFilter.Hero));
            RegisterTurnPhase(new BattleTaskWaitWhile(TurnPhase.FinalizeHeroesTurn, this, BattleTaskWaitWhile.WaitWhile.All));

            RegisterTurnPhase(new BattleTaskMonsterTurn(TurnPhase.MonstersTurn, this));
            RegisterTurnPhase(new BattleTaskApplyBleeding(TurnPhase.ApplyMonsterBleeding, this, CharacterFilter.Monster));
            RegisterTurnPhase(new BattleTaskWaitWhile(TurnPhase.FinalizeMonsterTurn, this, BattleTaskWaitWhile.WaitWhile.All));
            RegisterTurnPhase(new EndTurnPhase(TurnPhase.EndTurn, this));
        }

        /// <summary>
        /// Returns the phases after T up to and including U, walking the slots in order and
        /// wrapping past the last one; T itself is excluded. If the slots follow the registration
        /// order below, HeroesTurn to MonstersTurn yields ApplyHeroBleeding, FinalizeHeroesTurn and
        /// MonstersTurn, and EndTurn to DrawHand wraps to give BeginTurn and DrawHand.
        /// </summary>
        public List<TurnPhase> GetBattlePhasesBetween(TurnPhase T, TurnPhase U)
        {
            List<TurnPhase> retVal = new List<TurnPhase>();
            bool started = false;
            int index = 0;
            while (true)
            {
                BattleTask currentBattleTask = battleTasks[index];
                if (started)
                {
                    retVal.Add(currentBattleTask.TurnPhase);
                    if (currentBattleTask.TurnPhase == U)
                    {
                        return retVal;
                    }
                    // Reaching T again means a full lap without finding U.
                    if (currentBattleTask.TurnPhase == T)
                    {
                        Debug.LogError($"Coudn't find {U} in the battlesPhases");
                        return null;
                    }
                }
                else if (currentBattleTask.TurnPhase == T)
                {
                    started = true;
                }
                else if (index >= battleTasks.Length - 1)
                {
                    // Before T is found the walk does not wrap, so passing the last slot without
                    // matching T ends the search.
                    Debug.LogError($"Coudn't find {T} in the battlesPhases");
                    return null;
                }

                index = (index + 1) % battleTasks.Length;
            }
        }

        public BattleBrain BattleBrain => battleBrain;
        void Update()
        {
            // Toggled from the debug GUI's Encounter tab.
            if (debugDrawEncounter && currentEncounter != null)
            {
                currentEncounter.DebugDraw();
            }
            if (battleStatus == BattleStatus.OnGoing || battleStatus == BattleStatus.Deploy)
            {
                // The battle-end check runs before the status branches below, so a frame that sets
                // Won or Lost skips them. It is held off while the cards manager reports busy and
                // during the monsters' turn.
                if (!cardsManager.IsBusy() && !IsInPhase(TurnPhase.MonstersTurn))
                {
                    CheckBattleEnd();
                }
            }
            if (battleStatus == BattleStatus.Starting)
            {
                // Starting ends here: the long-distance move is cancelled and the opening draw
                // starts in the background, bound to this object's destroy token.
                if (!worldMapComponent.HasActiveLocusPreloader() && !worldMapComponent.IsStreaming)
                {
                    onBattleStart.Invoke();
                    charactersManager.CancelLongDistanceMove(false);
                    battleStatus = BattleStatus.Deploy;
                    initialDrawTask = BattleTaskDraw.DrawTask(this, destroyCancellationToken);
                }
            }
            else if (battleStatus == BattleStatus.Deploy)
            {
                // On the first Deploy frame only, builds the deploy area and records the battle
                // start.
                if (!deployPrepared)
                {
                    PrepareDeploy();
                    analyticsManager?.RecordBattleStart(currentEncounter);
                    deployPrepared = true;
                }

                // Spawning advances on every Deploy frame; its result is ignored here and checked
                // only in WaitingForMonsterDeploiement.
                currentEncounter.DoMonsterSpawn();
                // Recomputed every frame because hero cells and the status of the opening draw can
                // change between frames; events fire only on a change.
                var isDeploymentValid = CheckIfDeployementIsValid();
                if (deployementValid != isDeploymentValid)
                {
                    // Because the two values differ here, flipping the cached flag is the same as
                    // assigning the new result.
                    deployementValid = !deployementValid;
                    if (deployementValid)
                    {
                        onDeployementValid.Invoke();
                    }
                    else
                    {
                        onDeployementInvalid.Invoke();
                    }
                }

                // The preview and brain are created once, on the first valid frame, and are kept
                // even if deployment later turns invalid. ConfirmDeployement needs
                // deployementValid, and any Deploy frame that leaves it true reaches this block,
                // so battleBrain exists before OnGoing calls its Update.
                if (deployementValid && mentalImage == null)
                {
                    mentalImage = Battle.BattlePreview.CreateBattlePreview(navigationGridComponent, battleSector);
                    battleBrain = new BattleBrain(mentalImage, this, navigationGridComponent, charactersManager);
                }
            }
            else if (battleStatus == BattleStatus.WaitingForMonsterDeploiement)
            {
                // Death listeners are attached only once spawning reports completion, and the
                // battle moves to OnGoing at the same time.
                if (currentEncounter.DoMonsterSpawn())
                {
                    foreach (Monster monster in currentEncounter.SpawnedMonsters)
                    {
                        if (monster.TryGetComponent(out LifeComponent life))
                        {
                            life.onDie.AddListener(OnMonsterDie);
                        }
                    }
                    battleStatus = BattleStatus.OnGoing;
                }
            }
            else if (battleStatus == BattleStatus.OnGoing)
            {
                // On the first OnGoing frame this starts slot 0 and reports Invalid as the
                // previous phase; the return skips the brain update and the completion check until
                // the next frame.
                if (currentPhase < 0)
                {
                    currentPhase = 0;
                    CurrentBattleTask.StartPhase();
                    onChangeBattlePhase.Invoke(TurnPhase.Invalid, CurrentBattleTask.TurnPhase);
                    return;
                }
                battleBrain.Update();
                // A phase advances only after its task stops running. EndPhase runs on the old
                // task, then the index moves, then onChangeBattlePhase receives the old and new
                // phases, and finally the new task starts.
                if (!CurrentBattleTask.IsRunning())
                {
                    BattleTask previousBattleTask = CurrentBattleTask;
                    CurrentBattleTask.EndPhase();
                    {

                        // Wraps modulo 9, so moving from slot 8 back to 0 increments currentTurn,
                        // for example from 0 to 1 at the end of the first turn.
                        currentPhase = (currentPhase + 1) % battleTasks.Length;
                        if (currentPhase == 0)
                        {
                            currentTurn++;
                        }
                    }
                    onChangeBattlePhase.Invoke(previousBattleTask.TurnPhase, CurrentBattleTask.TurnPhase);
                    CurrentBattleTask.StartPhase();
                }
            }
        }

        /// <summary>
        /// Moves on only when the last per-frame check found deployment valid; otherwise it logs an
        /// error and the battle stays in Deploy.
        /// </summary>
        public void ConfirmDeployement()
        {
            if (deployementValid)
            {
                areaFeedback.ClearArea();
                battleStatus = BattleStatus.WaitingForMonsterDeploiement;
            }
            else
            {
                Debug.LogError("Invalid deployement");
            }
        }


        /// <summary>
        /// Invalid while the opening draw is pending or when no deploy area exists. Otherwise every
        /// group hero must stand on a cell of the deploy area, and heroes outside the group are
        /// ignored, so with no group heroes the result is true once an area exists.
        /// </summary>
        bool CheckIfDeployementIsValid()
        {
            if (initialDrawTask.Status == UniTaskStatus.Pending)
            {
                return false;
            }

            if (DeployArea != null)
            {
                foreach (Hero hero in CharactersManager.Heroes)
                {
                    if (hero.IsPartOfTheGroup() &&
                        !deployArea.Contains(hero.NavigationAnchor.CurrentCell))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// During Deploy, selecting a group hero shows the deploy area and selecting any other hero
        /// clears it; other characters and other statuses leave the feedback unchanged.
        /// </summary>
        void OnCharacterSelected(Character character)
        {
            if (battleStatus == BattleStatus.Deploy)
            {
                if (character is Hero hero)
                {
                    if (!hero.IsPartOfTheGroup())
                    {
                        areaFeedback.ClearArea();
                    }
                    else
                    {
                        areaFeedback.FeedbackArea(deployArea, deployArea, null, FloodFillTile.TileStyle.Blue, true);
                    }
                }
            }
        }

        /// <summary>
        /// The flood fill starts at the cell of the first group hero standing in the battle sector,
        /// and that hero becomes the selection; if no hero qualifies, the start stays
        /// NavigationNode.invalid.
        /// </summary>
        void PrepareDeploy()
        {
            NavigationNode deployStart = NavigationNode.invalid;
            foreach (Hero hero in CharactersManager.Heroes)
            {
                if (hero.IsPartOfTheGroup() && battleSector.IsInNavigationSector(hero.NavigationAnchor.CurrentCell.GridNodeID))
                {
                    deployStart = hero.NavigationAnchor.CurrentCell;
                    charactersManager.SetCurrentSelection(hero);
                    break;
                }
            }
            // The fill stays inside the battle sector when one is set, and is limited by the main
            // hero's walkable flags and remaining movement range.
            deployArea = navigationGridComponent.FloodFill(
                deployStart,
                cellID =>
                {
                    return battleSector == null || battleSector.IsInNavigationSector(cellID);
                }, charactersManager.GetMainHero().NavigationContext.WalkableFlags, charactersManager.GetMainHero().MovementRangeLeft);
            // Monsters are placed using the same area that the heroes deploy into.
            currentEncounter.ComputeMonsterDeployment(deployArea);
            areaFeedback.FeedbackArea(deployArea, deployArea, null, FloodFillTile.TileStyle.Blue, true);
            deployementValid = CheckIfDeployementIsValid();
            // Slots are rebuilt from scratch each time, because Dictionary.Add throws on a hero
            // that is already present.
            deploiementSlot.Clear();
            // If the heroes already stand in the area, their current cells become the slots;
            // otherwise the group heroes are dispatched into the area. In both cases the validity
            // event fires before onStartDeploy, and if no dispatch is found neither event fires.
            if (deployementValid)
            {
                foreach (Hero hero in charactersManager.Heroes)
                {
                    if (hero.IsPartOfTheGroup())
                    {
                        deploiementSlot.Add(hero, hero.NavigationAnchor.CurrentCell);
                    }
                }
                onDeployementValid.Invoke();
                onStartDeploy.Invoke();
            }
            else
            {
                List<ICharacter> charactersInBattle = new List<ICharacter>();
                foreach (Hero hero in charactersManager.Heroes)
                {
                    if (hero.IsPartOfTheGroup())
                    {
                        charactersInBattle.Add(hero);
                    }
                }

                var characterPath = charactersManager.DispatchCharacterInArea(charactersInBattle, deployArea, charactersManager.GetMainHero().NavigationContext.WalkableFlags);
                if (characterPath != null)
                {
                    foreach (CharactersManager.CharacterWithPath ch in characterPath)
                    {
                        deploiementSlot.Add(ch.character as Hero, ch.path[ch.path.Count - 1]);
                    }
                    onDeployementInvalid.Invoke();
                    onStartDeploy.Invoke();
                }
                else
                {
                    Debug.LogError("Couldn't find deploiement path");
                }
            }
        }

        /// <summary>
        /// Kills every spawned monster that has a LifeComponent, and does nothing when there is no
        /// encounter.
        /// </summary>
        public void KillAllMonsters()
        {
            if (currentEncounter != null)
            {
                foreach (Monster monster in currentEncounter.SpawnedMonsters)
                {
                    if (monster.TryGetComponent(out LifeComponent life))
                    {
                        life.Kill();
                    }
                }
            }
        }


        /// <summary>
        /// Subscribed to each spawned monster's onDie once spawning completes, and removed in
        /// StopBattle; it increments both the run and lifetime defeat counters.
        /// </summary>
        void OnMonsterDie()
        {
            progressionManager.RunSaveData.enemiesDefeatedThisRun++;
            progressionManager.GlobalSaveData.totalEnemiesDefeated++;
        }

        public float ChancesOfUpgradedCards => AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.chancesOfUpgradedCards);

        /// <summary>
        /// Locus values for the world map: the position comes from the battle sector, the radius is
        /// 1, and there is no discovery and no encounter spawning.
        /// </summary>
        public Vector3 Position => battleSector.transform.position;

        public int DiscoveringRadius => 0;

        public bool DiscoverSectors => false;

        public bool SpawnEncounters => false;

        public string Name => name;

        public int Radius => 1;

        /// <summary>
        /// Returns until the encounter has finished spawning. Any battle without a living main hero
        /// in the group ends in defeat, and victory needs the main hero alive and every spawned
        /// monster dead. noHeroAlive can be true only when mainHeroIsDead is also true, because
        /// finding a living main hero clears both.
        /// </summary>
        void CheckBattleEnd()
        {
            if (!currentEncounter.HasFinishedSpawning())
            {
                return;
            }
            bool noHeroAlive = true;
            bool mainHeroIsDead = true;
            bool allMonsterDead = true;
            // check if there is at least one hero alive
            foreach (Hero hero in CharactersManager.Heroes)
            {
                // Heroes outside the group or without a LifeComponent are skipped, so a main hero
                // outside the group counts as dead.
                if (hero.IsPartOfTheGroup() && hero.TryGetComponent(out LifeComponent life))
                {
                    if (hero.GetHeroType() == Hero.HeroType.Main && !life.IsDead())
                    {
                        mainHeroIsDead = false;
                    }
                    if (!life.IsDead())
                    {
                        noHeroAlive = false;
                    }
                }
            }
            // An encounter with no spawned monsters leaves allMonsterDead true.
            foreach (Monster monster in currentEncounter.SpawnedMonsters)
            {
                if (!monster.GetComponent<LifeComponent>().IsDead())
                {
                    allMonsterDead = false;
                    break;
                }
            }

            if (noHeroAlive || allMonsterDead || mainHeroIsDead)
            {
                // Ends the running phase directly; currentPhase is not reset, but Update stops
                // advancing phases once the status is Won or Lost.
                CurrentBattleTask?.EndPhase();
                battleStatus = mainHeroIsDead ? BattleStatus.Lost : BattleStatus.Won;
                if(battleStatus == BattleStatus.Won)
                {
                    progressionManager.RunSaveData.numberOfBattleWon++;
                    progressionManager.RunSaveData.numberOfBattleWonToday++;
                    battleSector.SetCleared(true);
                    onBattleWin.Invoke();
                }
                else
                {
                    // On defeat, the run totals replace the best-run records only when they are
                    // larger.
                    if(progressionManager.RunSaveData.numberOfBattleWon > progressionManager.GlobalSaveData.bestRunInfo.battleWon)
                    {
                        progressionManager.GlobalSaveData.bestRunInfo.battleWon = progressionManager.RunSaveData.numberOfBattleWon;
                    }
                    if(progressionManager.RunSaveData.enemiesDefeatedThisRun > progressionManager.GlobalSaveData.bestRunInfo.enemiesDefeated)
                    {
                        progressionManager.GlobalSaveData.bestRunInfo.enemiesDefeated = progressionManager.RunSaveData.enemiesDefeatedThisRun;

                    }
                    onBattleLost.Invoke();
                }
                onBattleEnd.Invoke();
                analyticsManager?.RecordBattleEnd(battleStatus == BattleStatus.Won, currentEncounter);
                // The cards manager is destroyed last, after the events and analytics, and Update
                // no longer queries it because the status has left OnGoing.
                Destroy(cardsManager.gameObject);
                cardsManager = null;
            }
        }

        /// <summary>
        /// Adds the listener to the task whose TurnPhase matches; RegisterTurnPhase keeps one task
        /// per phase, so at most one task receives it.
        /// </summary>
        public void RegisterOnPhaseStartListener(TurnPhase turnPhase, UnityAction call)
        {
            foreach (var p in battleTasks)
            {
                if (p.TurnPhase == turnPhase)
                {
                    p.onPhaseStartEvent.AddListener(call);
                }
            }
        }

        public void RegisterOnPhaseEndListener(TurnPhase turnPhase, UnityAction call)
        {
            foreach (var p in battleTasks)
            {
                if (p.TurnPhase == turnPhase)
                {
                    p.onPhaseEndEvent.AddListener(call);
                }
            }
        }

        /// <summary>
        /// Mirrors registration and removes the same delegate from the task with the matching
        /// phase.
        /// </summary>
        public void RemoveOnPhaseStartListener(TurnPhase turnPhase, UnityAction call)
        {
            foreach (var p in battleTasks)
            {
                if (p.TurnPhase == turnPhase)
                {
                    p.onPhaseStartEvent.RemoveListener(call);
                }
            }
        }

        public void RemoveOnPhaseEndListener(TurnPhase turnPhase, UnityAction call)
        {
            foreach (var p in battleTasks)
            {
                if (p.TurnPhase == turnPhase)
                {
                    p.onPhaseEndEvent.RemoveListener(call);
                }
            }
        }

        /// <summary>
        /// Forwards the request only while the running task is the heroes' turn; at any other time,
        /// including before the loop starts, the request is ignored.
        /// </summary>
        public override void RequestEndHeroesTurn()
        {
            if (CurrentBattleTask != null)
            {
                if (CurrentBattleTask is BattleTaskHeroesTurn battleTaskHeroesTurn)
                {
                    battleTaskHeroesTurn.RequestEndTurn();
                }
            }
        }

        public string GetDebugGUIName()
        {
            return "BattleManager";
        }

        /// <summary>
        /// Tab 0 shows the encounter details, the turn count and the current phase, and tab 1 shows
        /// the battle brain if one exists; outside a battle only the status is drawn.
        /// </summary>
        public void DrawDebugGUI()
        {
            EVROLIN.DebugGUI.Helpers.LabelField("Battle Status", battleStatus);
            if (IsInBattle())
            {
                toolbarSelection = GUILayout.Toolbar(toolbarSelection, toolbarStrings);
                if (toolbarSelection == 0)
                {
                    if (currentEncounter != null)
                    {
                        GUILayout.Label("Encounter:");
                        EVROLIN.DebugGUI.Helpers.BeginIndent(18f);
                        debugDrawEncounter = GUILayout.Toggle(debugDrawEncounter, "Debug Draw");
                        currentEncounter?.DrawDebugGUI();
                        EVROLIN.DebugGUI.Helpers.EndIndent();
                    }

                    EVROLIN.DebugGUI.Helpers.LabelField("Turn", currentTurn);
                    EVROLIN.DebugGUI.Helpers.LabelField("Current Phase", CurrentBattleTask);
                }
                else if (toolbarSelection == 1)
                {
                    battleBrain?.DrawDebugGUI();
                }
            }
        }

        public Sector GetActualSector()
        {
            return battleSector;
        }

        /// <summary>
        /// Adds only battleSector, which is null before the first battle and still holds the last
        /// battle's sector after StopBattle.
        /// </summary>
        public void GetLocusSectors(HashSet<Sector> sectors)
        {
            sectors.Add(battleSector);
        }
    }
}
