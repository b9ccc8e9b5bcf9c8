/*
 * Runtime float attribute that uses the generic value computation unchanged.
 */
namespace GameplayAttributes
{
    public class FloatRuntimeAttribute : ValueRuntimeAttribute<float>
    {
        public FloatRuntimeAttribute(AttributesComponent attributesComponent, FloatAttribute attribute, float baseValue) : base(attributesComponent, attribute, baseValue) { }
    }
}
