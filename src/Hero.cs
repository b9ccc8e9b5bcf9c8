using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using GameplayAttributes;
using EVROLIN;
using Battle;
using EVROLIN.GameUI;
using EVROLIN.GPE;
using EVROLIN.Inventory;
using EVROLIN.Navigation;
using EVROLIN.Progression;
using EVROLIN.Save;

#if UNITY_EDITOR
using UnityEditor;
using Sirenix.OdinInspector;
#endif

/// <summary>
/// A character is a hero that can be recruited when found/released and placed on the battlefield
/// </summary>
[RequireComponent(typeof(AttributesComponent))]
public class Hero : Character, ISerializationCallbackReceiver
{
    #region Types
    public enum HeroType
    {
        None,
        Main,
        Teammate,
        Wandering,
        CastAway,
        CampingHero,
        DeadHero,
    }

    public enum MovementMode
    {
        None,
        Battle,
    }

    public enum UnequipPolicy {
        DestroyWeapon, // The weapon GameObject is destroyed
        ReturnToInventory, // The weapon GameObject goes back in the inventory
        ThrowError, // It is an error to unequip this item
        KeepAlive, // The weapon stays alive when unequiped
    }

    [Serializable]
    public class SignatureCard {
        public CardEngine.CardDescriptor card;
        public int quantity = 1;
        public bool onlyForMe = true;
    }

    class WeaponHolder {
        #region Fields
        public HeroWeapon weapon;
        public Transform weaponSlot;
        #endregion

        #region Members
        public bool MatchFilter(HeroWeapon.CategoryFlags filter) {
            return weapon != null && weapon.MatchFilter(filter);
        }
        public PrefabId GetWeaponPrefabId() {
            if (weapon != null) {
                if (weapon.TryGetComponent<PrefabIdentifier>(out var id)) {
                    return id.OriginalPrefabGuid;
                } else {
                    Debug.LogError($"{weapon} doesn't have a PrefabIdentifier component");
                }
            }
            return default;
        }



        public List<ModifierReference> appliedCharacterModifiers = new();
        #endregion
    }
    #endregion


    #region Constants

    private const string weaponsTab = "Weapons";
    private const string weaponsHorizontalGroup = "tabgroup/" + weaponsTab + "/HorizontalGroup";

    private const int previewSize = 75;

    #endregion

    #region Fields

    [SerializeField]
    private HeroWeapon.CategoryFlags allowedWeapons;
    [SerializeField]
    private Transform rightWeaponSlot;
    [SerializeField]
    private Transform leftWeaponSlot;
    [SerializeField]
    private CharacterGPEBase recruitHeroInteractionPrefab;
    [SerializeField]
    private CharacterGPEBase inspectBodyInteractionPrefab;
    [SerializeField]
    private GameObject rightWeaponPrefab;
    [SerializeField]
    private GameObject leftWeaponPrefab;
    [SerializeField]
    private List<SignatureCard> signatureCards = new();

    [NonSerialized]
    public UnityEvent onWeaponChanged = new();

    private List<NavigationNode> turnFloodFill;
    private List<NavigationNode> reachableFloodFill;
    private List<NavigationNode> pathFromStartingCell;
    private ModifierReference movementPointPotentiallyUsedModifierID;
    private ModifierReference hasMovedThisTurnModifierID;
    private bool hasMovedThisTurn;
    private CharacterGPEBase currentInteraction;
    private int movementPointsPotentiallyUsed;
    private MovementMode movementMode;
    private HeroType heroType;
    private ProgressionManager progressionManager;
    private InventoryManager inventoryManager;
    private HeroWeapon rightWeaponToEquipAtStart;
    private HeroWeapon leftWeaponToEquipAtStart;
    private bool needRecomputeFloodFills;
    private AttributesComponent battleAttributes;
    private CardEngine.DeckID deckID;
    private NavigationNode originCell = NavigationNode.invalid;
    private bool shouldEquipStartWeapon = true;
    private readonly WeaponHolder leftHandWeapon = new();
    private readonly WeaponHolder rightHandWeapon = new();

