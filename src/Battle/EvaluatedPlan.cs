/*
 * Scores a monster plan by playing it on the preview characters. EvaluatePlan takes a pooled
 * instance and records every character's health and death state in a static list. It replays the
 * steps of an optional base plan, then evaluates the new plan's steps in permutation order. Each
 * step teleports a preview monster and applies its card at once, so later steps see the changed
 * board. The score compares health with the record by index, so allCharacters must keep its order
 * and count through the call. PrepareSmartStringArgs and PreviewEffect replay only the moves.
 */
using System.Collections;
using System.Collections.Generic;
using CardEngine;
using CardEngine.CardEffect;
using CardEngine.CardTarget;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;

namespace Battle
{
    // A monster's part of an evaluated plan: where it moves and, if it can, the card it plays on which targets.
    public class EvaluatedStep
    {
        /// <summary>
        /// The preview monster that this step moves and that plays the card.
        /// </summary>
        public PreviewCharacter Monster { get; set; }
        /// <summary>
        /// The card to play; set to null when no reachable cell lets the monster play it.
        /// </summary>
        public MonsterCardDescriptor Action { get; set; }
        /// <summary>
        /// The targets chosen from the plan step's candidates. Empty when the card is not played.
        /// </summary>
        public List<PreviewCharacter> targets;
        /// <summary>
        /// Nodes from the start cell to the end cell; Move uses only the last one. Null when the
        /// monster doesn't move.
        /// </summary>
        public List<NavigationNode> pathToTarget;
        public bool canPlayAction;
        /// <summary>
        /// Filled by PreviewEffect; null for a step that doesn't play its card.
        /// </summary>
        public EffectPreview EffectPreview { get; set; }
        /// <summary>
        /// Filled by PrepareSmartStringArgs; stays empty for a step that doesn't play its card.
        /// </summary>
        public Dictionary<string, string> SmartStringArgs { get; set; }
        // When it can't play: the distance left between the monster and its closest target.
        public float distanceToTarget;

        /// <summary>
        /// A shallow copy: the targets and pathToTarget lists stay shared with the original step.
        /// </summary>
        public EvaluatedStep Copy() => (EvaluatedStep)MemberwiseClone();
    }

    // A plan played on the battle preview, step by step in play order, and scored by its outcome.
    public class EvaluatedPlan : IEnumerable<EvaluatedStep>
    {
        /// <summary>
        /// Added on top of the health lost by a character that was alive before the plan and is
        /// dead after it.
        /// </summary>
        private const float killBonus = 50f;
        /// <summary>
        /// Added for each step that plays its card.
        /// </summary>
        private const float actionBonus = 1f;
        /// <summary>
        /// Paid per cell moved: a path of 4 nodes is 3 moves and costs 0.03.
        /// </summary>
        private const float moveCost = 0.01f;
        /// <summary>
        /// Paid per world unit left to the closest target by a step that doesn't play: 5 units cost
        /// 0.5.
        /// </summary>
        private const float distanceCost = 0.1f;

        /// <summary>
        /// Instances given back by ReturnToPool, reused by EvaluatePlan before a new one is made.
        /// </summary>
        private static readonly Stack<EvaluatedPlan> pool = new Stack<EvaluatedPlan>();
        /// <summary>
        /// Each character's health (life plus armor) and death state before the plan is played, in
        /// allCharacters order. It is refilled at each EvaluatePlan and read by ComputeScore.
        /// </summary>
        private static readonly List<(int health, bool dead)> healthBefore = new List<(int, bool)>();

        private readonly List<EvaluatedStep> steps = new List<EvaluatedStep>();

        public float Score { get; private set; }

