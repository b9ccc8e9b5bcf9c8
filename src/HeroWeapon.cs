/*
 * Hero-held weapon component that handles category and hand rules, saving and restoring,
 * attribute-based stats and modifier application. Whenever the weapon is enabled, its own
 * attributes receive the base and weapon modifiers. Callers apply the character and battle manager
 * modifiers, and read the triggered effects, through the public methods. SetEquipped tracks the
 * owning hero, spawns and links an other-hand accessory from a pool, and raises the equip events.
 * Each modifier is evaluated with a factory that builds an EquipWeaponContext, and
 * PrepareSmartStringArgs reuses that evaluation to fill localized description variables and to run
 * the effects in preview mode.
 */
using System;
using System.Collections.Generic;
using CardEngine.CardEffect;
using Dino.LocalizationKeyGenerator;
using ExpressionEngine;
using GameplayAttributes;
using Sirenix.OdinInspector;
using EVROLIN;
using EVROLIN.Progression;
using EVROLIN.Save;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

public class HeroWeapon : CharacterWeapon
{
    private const string generalTab = "General";
    private const string modifiersTab = "Modifiers";
    private const string effectsTab = "Effects";

    /// <summary>
    /// Bit flags, so one filter can hold several categories; MatchFilter counts any shared bit as a
    /// match.
    /// </summary>
    [Flags]
    public enum CategoryFlags
    {
        None = 0,
        Sword = 1 << 0,
        MagicWand = 1 << 1,
        Shield = 1 << 2,
        Hammer = 1 << 3,
        Axe = 1 << 4,
        Bow = 1 << 5,

        /// <summary>
        /// Composite masks meant for filters. AllWeapons is int.MaxValue, which sets every bit
        /// below the sign bit, so it matches any category except None.
        /// </summary>
        AllMeleeWeapons = Sword | MagicWand | Hammer | Axe,
        AllAttackWeapons = Sword | MagicWand | Axe | Hammer | Bow,
        AllDefendWeapons = Sword | MagicWand | Shield | Hammer | Axe,
        AllWeapons = int.MaxValue,
    }

    /// <summary>
    /// Slot this weapon is limited to. When Any is passed as the requested hand to CanEquipToHero,
    /// the hand check is skipped entirely.
    /// </summary>
    public enum Hand
    {
        Any,
        Left,
        Right,
    }

    /// <summary>
    /// Persisted form of a weapon: the prefab id used to find the prefab again, plus the weapon's
    /// attribute state.
    /// </summary>
    public class SaveData
    {
        public PrefabId prefabGuid;
        public AttributesSaveData weaponAttributes;
    }

    /// <summary>
    /// This weapon's single category, tested with a bitwise AND against filters in MatchFilter.
    /// </summary>
    [SingleEnumFlagSelect(excludeFlags = "AllMeleeWeapons,AllWeapons")]
    public CategoryFlags category;

    [SerializeField] private GameObject visualRepresentationRoot;
    [SerializeField] private GameObject weaponMesh;
    [SerializeField] private ProgressionTier weaponTier;

    /// <summary>
    /// Cached in OnCreate. Every stat getter and OnEnable read it, so they rely on OnCreate having
    /// run first.
    /// </summary>
    private IAttributesComponent attributesComponent;
    /// <summary>
    /// Cached in Awake; PrepareSmartStringArgs needs its PreviewBattleManager.
    /// </summary>
    private Battle.BattleManager battleManager;
    /// <summary>
    /// Null while the weapon is unequipped. Only SetEquipped changes it, and IsEquipped and both
    /// owner properties read it.
    /// </summary>
    private Hero owner;

    public Hand hand;
    /// <summary>
    /// In this class only CollectHelpData reads this flag, to add the two-hands help entry.
    /// </summary>
    public bool bothHand;

    /// <summary>
    /// Prefab spawned under the owner's RightWeaponSlot while equipped. The instance field keeps
    /// the live copy so it can be unlinked and returned to the pool on unequip.
    /// </summary>
    [PrefabWithComponentPicker]
    [SerializeField] private WeaponAccessory otherHandAccessory;
    private GameObject otherHandAccessoryInstance;