    #region Backing Fields

    public Transform RightWeaponSlot => rightWeaponSlot;
    public Transform LeftWeaponSlot => leftWeaponSlot;

    public HeroWeapon.CategoryFlags AllowedWeapons => allowedWeapons;

    public HeroType GetHeroType() => heroType;

    public bool IsPartOfTheGroup()
    {
        return heroType == HeroType.Main || heroType == HeroType.Teammate;
    }

    public bool IsPartOfTheBattleGroup()
    {
        return IsPartOfTheGroup() || heroType == HeroType.Wandering;
    }

    bool RightHandFilter(GameObject gao)
    {
        return gao == null ||
                (gao.TryGetComponent<HeroWeapon>(out var heroWeapon) && heroWeapon.CanEquipToHero(this, HeroWeapon.Hand.Right));
    }

    bool LeftHandFilter(GameObject gao)
    {
        return gao == null ||
                (gao.TryGetComponent<HeroWeapon>(out var heroWeapon) && heroWeapon.CanEquipToHero(this, HeroWeapon.Hand.Left));
    }
    #endregion

    public int ReachableFloodFillRange
    {
        get
        {
            if (IsMobile())
            {
                return MovementRangeLeft;
            }

            int availableMovementPoints = battleManager.MovementPoints - battleManager.MovementPointsPotentiallyUsed + movementPointsPotentiallyUsed;
            if (locomotionComponent.CurrentLocomotionStyle == LocomotionStyle.Teleport && availableMovementPoints >= 1)
            {
                // we have enough point to teleport anywhere on board
                return MovementRangeLeft;
            }
            return Math.Min(MovementRangeLeft, availableMovementPoints);
        }
    }

    public override IWeapon LeftHandWeapon => leftHandWeapon.weapon;
    public override IWeapon RightHandWeapon => rightHandWeapon.weapon;

    #endregion

    #region Members

    public void GenerateDeckID()
    {
        deckID = CardEngine.DeckID.Generate();
    }

    public void InitializeFromSaveData(RunSaveData.HeroData heroData)
    {
        if (!heroData.deckID.IsSet())
        {
            Debug.LogError("DeckID not set");
        }
        deckID = heroData.deckID;
        SetHeroType(heroData.heroType);
        transform.SetPositionAndRotation(heroData.position, Quaternion.identity);

        shouldEquipStartWeapon = false;
        if (heroData.leftHandWeapon != null)
        {
            leftWeaponToEquipAtStart = HeroWeapon.CreateFromSaveData(heroData.leftHandWeapon, transform);
        }

        if (heroData.rightHandWeapon != null)
        {
            rightWeaponToEquipAtStart = HeroWeapon.CreateFromSaveData(heroData.rightHandWeapon, transform);
        }

        if (TryGetComponent<AttributesComponent>(out var att)) {
            att.InitializeFromSaveData(heroData.gameplayAttributes);
        }
    }

    public void WriteToSaveData(RunSaveData.HeroData heroData)
    {
        heroData.position = NavigationAnchor.CurrentCell.GetPosition();
        heroData.heroType = GetHeroType();
        heroData.deckID = deckID;

        if (leftHandWeapon.weapon != null)
        {
            heroData.leftHandWeapon = new HeroWeapon.SaveData();
            leftHandWeapon.weapon.WriteToSaveData(heroData.leftHandWeapon);
        }
        else
        {
            heroData.leftHandWeapon = null;
        }

        if (rightHandWeapon.weapon != null)
        {
            heroData.rightHandWeapon = new HeroWeapon.SaveData();
            rightHandWeapon.weapon.WriteToSaveData(heroData.rightHandWeapon);
        }
        else
        {
            heroData.rightHandWeapon = null;
        }

        attributesComponent.WriteToSaveData(heroData.gameplayAttributes, false);
    }

