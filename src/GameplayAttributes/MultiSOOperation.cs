/*
 * Operations for a multi-SO change; their values are 0 to 4 in declaration order.
 */
namespace GameplayAttributes
{
    public enum MultiSOOperation
    {
        Add,
        AddIfNotExists,
        Set,
        Remove,
        RemoveAll,
    }
}
