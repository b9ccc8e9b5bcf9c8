namespace GameplayAttributes
{
    /// <summary>
    /// Something that holds an attributes component.
    /// </summary>
    public interface IAttributesProvider
    {
        /// <summary>
        /// Callers reach the component through this property rather than through the holder's own
        /// members.
        /// </summary>
        IAttributesComponent AttributesComponent { get; }
    }
}
