/*
 * How a card picks its targets: none, chosen, all, or in several steps.
 */
namespace CardEngine.CardTarget
{
    public enum TargetType
    {
        NoTarget,
        TargetSelection,
        AllTargets,
        MultiStep
    }
}
