/*
 * Flags that choose heroes, monsters or both, and the policy for how a set of flags must match.
 */
using System;

namespace EVROLIN
{
	[Flags]
	public enum CharacterFilter
	{
		None    = 0,
		Hero    = 1 << 0,
		Monster = 1 << 1,
		All     = Hero | Monster
	}

	public enum MatchingPolicy
	{
		Any,
		All,
		ExactMatch
	}
}