    public CardEngine.DeckID DeckID
    {
        get
        {
            if (!deckID.IsSet())
            {
                Debug.LogError("DeckID not set");
            }
            return deckID;
        }
    }
    #endregion

    #region Unity Functions

    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
        rightHandWeapon.weaponSlot = rightWeaponSlot;
        leftHandWeapon.weaponSlot = leftWeaponSlot;
    }

    protected override void Awake()
    {
        base.Awake();

        progressionManager = GameManagers.TryGetManager<ProgressionManager>();
        inventoryManager = GameManagers.TryGetManager<InventoryManager>();
        
        if (TryGetComponent<PrefabPreviewConfig>(out var previewConfig)) {
            previewConfig.onPreviewStart.AddListener(OnPreviewStart);
            previewConfig.onPreviewEnd.AddListener(OnPreviewEnd);
        }

        if (TryGetComponent<PoolablePrefab>(out var poolablePrefab)) {
            poolablePrefab.onReturnToPool.AddListener(OnReturnToPool);
        }
    }

    public void OnPreviewStart() {
        EquipStartWeapon();
    }

    public void OnPreviewEnd() {
        UnEquipWeapon(leftHandWeapon, UnequipPolicy.DestroyWeapon, true, true);
        UnEquipWeapon(rightHandWeapon, UnequipPolicy.DestroyWeapon, true, true);
    }

    private void EquipStartWeapon() {
        void TryEquipStartWeapon(GameObject weaponPrefab, HeroWeapon.Hand hand) {
            WeaponHolder weaponHolder = GetWeaponHolder(hand);
            if (weaponPrefab && weaponHolder.weapon == null && weaponPrefab.TryGetComponent<HeroWeapon>(out var weaponScript)) {
                if (weaponScript.CanEquipToHero(this, hand)) {
                    HeroWeapon weapon = weaponScript.InstantiateGaoFromPool(null);

                    if (!EquipWeapon(hand, weapon, UnequipPolicy.ThrowError, true)) {
                        Debug.LogError($"Failed to equip weapon {weaponPrefab} to {gameObject}");
                        weapon.DestroyGao();
                    }
                }
            }
        }
        bool isMainHero = GetHeroType() == HeroType.Main && progressionManager != null && progressionManager.GlobalSaveData.HasStartingWeaponSaveData();
        if (shouldEquipStartWeapon && !isMainHero) {
            TryEquipStartWeapon(rightWeaponPrefab, HeroWeapon.Hand.Right);
            TryEquipStartWeapon(leftWeaponPrefab, HeroWeapon.Hand.Left);
        } else {
            if (shouldEquipStartWeapon && isMainHero) {
                if (progressionManager.GlobalSaveData.startingLeftHandWeaponSaveData!=null) {
                    leftWeaponToEquipAtStart = HeroWeapon.CreateFromSaveData(progressionManager.GlobalSaveData.startingLeftHandWeaponSaveData, transform);
                }
                if (progressionManager.GlobalSaveData.startingRightHandWeaponSaveData!=null) {
                    rightWeaponToEquipAtStart = HeroWeapon.CreateFromSaveData(progressionManager.GlobalSaveData.startingRightHandWeaponSaveData, transform);
                }
            }
            if (rightWeaponToEquipAtStart != null) {
                if (!EquipWeapon(HeroWeapon.Hand.Right, rightWeaponToEquipAtStart, UnequipPolicy.ThrowError, true)) {
                    Debug.LogError($"Failed to equip weapon {rightWeaponToEquipAtStart} to {gameObject}");
                }
            }

            if (leftWeaponToEquipAtStart != null) {
                if (!EquipWeapon(HeroWeapon.Hand.Left, leftWeaponToEquipAtStart, UnequipPolicy.ThrowError, true)) {
                    Debug.LogError($"Failed to equip weapon {leftWeaponToEquipAtStart} to {gameObject}");
                }
            }
        }
    }

    public void SetHeroType(HeroType newType)
    {
        if (heroType != newType && this.TryGetComponent<InteractionComponent>(out var interaction))
        {
            heroType = newType;

            CharacterGPEBase prefab = null;
            if (heroType == HeroType.CastAway && recruitHeroInteractionPrefab != null)
            {
                prefab = recruitHeroInteractionPrefab;
            }
            else if (heroType == HeroType.DeadHero && inspectBodyInteractionPrefab != null)
            {
                prefab = inspectBodyInteractionPrefab;
            }

            if (prefab != null)
            {
                if (currentInteraction != null)
                {
                    Destroy(currentInteraction.gameObject);
                }

                currentInteraction = Instantiate(prefab, transform);
                interaction.enabled = true;
                currentInteraction.Setup(interaction);
            }
            else
            {
                if (currentInteraction != null)
                {
                    Destroy(currentInteraction.gameObject);
                }

                currentInteraction = null;
                interaction.enabled = false;
            }
        }
    }

    public List<CardEngine.CardInstance> GenerateSignatureCards(CardEngine.CardInstanceType cardType = CardEngine.CardInstanceType.PermanentCard)
    {
        CardEngine.DecksManager decksManager = GameManagers.GetManager<CardEngine.DecksManager>();
        List<CardEngine.CardInstance> cards = new();
        foreach (var t in signatureCards)
        {
            for (int i = 0; i < t.quantity; ++i)
            {
                var card = decksManager.AddCardToDeck(DeckID, t.card, cardType);
                card.SetSignature(true);

                if (t.onlyForMe)
                {
                    card.AddMandatoryUser(this);
                }

                cards.Add(card);
            }
        }
        return cards;
    }

    protected override void OnActivateCharacter()
    {
        base.OnActivateCharacter();

        EquipStartWeapon();

        if (heroType == HeroType.None)
        {
            SetHeroType(charactersManager.Heroes.Count == 0 ? HeroType.Main : HeroType.Teammate);
        }

        if (IsPartOfTheBattleGroup() && !lifeComponent.IsDead())
        {
            charactersManager.RegisterCharacter(this);
        }

        battleAttributes = battleManager.GetComponent<AttributesComponent>();
    }

    protected override void OnDie()
    {
        // We can let playerTeam wander around battlefield
        if (IsPartOfTheGroup() && heroType != HeroType.Main)
        {
            progressionManager.DismissHero(this, HeroType.DeadHero);
        }

        base.OnDie();
    }

    protected override void OnDeactivateCharacter()
    {
        base.OnDeactivateCharacter();

        if (IsPartOfTheBattleGroup())
        {
            charactersManager.UnRegisterCharacter(this);
        }

        if (!lifeComponent.IsDead())
        {
            UnEquipWeapons();
        }

        if (currentInteraction != null)
        {
            Destroy(currentInteraction.gameObject);
        }

        currentInteraction = null;
    }

    void OnReturnToPool(GameObject gao) {
        UnEquipWeapons();
    }

    void UnEquipWeapons() {
        UnEquipWeapon(leftHandWeapon, UnequipPolicy.DestroyWeapon, true, true);
        UnEquipWeapon(rightHandWeapon, UnequipPolicy.DestroyWeapon, true, true);
        shouldEquipStartWeapon = true;
        rightWeaponToEquipAtStart = null;
        leftWeaponToEquipAtStart = null;
    }

    public void UnEquipWeapon(HeroWeapon weapon, UnequipPolicy unequipPolicy){
        if(leftHandWeapon.weapon == weapon) {
            UnEquipWeapon(leftHandWeapon, unequipPolicy, true, false);
        } else if (rightHandWeapon.weapon == weapon) {
            UnEquipWeapon(rightHandWeapon, unequipPolicy, true, false);
        } else {
            Debug.LogError("Weapon not found");
        }
    }

    private void UnEquipWeapon(WeaponHolder weaponHolder, UnequipPolicy unequipPolicy, bool sendEvent, bool silentUnEquip)
    {
        if (weaponHolder.weapon != null)
        {
            // We cannot unequip a weapon if we do not know what to do with it
            if (unequipPolicy == UnequipPolicy.ReturnToInventory || unequipPolicy == UnequipPolicy.DestroyWeapon || unequipPolicy == UnequipPolicy.KeepAlive) {
                foreach (var modifier in weaponHolder.appliedCharacterModifiers)
                {
                    AttributesComponent.RemoveModifier(modifier, silentUnEquip ? ChangeReason.NoVisuals : ChangeReason.Invalid);
                }

                weaponHolder.appliedCharacterModifiers.Clear();
                weaponHolder.weapon.SetEquipped(null);

                if (unequipPolicy == UnequipPolicy.ReturnToInventory) {
                    if (headShotCamera) {
                        ApplyLayerRecursively(weaponHolder.weapon.gameObject, GlobalSettings.Settings.charactersLayer);
                    }
                    inventoryManager.AddWeapon(weaponHolder.weapon);
                } else if (unequipPolicy == UnequipPolicy.DestroyWeapon) {
                    weaponHolder.weapon.DestroyGao();
                }

                weaponHolder.weapon = null;

                if (sendEvent)
                {
                    onWeaponChanged.Invoke();
                }

                if (lineWorkWrapper)
                    lineWorkWrapper.UpdateRenderers();
            } else {
                Debug.LogError($"You are not allowed to unequip weapon {weaponHolder.weapon}");
            }
        }
    }

    public bool EquipWeapon(HeroWeapon.Hand hand, HeroWeapon weapon, UnequipPolicy unequipPolicy = UnequipPolicy.ThrowError, bool silentEquip = false)
    {
        WeaponHolder weaponHolder = GetWeaponHolder(hand);
        if (weapon != weaponHolder.weapon)
        {
            if (weapon != null && !weapon.CanEquipToHero(this, hand))
            {
                Debug.LogError($"Trying to equip a non compatible weapon");
                return false;
            }
            
                if (weapon != null && weapon.bothHand) {
                    UnEquipWeapon(leftHandWeapon, unequipPolicy, false, silentEquip);
                    UnEquipWeapon(rightHandWeapon, unequipPolicy, false, silentEquip);
                } else {
                    if (hand == HeroWeapon.Hand.Left || (leftHandWeapon.weapon!=null && leftHandWeapon.weapon.bothHand)) {
                        UnEquipWeapon(leftHandWeapon, unequipPolicy, false, silentEquip);
                    }
                    if (hand == HeroWeapon.Hand.Right || (rightHandWeapon.weapon!=null && rightHandWeapon.weapon.bothHand)) {
                        UnEquipWeapon(rightHandWeapon, unequipPolicy, false, silentEquip);
                    }
                }

                if (weaponHolder.weapon != null
                    || (weapon != null && weapon.bothHand && (leftHandWeapon.weapon != null || rightHandWeapon.weapon != null))
                    || (leftHandWeapon.weapon != null && leftHandWeapon.weapon.bothHand)
                    || (rightHandWeapon.weapon != null && rightHandWeapon.weapon.bothHand)) {
                    Debug.LogError($"Cannot equip weapon {weapon}, hand is still occupied");
                    return false;
                }

                weaponHolder.weapon = weapon;
                if (weaponHolder.weapon != null)
                {
                    bool headShotCamera = this.headShotCamera.gameObject.activeSelf;
                    ApplyLayerRecursively(weaponHolder.weapon.gameObject,headShotCamera
                        ? GlobalSettings.Settings.charactersPreviewLayer
                        : GlobalSettings.Settings.charactersLayer);
                        
                    weaponHolder.weapon.transform.SetParent(weaponHolder.weaponSlot, false);
                    weaponHolder.weapon.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

                    weaponHolder.appliedCharacterModifiers = weaponHolder.weapon.ApplyCharacterModifiers(this, silentEquip);
                    weaponHolder.weapon.SetEquipped(this);
                    
                }


                if (GetHeroType() == HeroType.Main)
                {
                    progressionManager.TryAddToUnlockedStartingWeapon(weaponHolder.weapon);
                }

                var analytics = GameManagers.TryGetManager<EVROLIN.Analytics.AnalyticsManager>();
                analytics?.RecordTeamUpdate();

                onWeaponChanged.Invoke();

                if (lineWorkWrapper)
                    lineWorkWrapper.UpdateRenderers();
                return true;
        }
        return false;
    }

    public bool IsEquippedWithWeapon(HeroWeapon weaponPrefab) {
        if (leftHandWeapon.weapon != null && leftHandWeapon.weapon.ComparePrefab(weaponPrefab)) {
            return true;
        }
        if (rightHandWeapon.weapon != null && rightHandWeapon.weapon.ComparePrefab(weaponPrefab)) {
            return true;
        }
        return false;
    }

    public HeroWeapon GetWeapon(HeroWeapon.Hand hand) {
        return GetWeaponHolder(hand).weapon;
    }

    WeaponHolder GetWeaponHolder(HeroWeapon.Hand hand) {
        if (hand == HeroWeapon.Hand.Left) {
            return leftHandWeapon;
        }
        else if (hand == HeroWeapon.Hand.Right) {
            return rightHandWeapon;
        }
        Debug.LogError($"Invalid hand {hand}");
        return null;
    }

    public override bool HasAnyWeaponOf(HeroWeapon.CategoryFlags weapons)
    {
        return rightHandWeapon.MatchFilter(weapons) || leftHandWeapon.MatchFilter(weapons);
    }

    private void Update()
    {
        if (needRecomputeFloodFills)
        {
            if (IsSelected())
            {
                ComputeAndDisplayFloodFills();
            }
            needRecomputeFloodFills = false;
        }
    }

    public void SetMovementMode(MovementMode movementMode)
    {
        if (this.movementMode != movementMode)
        {
            this.movementMode = movementMode;
        }
    }

    public void RequestFloodFillsRecompute()
    {
        needRecomputeFloodFills = true;
    }

    #endregion

    #region Battle Functions

    protected override void OnBattleStart()
    {
        base.OnBattleStart();

        SetMovementMode(MovementMode.Battle);

        battleManager.RegisterOnPhaseStartListener(TurnPhase.HeroesTurn, OnBeginCharacterPhase);
        battleManager.RegisterOnPhaseEndListener(TurnPhase.HeroesTurn, OnEndCharacterPhase);

        battleManager.onStartDeploy.AddListener(OnStartDeploy);

        locomotionComponent.onFollowPathComplete.AddListener(_ => RequestFloodFillsRecompute());
        attributesComponent.AddCurrentValueChangedListener(movementRangeAttribute, _ => RequestFloodFillsRecompute());
        battleAttributes.AddCurrentValueChangedListener(GlobalSettings.GameplayAttributes.movementPoints, _ => RequestFloodFillsRecompute());

    }

    private void OnStartDeploy()
    {
        if (IsPartOfTheGroup())
        {
            if (battleManager.DeploiementSlot.ContainsKey(this))
            {
                List<NavigationAnchorComponentBase> agents = new(charactersManager.Heroes.Count);
                foreach (var h in charactersManager.Heroes)
                {
                    if (h.IsPartOfTheGroup())
                    {
                        agents.Add(h.NavigationAnchor);
                    }
                }

                var shortestPath = navigationGridComponent.FindPath(NavigationAnchor.CurrentCell, battleManager.DeploiementSlot[this], NavigationContext.WalkableFlags, agents: agents);
                if (shortestPath!=null&&shortestPath.Count > 1)
                {
                    // we need to have the first cell of the path to be the current cell
                    locomotionComponent.FollowPath(shortestPath);
                }
                else
                {
                    locomotionComponent.StopFollowPath();
                }
            }
            else
            {
                Debug.LogError($"{name} doesn't have a deploiement slot");
                locomotionComponent.StopFollowPath();
            }
        }
    }

    protected override void OnBattleEnd()
    {
        base.OnBattleEnd();
        SetMovementMode(MovementMode.None);

        battleManager.RemoveOnPhaseStartListener(TurnPhase.HeroesTurn, OnBeginCharacterPhase);
        battleManager.RemoveOnPhaseEndListener(TurnPhase.HeroesTurn, OnEndCharacterPhase);
        battleManager.onStartDeploy.RemoveListener(OnStartDeploy);
    }

    public void OnPlayedCard(CardEngine.CardLogic card)
    {
        RequestFloodFillsRecompute();
    }

    public void OnBeforePlayCard(CardEngine.CardLogic card)
    {
        ValidateMovement();
    }

    public override void OnTargetedByCard(CardEngine.CardLogic card)
    {
        base.OnTargetedByCard(card);

        ValidateMovement();
    }

    public override void OnPositionChangedByCard()
    {
        base.OnPositionChangedByCard();
        ResetOriginCell(navigationAnchor.CurrentCell);
        RequestFloodFillsRecompute();
    }

    private bool HasMovedThisTurn(NavigationNode destination)
    {
        return battleManager && battleManager.IsInOnGoingBattle() && (hasMovedThisTurn || destination != originCell);
    }

    private void ValidateMovement()
    {
        if (HasMovedThisTurn(NavigationAnchor.CurrentCell)) {
            hasMovedThisTurn = true;
            if (locomotionComponent.CurrentLocomotionStyle != LocomotionStyle.Teleport ) {
                var intModifier = new IntModifier(movementRangeAttribute, -movementPointsPotentiallyUsed, ValueOperation.Add,
                    Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 1, Modifier.Category.Neutral);
                attributesComponent.AddModifier(intModifier, true, null, ChangeReason.Invalid);
            }
            battleManager.AddMovementPoints(-movementPointsPotentiallyUsed);
            ResetMovementPointPotentiallyUsed();
        }

        if (!IsMobile() && locomotionComponent.CurrentLocomotionStyle != LocomotionStyle.Teleport )
        {
            ResetOriginCell(navigationAnchor.CurrentCell);
        }

        RequestFloodFillsRecompute();
    }

    private void ComputeAndDisplayFloodFills()
    {
        if (originCell.IsValid())
        {
            List<NavigationAnchorComponentBase> agents = new();
            foreach (var h in charactersManager.Heroes)
            {
                agents.Add(h.GetComponent<NavigationAnchorComponentBase>());
            }

            turnFloodFill = navigationGridComponent.FloodFill(originCell, NavigationContext.WalkableFlags, MovementRangeLeft, agents: agents);

            if (turnFloodFill != null)
            {
                reachableFloodFill = navigationGridComponent.FloodFill(originCell, NavigationContext.WalkableFlags, ReachableFloodFillRange, agents: agents);
                battleManager.AreaFeedback.FeedbackArea(turnFloodFill, reachableFloodFill, pathFromStartingCell);
            }
            else
            {
                battleManager.AreaFeedback.ClearArea();
            }
        }
    }

    protected override void OnSelected()
    {
        base.OnSelected();

        if (!battleManager.IsDeploying() && originCell.IsValid())
        {
            RequestFloodFillsRecompute();
        }

        navigationGridComponent.onCellSelected.AddListener(OnCellSelected);
    }

    protected override void OnUnSelected()
    {
        base.OnUnSelected();

        if (!battleManager.IsDeploying() && battleManager.AreaFeedback != null)
        {
            battleManager.AreaFeedback.ClearArea();
        }

        navigationGridComponent.onCellSelected.RemoveListener(OnCellSelected);
    }

    protected override void OnBeginCharacterPhase()
    {
        base.OnBeginCharacterPhase();

        originCell = navigationAnchor.CurrentCell;
        hasMovedThisTurn = false;
        hasMovedThisTurnModifierID = null;

        if (IsSelected())
        {
            RequestFloodFillsRecompute();
        }
    }

    protected override void OnEndCharacterPhase()
    {
        base.OnEndCharacterPhase();

        ValidateMovement();
        ResetOriginCell();
    }

    #endregion

    #region Utils

    private void ResetOriginCell()
    {
        ResetOriginCell(NavigationNode.invalid);
    }

    private void ResetOriginCell(NavigationNode originCell)
    {
        ResetMovementPointPotentiallyUsed();
        turnFloodFill = null;
        reachableFloodFill = null;
        pathFromStartingCell = null;
        this.originCell = originCell;
        battleManager.AreaFeedback.ClearArea();
    }
    
    private void ResetMovementPointPotentiallyUsed()
    {
        movementPointsPotentiallyUsed = 0;
        if (movementPointPotentiallyUsedModifierID != null)
        {
            battleAttributes.RemoveModifier(movementPointPotentiallyUsedModifierID);
            movementPointPotentiallyUsedModifierID = null;
        }
    }
    public override int MoveTo(NavigationNode destination, Quaternion? rotation = null, List<NavigationNode> searchSpace = null, bool forceRun = false, List<NavigationNode> path = null)
    {
        var result = base.MoveTo(destination, rotation, searchSpace, forceRun, path);
        UpdateHasMoveThisTurnModifier(destination);
        return result;
    }
    public override int MoveToNavigationAnchor(NavigationAnchorComponentBase destinationAnchor, out NavigationNode closestNode, List<NavigationNode> searchSpace = null, bool forceRun = false)
    {
        var result = base.MoveToNavigationAnchor(destinationAnchor, out closestNode, searchSpace, forceRun);
        UpdateHasMoveThisTurnModifier(closestNode);
        return result;
    }

    private void UpdateHasMoveThisTurnModifier(NavigationNode destination)
    {
        if (HasMovedThisTurn(destination))
        {
            if (hasMovedThisTurnModifierID == null)
            {
                hasMovedThisTurnModifierID = AttributesComponent.AddModifier(new BoolModifier(GlobalSettings.GameplayAttributes.hasMovedThisTurn, true, Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 1, Modifier.Category.Neutral));
            }
        }
        else if (hasMovedThisTurnModifierID != null)
        {
            AttributesComponent.RemoveModifier(hasMovedThisTurnModifierID);
            hasMovedThisTurnModifierID = null;
        }
    }

    public void OnCellSelected(NavigationNode selectedCell)
    {
        if (battleManager.IsInBattle() && battleManager.CardsManager.IsBusy()) {
            return;
        }

        if (battleManager.IsDeploying())
        {
            if (IsPartOfTheGroup() && battleManager.DeployArea.Contains(selectedCell))
            {
                var searchSpace = battleManager.DeployArea.Contains(NavigationAnchor.CurrentCell) ? battleManager.DeployArea : null;
                MoveTo(selectedCell, null, searchSpace, false);
            }
        }
        else if (battleManager.IsInPhase(TurnPhase.HeroesTurn) && reachableFloodFill != null && reachableFloodFill.Contains(selectedCell))
        {
            pathFromStartingCell = navigationGridComponent.FindPath(originCell, selectedCell, NavigationContext.WalkableFlags, reachableFloodFill, ignoreBlockingAnchors: true);
            MoveTo(selectedCell, null, reachableFloodFill, false);

            if (pathFromStartingCell != null && !IsMobile())
            {
                ResetMovementPointPotentiallyUsed();

                if (locomotionComponent.CurrentLocomotionStyle == LocomotionStyle.Teleport)
                {
                    movementPointsPotentiallyUsed = originCell != selectedCell ? 1 : 0;
                }
                else
                {
                    movementPointsPotentiallyUsed = pathFromStartingCell.Count - 1;
                }

                movementPointPotentiallyUsedModifierID = battleAttributes.AddModifier(
                    new IntModifier(GlobalSettings.GameplayAttributes.movementPointsPotentiallyUsed, movementPointsPotentiallyUsed,
                    ValueOperation.Add, Modifier.Target.CurrentValue, LifeSpan.NumberOfTurns, 1, Modifier.Category.Debuff));
            }
        }
    }
    #endregion
}
