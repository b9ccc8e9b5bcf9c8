using System.Collections.Generic;
using CardEngine;

namespace Battle
{
    // One monster of a plan: the monster card it plays and the characters it may play it on.
    public struct PlanStep
    {
        public PreviewCharacter monster;
        public MonsterCardDescriptor action;
        public List<PreviewCharacter> targets;
    }

    // A combination of monster actions, one step per monster (by monster index); it holds no move, BattleBrain evaluates it.
    public class Plan
    {
        private readonly PlanStep[] steps;
        private int nextStepIndex;

        public PlanStep[] Steps => steps;

        public Plan(int monstersCount)
        {
            steps = new PlanStep[monstersCount];
        }

        // A copy of the other plan whose next step goes to the given monster index.
        public Plan(Plan other, int monsterIndex)
        {
            steps = (PlanStep[])other.steps.Clone();
            nextStepIndex = monsterIndex;
        }

        public void AddStep(PlanStep step)
        {
            int index = nextStepIndex;
            if (index >= steps.Length)
            {
                // The plan is full: the step replaces the one of the same monster.
                index = System.Array.FindIndex(steps, s => s.monster == step.monster);
                if (index < 0)
                    return;
            }

            steps[index] = step;
            nextStepIndex = index + 1;
        }
    }
}