    [AutoKey("{rootName}_Name", true)]
    public LocalizedString weaponName;

    [AutoKey("{rootName}_Description", true)]
    [LocalizedStringOptional]
    public LocalizedString weaponDescription;

    /// <summary>
    /// Added to the wielder's attributes by ApplyCharacterModifiers; their tokens also feed the
    /// localized description.
    /// </summary>
    [SerializeField]
    private List<ModifiersWithSmartStringToken<EquipWeaponContext>> characterModifiers =
        new List<ModifiersWithSmartStringToken<EquipWeaponContext>>();
    
    /// <summary>
    /// This list and weaponModifiers are both added silently to this weapon's own attributes in
    /// OnEnable, this list first.
    /// </summary>
    [SerializeField]
    private List<ModifiersWithSmartStringToken<EquipWeaponContext>> weaponBaseModifiers =
        new List<ModifiersWithSmartStringToken<EquipWeaponContext>>();

    
    [SerializeField]
    private List<ModifiersWithSmartStringToken<EquipWeaponContext>> weaponModifiers =
        new List<ModifiersWithSmartStringToken<EquipWeaponContext>>();

    /// <summary>
    /// Added to a battle attributes component by ApplyBattleManagerModifiers; their tokens also
    /// feed the description.
    /// </summary>
    [SerializeField]
    private List<ModifiersWithSmartStringToken<EquipWeaponContext>> battleManagerModifiers =
        new List<ModifiersWithSmartStringToken<EquipWeaponContext>>();

    /// <summary>
    /// Inline effect groups. EnumerateTriggeredEffects yields these first, then the group held by
    /// each asset in triggeredEffectsSO.
    /// </summary>
    [SerializeField] private List<WeaponTriggeredEffects> triggeredEffects = new List<WeaponTriggeredEffects>();
    [SerializeField] private List<WeaponTriggeredEffectsSO> triggeredEffectsSO = new List<WeaponTriggeredEffectsSO>();

    /// <summary>
    /// Not serialized, so only listeners added at runtime are called. SetEquipped raises these with
    /// the hero gaining or losing the weapon.
    /// </summary>
    [NonSerialized] public UnityEvent<Hero> onEquipped = new UnityEvent<Hero>();
    [NonSerialized] public UnityEvent<Hero> onUnEquipped = new UnityEvent<Hero>();


    /// <summary>
    /// Static, so all instances share it. It is passed to CreateWeaponMentalRepresentation when
    /// building description previews and sets the simulation phase to the heroes' turn.
    /// </summary>
    private static PreviewConfig previewConfig = new PreviewConfig
    {
        simulationPhase = Battle.TurnPhase.HeroesTurn,
    };

    public GameObject WeaponMesh
    {
        get { return weaponMesh; }
    }

    public ProgressionTier WeaponTier
    {
        get { return weaponTier; }
    }

    public Hero HeroOwner
    {
        get { return owner; }
    }

    public override ICharacter Owner
    {
        get { return owner; }
    }

    public bool IsEquipped()
    {
        return owner != null;
    }

    /// <summary>
    /// Evaluates each battle manager modifier for this weapon, adds it to battleAttributes and
    /// appends its reference to appliedModifiers. The collection is not cleared first, so entries
    /// already in it are kept.
    /// </summary>
    public void ApplyBattleManagerModifiers(AttributesComponent battleAttributes,
        ICollection<ModifierReference> appliedModifiers)
    {
        foreach (var modifierWithToken in battleManagerModifiers)
        {
            Modifier modifier = modifierWithToken.modifier.Evaluate(new(() => new EquipWeaponContext(this)));
            ModifierReference reference = battleAttributes.AddModifier(modifier);
            appliedModifiers.Add(reference);
        }
    }

