/*
 * Names operations on a value; no behavior is defined here.
 */
namespace GameplayAttributes
{
    public enum ValueOperation
    {
        Add,
        Substract,
        Set,
        SetToBaseValue,
        AddPercentageOfBaseValue,
    }
}