        public static EvaluatedPlan EvaluatePlan(Plan plan, List<int> permutation,
            NavigationGridComponentBase navigationGrid, BattleManagerBase battleManager,
            List<PreviewCharacter> allCharacters, EvaluatedPlan basePlan = null)
        {
            // A pooled plan has an empty step list, because ReturnToPool cleared it.
            EvaluatedPlan result = pool.Count > 0 ? pool.Pop() : new EvaluatedPlan();

            // The record is taken before any step is replayed, so the base plan's damage also
            // counts in this score.
            healthBefore.Clear();
            foreach (PreviewCharacter character in allCharacters)
            {
                healthBefore.Add((Health(character), character.LifeComponent.IsDead()));
            }

            // The base plan's recorded moves and targets are replayed as they were, with no new
            // search. Its steps join the result, so they also earn the action bonus and pay the
            // move and distance costs.
            if (basePlan != null)
            {
                foreach (EvaluatedStep baseStep in basePlan.steps)
                {
                    EvaluatedStep step = baseStep.Copy();
                    Move(step);
                    if (step.canPlayAction)
                    {
                        step.Action.ApplyEffectsImmediate(step.Monster, ToTargetList(step.targets), battleManager, true);
                    }
                    result.steps.Add(step);
                }
            }

            PlanStep[] planSteps = plan.Steps;
            for (int i = 0; i < planSteps.Length; i++)
            {
                // The permutation maps play order to step index. For example, [2, 0, 1] plays step
                // 2 first. A null or short permutation falls back to the step's own index.
                int index = permutation != null && i < permutation.Count ? permutation[i] : i;
                // Indexes past the array and steps never filled (no monster) are skipped.
                if (index < planSteps.Length && planSteps[index].monster != null)
                {
                    result.steps.Add(EvaluateStep(planSteps[index], navigationGrid, battleManager));
                }
            }

            // Scored only after every step's effects have been applied.
            result.Score = result.ComputeScore(allCharacters);
            return result;
        }

        public void ReturnToPool()
        {
            // Cleared so the next EvaluatePlan that pops this instance starts from no steps and a
            // zero score.
            steps.Clear();
            Score = 0;
            pool.Push(this);
        }

        // Replays the plan on the synced preview and keeps the texts of each monster's card.
        public void PrepareSmartStringArgs(NavigationGridComponentBase navigationGrid, BattleManagerBase battleManager)
        {
            // Moves each monster to its end cell in play order, without applying effects, so each
            // card's texts are read from where its monster stands.
            foreach (EvaluatedStep step in steps)
            {
                Move(step);
                // A fresh dictionary on each call, so texts from an earlier call don't remain.
                step.SmartStringArgs = new Dictionary<string, string>();
                if (step.canPlayAction)
                {
                    step.Action.PrepareSmartStringArgs(step.SmartStringArgs, step.Monster, ToTargetList(step.targets), battleManager);
                }
            }
        }

        // Replays the plan on the synced preview and keeps the area each monster's card affects.
        public void PreviewEffect(NavigationGridComponentBase navigationGrid, BattleManagerBase battleManager)
        {
            // Like PrepareSmartStringArgs: moves in play order, applies no effect.
            foreach (EvaluatedStep step in steps)
            {
                Move(step);
                step.EffectPreview = step.canPlayAction
                    ? step.Action.PreviewEffectRange(step.Monster, ToTargetList(step.targets), battleManager)
                    : null;
            }
        }

