using System;
using EVROLIN;
using EVROLIN.Navigation;
using UnityEngine;
using UnityEngine.Pool;

namespace CardEngine
{
	/// <summary>
	/// Main piece of information used when determining which character should be targeted.
	/// Does not need to designate a character on an effected tile.
	/// </summary>
	public class Target
	{
		public static Target nullTarget;
		
		public ICharacter character;
		public NavigationNode cell;

		public Target() { }
		
		public Target(Target target)
		{
			character = target.character;
			cell = target.cell;
		}
		
		public Target(ICharacter character)
		{
			this.character = character;
			// Takes the cell the character stands on at construction, so later moves do not update
			// this target.
			cell = character.NavigationAnchor.CurrentCell;
		}

		public Target(ICharacter character, NavigationNode cell)
		{
			this.character = character;
			this.cell = cell;
		}

		public Target(NavigationNode cell)
		{
			this.character = null;
			this.cell = cell;
		}

		public override bool Equals(object obj)
		{
			var target = obj as Target;
			if (target == null)
			{
				return false;
			}

			return Equals(character, target.character) && Equals(cell, target.cell);
		}

		public override int GetHashCode()
		{
			// Hashes the same two fields Equals compares, so changing either public field while
			// the target sits in a hash set breaks lookup.
			return HashCode.Combine(character, cell);
		}

		public override string ToString()
		{
			// Both branches read cell, so a null cell throws.
			if (character == null)
			{
				return $"[{cell.GridNodeID}]";
			}

			return $"[{character},{cell.GridNodeID}]";
		}
	}
}
