using EVROLIN.Navigation;

namespace CardEngine.CardEffect
{
    // A cell that a card's effect sets on fire, with the damage the fire deals there.
    public class FirePreview
    {
        /// <summary>
        /// Plain data with no logic. The code that builds the preview fills both fields.
        /// </summary>
        public NavigationNode cell;
        public int damage;
    }
}