        /// <summary>
        /// Enumerates the steps in play order, base plan steps first.
        /// </summary>
        public IEnumerator<EvaluatedStep> GetEnumerator() => steps.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Moves the monster to a cell of its movement range from which it can play its card (the nearest one),
        // and plays it there; else moves it toward its closest target.
        private static EvaluatedStep EvaluateStep(PlanStep planStep, NavigationGridComponentBase navigationGrid,
            BattleManagerBase battleManager)
        {
            PreviewCharacter monster = planStep.monster;
            MonsterCardDescriptor action = planStep.action;
            var step = new EvaluatedStep
            {
                Monster = monster,
                Action = action,
                targets = new List<PreviewCharacter>(),
            };

            // A dead monster neither moves nor plays: no path, canPlayAction false and distance 0,
            // so the step adds nothing to the score.
            if (monster.LifeComponent.IsDead())
            {
                return step;
            }

            NavigationNode start = monster.NavigationAnchor.CurrentCell;
            CellFlags walkableFlags = monster.NavigationContext.WalkableFlags;
            int movementRange = monster.AttributesComponent.GetCurrentValue(GlobalSettings.GameplayAttributes.movementRange);
            var anchorsToIgnore = new List<NavigationAnchorComponentBase> { monster.NavigationAnchor };
            // The monster's own anchor is ignored so its current cell doesn't block the fill. A
            // null result becomes an empty list.
            List<NavigationNode> reachableCells = navigationGrid.FloodFill(start, walkableFlags, movementRange, false, anchorsToIgnore)
                                                  ?? new List<NavigationNode>();
            if (!reachableCells.Contains(start))
            {
                // The start cell is put first when the fill left it out, so playing without moving
                // is tried first.
                reachableCells.Insert(0, start);
            }

            if (action != null && planStep.targets != null && action.CanUseCard(monster))
            {
                foreach (NavigationNode cell in reachableCells)
                {
                    // Cells where no living candidate passes the quick range check are skipped
                    // before the costlier teleport and target checks.
                    if (BattleBrain.useQuickDistancePruning && !AnyInQuickRange(action, cell, planStep.targets, monster.LeftHandWeapon))
                    {
                        continue;
                    }

                    // The preview monster is moved to each tested cell. If none works it stays on
                    // the last one tried, so PathTowardClosestTarget moves it back.
                    monster.TeleportToCell(cell);
                    CollectPlayableTargets(action, monster, planStep.targets, battleManager, step.targets);
                    if (step.targets.Count > 0)
                    {
                        step.canPlayAction = true;
                        // The path may use only reachable cells. If none is found, a two-node path
                        // from start to cell stands in for it.
                        step.pathToTarget = navigationGrid.FindPath(start, cell, walkableFlags, reachableCells, anchorsToIgnore)
                                            ?? new List<NavigationNode> { start, cell };
                        break;
                    }
                }
            }

            if (!step.canPlayAction)
            {
                // Without a playable cell the card is dropped, so replays and the score treat the
                // step as a move only.
                step.Action = null;
                step.pathToTarget = PathTowardClosestTarget(navigationGrid, monster, start, walkableFlags, movementRange,
                    anchorsToIgnore, planStep.targets);
            }

            // The monster ends on the last node of its path. Without a path it stays where the
            // search left it, which is the start cell after PathTowardClosestTarget.
            Move(step);
            if (step.canPlayAction)
            {
                // Applied at once, so later steps and the score see the changed health.
                action.ApplyEffectsImmediate(monster, ToTargetList(step.targets), battleManager, true);
            }
            else
            {
                PreviewCharacter closest = ClosestTarget(monster, planStep.targets);
                if (closest != null)
                {
                    // Measured after the move, in world units; ComputeScore charges distanceCost
                    // on it.
                    step.distanceToTarget = Vector3.Distance(monster.transform.position, closest.transform.position);
                }
            }

            return step;
        }

        /// <summary>
        /// True when a living candidate passes the card's quick range check from the cell with the
        /// monster's left hand weapon; false for an empty list.
        /// </summary>
        private static bool AnyInQuickRange(MonsterCardDescriptor action, NavigationNode cell, List<PreviewCharacter> targets, IWeapon weapon)
        {
            foreach (PreviewCharacter target in targets)
            {
                if (!target.LifeComponent.IsDead() && action.QuickRangeCheck(cell, target, weapon))
                {
                    return true;
                }
            }

            return false;
        }

        // A target selection card takes the first target it can be played on; other cards take all of them.
        private static void CollectPlayableTargets(MonsterCardDescriptor action, PreviewCharacter monster,
            List<PreviewCharacter> candidates, BattleManagerBase battleManager, List<PreviewCharacter> playableTargets)
        {
            // For example, with candidates [A dead, B, C] a target selection card takes [B], and
            // another card takes [B, C] when both pass.
            bool single = action.GetTargetType() == TargetType.TargetSelection;
            CardTargetContext targetContext = CardTargetContext.CreateMonsterContext(monster, action.CardUser, battleManager);
            foreach (PreviewCharacter candidate in candidates)
            {
                if (!candidate.LifeComponent.IsDead() && action.CanPlayCardOnTarget(targetContext, candidate))
                {
                    playableTargets.Add(candidate);
                    if (single)
                    {
                        break;
                    }
                }
            }

            // The context is released after the loop.
            CardTargetContext.ReleaseContext(targetContext);
        }

