using EVROLIN.Navigation;

namespace CardEngine.CardEffect
{
    // A cell that a card's effect electrocutes, with the damage dealt there.
    public class ElectrocutionPreview
    {
        /// <summary>
        /// Plain data with no logic. The code that builds the preview fills both fields.
        /// </summary>
        public NavigationNode cell;
        public int damage;
    }
}
