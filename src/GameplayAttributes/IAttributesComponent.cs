namespace GameplayAttributes
{
    /// <summary>
    /// Something with attributes that you can change.
    /// </summary>
    public interface IAttributesComponent : IReadOnlyAttributesComponent, IAttributesProvider
    {
        /// <summary>
        /// Adds a modifier.
        /// </summary>
        /// <param name="modifier"> The modifier to add. </param>
        /// <param name="debugSource"> (Optional) The name of the system which has added this modifier. Only used for debugging purposes. </param>
        /// <param name="storeInSaveData"> Whether this modifier should be stored in the save data </param>
        ModifierReference AddModifier(Modifier modifier, bool storeInSaveData = true, string debugSource = null, ChangeReason changeReasonOverride = ChangeReason.Invalid);

        /// <summary>
        /// Takes a reference rather than a Modifier, unlike AddModifier, and also returns a
        /// ModifierReference.
        /// </summary>
        ModifierReference RecycleModifier(ModifierReference modifier, string debugSource = null);
        
        
        /// <summary>
        /// Pass the reference returned by AddModifier or RecycleModifier.
        /// </summary>
        bool RemoveModifier(ModifierReference modifierId, ChangeReason changeReasonOverride = ChangeReason.Invalid);
        

        /// <summary>
        /// Adds a modifier.
        /// </summary>
        /// <param name="modifier"> The serialized modifier to add. </param>
        /// <param name="debugSource"> (Optional) The name of the system which has added this modifier. Only used for debugging purposes. </param>
        /// <param name="storeInSaveData"> Whether this modifier should be stored in the save data </param>
        ModifierReference AddModifier(SerializedModifier modifier, bool storeInSaveData = true, string debugSource = null) => AddModifier(modifier.Modifier, storeInSaveData, debugSource);
    }
}
