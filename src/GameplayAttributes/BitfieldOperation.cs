/*
 * Operations for a bitfield change; their values are 0 to 2 in declaration order.
 */
namespace GameplayAttributes
{
    public enum BitfieldOperation
    {
        Add,
        Set,
        Remove,
    }
}
