/*
 * Holds an inclusive integer range and tests whether a value falls inside it and whether two
 * ranges overlap.
 */
using System;

namespace EVROLIN.WorldMap
{
    [Serializable]
    public struct ChallengeRange
    {
        public int minimum;
        public int maximum;

        public readonly bool IsValid() 
        {
            return maximum > 0;
        }

        public readonly bool IsInside(int value)
        {
            return value >= minimum && value <= maximum;
        }

        public readonly bool Overlap(ref ChallengeRange challengeRange)
        {
            if (IsInside(challengeRange.minimum) || IsInside(challengeRange.maximum))
            {
                return true;
            }

            // Covers the case where the other range strictly encloses this one, e.g. 1..10 against
            // 3..5, which the endpoint checks above cannot catch.
            if (challengeRange.minimum < minimum && challengeRange.maximum > maximum)
            {
                return true;
            }

            return false;
        }
    }
}