    /// <summary>
    /// Logs an error and returns null when the prefab id is unknown. The parent is set with
    /// worldPositionStays false and the local pose is then reset, so the weapon sits at the
    /// parent's origin. Attributes are restored before SetActive, so anything that runs on
    /// activation sees the saved values.
    /// </summary>
    public static HeroWeapon CreateFromSaveData(SaveData saveData, Transform parent = null)
    {
        GameObject prefab = SaveManager.Instance.FindPrefab(saveData.prefabGuid);
        if (prefab)
        {
            GameObject instance = GameManagers.GetManager<PrefabPools>().GetFromPool(prefab);
            if (parent)
            {
                instance.transform.SetParent(parent, false);
            }

            instance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            HeroWeapon weapon = instance.GetComponent<HeroWeapon>();
            weapon.InitializeFromSaveData(saveData);
            instance.SetActive(true);
            return weapon;
        }
        else
        {
            Debug.LogError($"Failed to find prefab with guid {saveData.prefabGuid}");
            return null;
        }
    }

    /// <summary>
    /// Without an AttributesComponent on this object, the save data is ignored.
    /// </summary>
    public void InitializeFromSaveData(SaveData saveData)
    {
        if (TryGetComponent(out AttributesComponent attributesComponent))
        {
            attributesComponent.InitializeFromSaveData(saveData.weaponAttributes);
        }
    }

    /// <summary>
    /// A missing PrefabIdentifier only logs an error; attributes are still written.
    /// weaponAttributes is created only when it is null, otherwise the existing object is passed to
    /// the component.
    /// </summary>
    public void WriteToSaveData(SaveData saveData)
    {
        if (TryGetComponent(out PrefabIdentifier prefabId))
        {
            saveData.prefabGuid = prefabId.OriginalPrefabGuid;
        }
        else
        {
            Debug.LogError($"Failed to property save {name} because it doesn't have a PrefabIdentifier component");
        }

        if (TryGetComponent(out AttributesComponent attributesComponent))
        {
            saveData.weaponAttributes ??= new AttributesSaveData();
            attributesComponent.WriteToSaveData(saveData.weaponAttributes);
        }
    }


    public override IAttributesComponent AttributesComponent => attributesComponent;

    /// <summary>
    /// The Get* methods read the current value of the damage, protection and magic damage
    /// attributes, while the GetBase* methods read the base value of the same attributes.
    /// </summary>
    public override int GetDamage()
    {
        return attributesComponent.GetCurrentValue(
            GlobalSettings.GameplayAttributes.weaponDamage);
    }

    public override int GetProtection()
    {
        return attributesComponent.GetCurrentValue(
            GlobalSettings.GameplayAttributes.weaponProtection);
    }

    public override int GetMagicDamage()
    {
        return attributesComponent.GetCurrentValue(
            GlobalSettings.GameplayAttributes.weaponMagicDamage);
    }

    public int GetBaseDamage()
    {
        return attributesComponent.GetBaseValue(
            GlobalSettings.GameplayAttributes.weaponDamage);
    }

    public int GetBaseProtection()
    {
        return attributesComponent.GetBaseValue(
            GlobalSettings.GameplayAttributes.weaponProtection);
    }

    public int GetBaseMagicDamage()
    {
        return attributesComponent.GetBaseValue(
            GlobalSettings.GameplayAttributes.weaponMagicDamage);
    }

    /// <summary>
    /// Example: a Bow (32) against AllMeleeWeapons (1|2|8|16 = 27) gives 0, so the result is false.
    /// A Sword (1) against AllDefendWeapons shares bit 1, so it is true. A None category never
    /// matches.
    /// </summary>
    public override bool MatchFilter(CategoryFlags filter)
    {
        return (category & filter) != 0;
    }

    protected override void OnCreate()
    {
        base.OnCreate();
        attributesComponent = GetComponent<IAttributesComponent>();
    }

    protected override void Awake()
    {
        base.Awake();
        battleManager = GameManagers.GetManager<Battle.BattleManager>();
    }

    public void SetVisualRepresentationActive(bool active)
    {
        if (visualRepresentationRoot)
        {
            visualRepresentationRoot.SetActive(active);
        }
    }

    /// <summary>
    /// Turns the visuals on, then adds the base modifiers and the weapon modifiers to this weapon's
    /// own attributes with the SilentModifier reason, each time the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        SetVisualRepresentationActive(true);
        
