/*
 * Trigger data for a monster moving along a path. Init stores the monster and a reference to the
 * caller's path list, not a copy. CurrentNode has a public setter and is not set by Init.
 * ResetCore clears all three.
 */
using System.Collections.Generic;
using EVROLIN;
using EVROLIN.Navigation;

namespace CardEngine.CardEffect.Triggers
{
    public class OnMonsterMove : CardEffectTriggerBase
    {
        public ICharacter Monster { get; private set; }
        public List<NavigationNode> Path { get; private set; }
        public NavigationNode CurrentNode { get; set; }
        public OnMonsterMove Init(ICharacter monster, List<NavigationNode> path)
        {
            this.Monster = monster;
            this.Path = path;
            return this;
        }

        public override void ResetCore()
        {
            base.ResetCore();
            this.Monster = null;
            if (this.Path != null)
            {
                this.Path = null;
            }
            this.CurrentNode = default;
        }
    }
}
