/*
 * Holds an ordered, mutable list of Target entries and looks them up by whole target, character or
 * cell, returning an index or -1. The HasTarget variants and TryAddTarget match on cell alone, so
 * two entries on one cell count as duplicates even if their characters differ. A list can be
 * mapped onto a BattlePreview either in place or on a copy. TargetCandidates adds pick limits and
 * an optional area to this list.
 */
using System.Collections.Generic;
using System.Linq;
using Battle;
using EVROLIN;
using EVROLIN.Navigation;
using Sirenix.OdinInspector;
using UnityEngine.Pool;

namespace CardEngine
{
    public class TargetList
    {
        public List<Target> targets = new List<Target>();

        public TargetList()
        {
        }

        /// <summary>
        /// Copies the list but not the Target objects, so changing a field of an entry in the copy
        /// also changes it in the source.
        /// </summary>
        public TargetList(TargetList source)
        {
            targets = new List<Target>(source.targets);
        }

        public TargetList(Target target)
        {
            targets = new List<Target>{target};
        }

        public int Count => targets.Count;

        /// <summary>
        /// Ignores target.character; only the cell is compared.
        /// </summary>
        public bool HasTarget(Target target)
        {
            var nodeIndex = FindNavigationNode(target.cell);
            return nodeIndex >= 0;
        }

        /// <summary>
        /// Returns false and adds nothing when an entry with the same cell already exists.
        /// </summary>
        public bool TryAddTarget(Target target)
        {
            if (HasTarget(target) == false)
            {
                targets.Add(target);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the character's current cell, so a character that has moved since it was added
        /// will not be found here; FindCharacter matches by character instead.
        /// </summary>
        public bool HasTarget(ICharacter character)
        {
            var nodeIndex = FindNavigationNode(character.NavigationAnchor.CurrentCell);
            return nodeIndex >= 0;
        }

        public bool HasTarget(NavigationNode cell)
        {
            var nodeIndex = FindNavigationNode(cell);
            return nodeIndex >= 0;
        }

        public int FindCharacter(ICharacter character)
        {
            return targets.FindIndex(t => t.character == character);
        }

        public int FindNavigationNode(NavigationNode node)
        {
            return targets.FindIndex(t => t.cell == node);
        }

        /// <summary>
        /// Expands node into its underlying cells in a pooled list and returns the first target
        /// index, in list order, whose cell is any of them, or -1; the list goes back to the pool
        /// when the method exits.
        /// </summary>
        public int FindUnderlyingCell(NavigationNode node)
        {
            using var poolObject = CollectionPool<List<NavigationNode>, NavigationNode>.Get(out var cells);
            node.GetUnderlyingCells(cells);
            for (int index = 0; index < targets.Count; index++)
            {
                foreach (var cell in cells)
                {
                    if (cell == targets[index].cell)
                    {
                        return index;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Changes the Target objects in place, so any other list sharing those objects sees the
        /// new character and cell too.
        /// </summary>
        public static void ConvertTargetListToMentalRepresentation(TargetList targetList, BattlePreview mentalImage)
        {
            foreach (var t in targetList.targets)
            {
                if (t.character != null)
                {
                    t.character = t.character.MentalRepresentation;
                }

                // Cells equal to NavigationNode.invalid are left as they are; others are
                // reassigned through AssignToMyGrid by reference.
                if (t.cell != NavigationNode.invalid)
                {
                    mentalImage.AssignToMyGrid(ref t.cell);
                }
            }
        }
        /// <summary>
        /// Copies each Target first, so this list and its entries stay unchanged.
        /// </summary>
        public TargetList ConvertTargetListToMentalRepresentation(BattlePreview mentalImage)
        {
            var copy = new TargetList();
            copy.targets = new List<Target>(targets.Count);
            foreach (var t in targets)
            {
                copy.targets.Add(new Target(t));
            }
            ConvertTargetListToMentalRepresentation(copy, mentalImage);
            return copy;
        }

        /// <summary>
        /// Joins each Target's own text, giving for example "[[a,3],[5]]".
        /// </summary>
        public override string ToString()
        {
            return "[" + string.Join(",", targets) + "]";
        }
    }

    /// <summary>
    /// Use this to feed selected targets into the card effect. 
    /// Never cache this because the effect is often deferred.
    /// Always process immediately!
    /// </summary>
    public class TargetCandidates : TargetList
    {
        public int minNumberOfTargetToPick;
        public int maxNumberOfTargetToPick;
        public List<NavigationNode> targetArea;


        public TargetCandidates()
        {
        }

        /// <summary>
        /// Shares the source's list object instead of copying it, so adding or removing targets
        /// through either one affects both.
        /// </summary>
        public TargetCandidates(TargetList targetList, int minNumberOfTargetToPick, int maxNumberOfTargetToPick, List<NavigationNode> targetArea = null)
        {
            this.targets = targetList.targets;
            this.minNumberOfTargetToPick = minNumberOfTargetToPick;
            this.maxNumberOfTargetToPick = maxNumberOfTargetToPick;
            this.targetArea = targetArea;
        }
    }
}