        foreach (ModifiersWithSmartStringToken<EquipWeaponContext> modifierWithToken in weaponBaseModifiers)
        {
            Modifier modifier = modifierWithToken.modifier.Evaluate(new(() => new EquipWeaponContext(this)));
            attributesComponent.AddModifier(modifier, false, null, ChangeReason.SilentModifier);
        }
        
        foreach (ModifiersWithSmartStringToken<EquipWeaponContext> modifierWithToken in weaponModifiers)
        {
            Modifier modifier = modifierWithToken.modifier.Evaluate(new(() => new EquipWeaponContext(this)));
            attributesComponent.AddModifier(modifier, false, null, ChangeReason.SilentModifier);
        }
    }

    /// <summary>
    /// Each modifier is added to the wielder with this GameObject's name as its source. silentEquip
    /// selects the SilentModifier reason, otherwise Invalid is used. The references come back in
    /// characterModifiers order.
    /// </summary>
    public List<ModifierReference> ApplyCharacterModifiers(ICharacter weaponUser, bool silentEquip)
    {
        List<ModifierReference> modifierReferences = new();
        foreach (ModifiersWithSmartStringToken<EquipWeaponContext> modifierWithToken in characterModifiers)
        {
            Modifier modifier = modifierWithToken.modifier.Evaluate(new(() => new EquipWeaponContext(this)));
            ModifierReference reference = weaponUser.AttributesComponent.AddModifier(modifier,
                false, name, silentEquip ? ChangeReason.SilentModifier : ChangeReason.Invalid);
            modifierReferences.Add(reference);
        }

        return modifierReferences;
    }

    /// <summary>
    /// Entries with a null or empty token are skipped. Character modifier values are evaluated with
    /// a context holding this weapon, while battle manager values use the parameterless context,
    /// whose EquipedWeapon is null. Each value is stored as the string form of GetGenericValue.
    /// </summary>
    public void PrepareSmartStringArgs(LocalizedString localizedString, Dictionary<string, string> args)
    {
        foreach (var characterModifier in characterModifiers)
        {
            if (characterModifier.modifierValueToken is not null and not "")
            {
                var modifierBlueprint =
                    characterModifier.modifier.Evaluate(new(() => new EquipWeaponContext(this)));
                
                localizedString.Add(characterModifier.modifierValueToken,
                    new StringVariable {Value = modifierBlueprint.GetGenericValue().ToString()});
            }
        }

        foreach (var modifierWithToken in battleManagerModifiers)
        {
            if (modifierWithToken.modifierValueToken is not null and not "")
            {
                Modifier modifier = modifierWithToken.modifier.Evaluate(new(() => new EquipWeaponContext()));
                localizedString.Add(modifierWithToken.modifierValueToken,
                    new StringVariable {Value = modifier.GetGenericValue().ToString()});
            }
        }

        // The preview weapon is used by every effect context below and is released only after the
        // loop has finished.
        PreviewWeapon previewWeapon = CreateWeaponMentalRepresentation(null, previewConfig);
        
        // hasCardUser is fixed to false, and weaponName is added as a nested localized string.
        localizedString.Add("hasCardUser", new BoolVariable{Value = false});
        localizedString.Add("weaponName", weaponName);
        PreviewContext previewContext =
            new(true, false, null, args, localizedString);
        // Each effect group gets its own context, built from empty trigger data against the
        // preview battle manager. Its effects run immediately and write into previewContext, and
        // the context is released before the next group starts.
        foreach (WeaponTriggeredEffects weaponTriggeredEffects in EnumerateTriggeredEffects())
        {
            CardEffectContext effectContext = CardEffectContext.CreateWeaponTriggeredEffectContext(previewWeapon,
                null, weaponTriggeredEffects.CreateEmptyTriggerData(), battleManager.PreviewBattleManager, true, false);
            effectContext.immediate = true;
            foreach (CardEffectBase effect in weaponTriggeredEffects.effects)
            {
                effect.ApplyEffectImmediate(effectContext, previewContext);
            }

            CardEffectContext.ReleaseContext(effectContext);
        }

        previewWeapon.Release();
    }

    private void EquipLeftHand()
    {
        DebugEquipToSelectedHero(Hand.Left);
    }

    private void EquipRightHand()
    {
        DebugEquipToSelectedHero(Hand.Right);
    }

    /// <summary>
    /// Falls back to the first hero when none is selected. With no manager or no heroes, the hero
    /// stays null and CanEquipToHero returns false.
    /// </summary>
    private bool CanEquipToSelectedHero(Hand hand)
    {
        CharactersManager charactersManager = GameManagers.TryGetManager<CharactersManager>();
        Hero selectedHero = null;
        if (charactersManager)
        {
            selectedHero = charactersManager.GetSelectedHero();
            if (!selectedHero && charactersManager.Heroes.Count > 0)
            {
                selectedHero = charactersManager.Heroes[0];
            }
        }

        return CanEquipToHero(selectedHero, hand);
    }

    /// <summary>
    /// Does nothing when newOwner is already the owner. The old owner is torn down first: the
    /// accessory is unlinked and pooled, then onUnEquipped fires. For a non-null new owner, the
    /// accessory is pooled in, placed at RightWeaponSlot's origin, linked and activated before
    /// onEquipped fires. Passing null only unequips.
    /// </summary>
    public void SetEquipped(Hero newOwner)
    {
        if (newOwner != owner)
        {
            if (owner != null)
            {
                if (otherHandAccessoryInstance)
                {
                    otherHandAccessoryInstance.GetComponent<WeaponAccessory>().SetLinkedWeapon(null);
                    otherHandAccessoryInstance.GetComponent<PoolablePrefab>().ReturnToPool();
                    otherHandAccessoryInstance = null;
                }

                onUnEquipped.Invoke(owner);
            }

            owner = newOwner;

            if (owner != null)
            {
                if (otherHandAccessory)
                {
                    // The pool manager is fetched the first time it is needed and then reused.
                    if (prefabPools == null)
                    {
                        prefabPools = GameManagers.GetManager<PrefabPools>();
                    }

                    otherHandAccessoryInstance =
                        prefabPools.GetFromPool(otherHandAccessory.gameObject);
                    otherHandAccessoryInstance.transform.SetParent(owner.RightWeaponSlot, false);
                    otherHandAccessoryInstance.transform.SetLocalPositionAndRotation(Vector3.zero,
                        Quaternion.identity);
                    otherHandAccessoryInstance.GetComponent<WeaponAccessory>().SetLinkedWeapon(this);
                    otherHandAccessoryInstance.SetActive(true);
                }

                onEquipped.Invoke(owner);
            }
        }
    }

    /// <summary>
    /// Example: a Left weapon asked for Right returns false, while the same weapon asked for Any
    /// skips the hand test. A weapon whose own hand is Any passes the hand test for every request.
    /// The hero must then be non-null and share a category bit with AllowedWeapons.
    /// </summary>
    public bool CanEquipToHero(Hero hero, Hand hand)
    {
        if (hand != Hand.Any)
        {
            if (this.hand == Hand.Left && hand != Hand.Left)
            {
                return false;
            }

            if (this.hand == Hand.Right && hand != Hand.Right)
            {
                return false;
            }
        }

        return hero && MatchFilter(hero.AllowedWeapons);
    }

    /// <summary>
    /// Uses the same selected-or-first-hero fallback, and equips a pooled copy made by GaoHelpers
    /// rather than this object. Does nothing when there is no hero.
    /// </summary>
    private void DebugEquipToSelectedHero(Hand hand)
    {
        CharactersManager charactersManager = GameManagers.TryGetManager<CharactersManager>();
        Hero selectedHero = null;
        if (charactersManager)
        {
            selectedHero = charactersManager.GetSelectedHero();
            if (!selectedHero && charactersManager.Heroes.Count > 0)
            {
                selectedHero = charactersManager.Heroes[0];
            }
        }

        if (selectedHero)
        {
            selectedHero.EquipWeapon(hand, EVROLIN.GaoHelpers.InstantiateGaoFromPool(this));
        }
    }

    /// <summary>
    /// Stores this GameObject in WeaponChest's static forceContent; ResetChestContent sets it back
    /// to null.
    /// </summary>
    private void AddToChest()
    {
        EVROLIN.GPE.WeaponChest.forceContent = gameObject;
    }

    private void ResetChestContent()
    {
        EVROLIN.GPE.WeaponChest.forceContent = null;
    }

    /// <summary>
    /// Adds entries in a fixed order: damage type, matching categories, stats, two-hands, character
    /// modifier help, then triggered effect help.
    /// </summary>
    public void CollectHelpData(EVROLIN.GameUI.HelpDataCollection helpDatas)
    {
        HelpSettings helpSettings = GlobalSettings.HelpSettings;
        helpSettings.CollectDamageTypeHelpData(
            AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.weaponDamageType), helpDatas);

        foreach (var weaponCategoryHelpData in helpSettings.weaponCategory)
        {
            if (MatchFilter(weaponCategoryHelpData.category))
            {
                helpDatas.Add(weaponCategoryHelpData.helpData);
            }
        }

        // Each stat entry is added only when its help asset is set and the matching current value
        // is above zero.
        if (helpSettings.weaponDamage && GetDamage() > 0)
        {
            helpDatas.Add(helpSettings.weaponDamage);
        }

        if (helpSettings.weaponMagicDamage && GetMagicDamage() > 0)
        {
            helpDatas.Add(helpSettings.weaponMagicDamage);
        }

        if (helpSettings.weaponProtection && GetProtection() > 0)
        {
            helpDatas.Add(helpSettings.weaponProtection);
        }

        if (helpSettings.heightAdvantage && AttributesComponent.GetCurrentValue(
                GlobalSettings.GameplayAttributes.heightAdvantage) > 0)
        {
            helpDatas.Add(helpSettings.heightAdvantage);
        }

        if (helpSettings.twoHandsWeapon != null && bothHand)
        {
            helpDatas.Add(helpSettings.twoHandsWeapon);
        }

        foreach (ModifiersWithSmartStringToken<EquipWeaponContext> modifierTokenPair in characterModifiers)
        {
            modifierTokenPair.modifier.CollectHelpData(helpDatas);
        }

        foreach (var weaponTriggeredEffects in EnumerateTriggeredEffects())
        {
            foreach (CardEffectBase cardEffectBase in weaponTriggeredEffects.effects)
            {
                cardEffectBase.CollectHelpData(helpDatas);
            }
        }
    }

    /// <summary>
    /// The parameterless constructor satisfies the new() constraint on the token wrapper's context
    /// type and leaves EquipedWeapon null.
    /// </summary>
    [Serializable]
    private class EquipWeaponContext : ContextWithAttributes
    {
        public EquipWeaponContext()
        {
        }

        public EquipWeaponContext(HeroWeapon equipedWeapon)
        {
            EquipedWeapon = equipedWeapon;
        }

        public IWeapon EquipedWeapon { get; set; }
    }

    /// <summary>
    /// Pairs a serialized modifier expression with the smart string token its evaluated value is
    /// published under. An empty token means the value is not published.
    /// </summary>
    [Serializable]
    private class ModifiersWithSmartStringToken<TExpressionContext> where TExpressionContext : ExpressionContextBase, new()
    {
        public SerializedModifierWithExpression<TExpressionContext> modifier;
        public string modifierValueToken;
    }

    /// <summary>
    /// Iterated lazily, so changes to either list are seen by an enumeration that has not yet
    /// reached it.
    /// </summary>
    public override IEnumerable<WeaponTriggeredEffects> EnumerateTriggeredEffects()
    {
        foreach (WeaponTriggeredEffects weaponTriggeredEffect in triggeredEffects)
        {
            yield return weaponTriggeredEffect;
        }

        foreach (WeaponTriggeredEffectsSO weaponTriggeredEffectSo in triggeredEffectsSO)
        {
            yield return weaponTriggeredEffectSo.triggeredEffects;
        }
    }
}