        private static List<NavigationNode> PathTowardClosestTarget(NavigationGridComponentBase navigationGrid,
            PreviewCharacter monster, NavigationNode start, CellFlags walkableFlags, int movementRange,
            List<NavigationAnchorComponentBase> anchorsToIgnore, List<PreviewCharacter> targets)
        {
            // The search in EvaluateStep may have left the monster on another cell, so distances
            // are measured from the start cell.
            monster.TeleportToCell(start);
            PreviewCharacter closest = ClosestTarget(monster, targets);
            List<NavigationNode> path = null;
            // A monster listed among its own targets is not walked toward.
            if (closest != null && closest != monster)
            {
                NavigationNode targetCell = closest.NavigationAnchor.CurrentCell;
                // The path ends on any cell next to the target's cell, not on the target's own
                // cell.
                path = navigationGrid.FindPathWithPredicate(start, cell => IsNeighboor(cell, targetCell), walkableFlags,
                    targetCell, -1, anchorsToIgnore);
            }

            // A path of fewer than 2 nodes holds no move (the monster may already stand next to
            // the target), so it is treated as no path.
            if (path == null || path.Count < 2)
            {
                return null;
            }

            if (path.Count > movementRange + 1)
            {
                // Keeps the start plus movementRange cells. With range 3, a 7-node path is cut to
                // 4 nodes: 3 moves.
                path.RemoveRange(movementRange + 1, path.Count - movementRange - 1);
            }

            return path;
        }

        /// <summary>
        /// The living target nearest in straight world distance; a tie keeps the earlier one. Null
        /// for a null list or when every target is dead.
        /// </summary>
        private static PreviewCharacter ClosestTarget(PreviewCharacter monster, List<PreviewCharacter> targets)
        {
            PreviewCharacter closest = null;
            float closestDistance = float.MaxValue;
            if (targets != null)
            {
                foreach (PreviewCharacter target in targets)
                {
                    float distance = Vector3.Distance(monster.transform.position, target.transform.position);
                    if (!target.LifeComponent.IsDead() && distance < closestDistance)
                    {
                        closest = target;
                        closestDistance = distance;
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// True when other is one of the cell's listed neighbours.
        /// </summary>
        private static bool IsNeighboor(NavigationNode cell, NavigationNode other)
        {
            for (int i = 0; i < cell.GetNeighboorsCount(); i++)
            {
                if (cell.GetNeighboor(i) == other)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Move(EvaluatedStep step)
        {
            if (step.pathToTarget != null && step.pathToTarget.Count > 0)
            {
                // Jumps straight to the last node; the nodes between are not visited.
                step.Monster.TeleportToCell(step.pathToTarget[step.pathToTarget.Count - 1]);
            }
        }

        private static TargetList ToTargetList(List<PreviewCharacter> characters)
        {
            // A new list on each call, one Target per character, in the same order.
            var targetList = new TargetList();
            foreach (PreviewCharacter character in characters)
            {
                targetList.targets.Add(new Target(character));
            }

            return targetList;
        }

        /// <summary>
        /// Armor counts like life, so armor lost lowers the score the same way as life lost.
        /// </summary>
        private static int Health(PreviewCharacter character) => character.LifeComponent.Life + character.LifeComponent.Armor;

        // Damage and kills dealt to heroes count for the plan, those taken by monsters against it;
        // each played card adds a little, each move and each cell left to a target when not playing costs a little.
        private float ComputeScore(List<PreviewCharacter> allCharacters)
        {
            // Character i is matched to healthBefore[i] from the same EvaluatePlan call.
            float score = 0;
            for (int i = 0; i < allCharacters.Count; i++)
            {
                PreviewCharacter character = allCharacters[i];
                (int health, bool dead) = healthBefore[i];
                // Positive when health was lost, negative when it was gained.
                float outcome = health - Health(character);
                // The bonus only counts a death caused during this plan, not one that happened
                // before it.
                if (!dead && character.LifeComponent.IsDead())
                {
                    outcome += killBonus;
                }

                // A hero losing 6 and dying adds 56. Any character that doesn't match the hero
                // filter counts the other way: a monster losing 3 subtracts 3.
                score += character.MatchFilter(CharacterFilter.Hero, MatchingPolicy.Any) ? outcome : -outcome;
            }

            foreach (EvaluatedStep step in steps)
            {
                if (step.canPlayAction)
                {
                    score += actionBonus;
                }

                if (step.pathToTarget != null)
                {
                    // A path of n nodes is n - 1 moves.
                    score -= moveCost * (step.pathToTarget.Count - 1);
                }

                // Playing steps keep the default distance of 0, so this only charges steps that
                // don't play.
                score -= distanceCost * step.distanceToTarget;
            }

            return score;
        }
    }
}
