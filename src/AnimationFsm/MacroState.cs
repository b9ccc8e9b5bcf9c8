/*
 * Names the broad states of a character's animation state machine, plus bit flags so several of
 * them can be matched at once.
 */
using System;

namespace AnimationFsm
{
    public enum MacroState
    {
        None,
        Idle,
        Locomotion,
        Jumping,
        Action,
        Hit,
        Dodge,
        Death,
        Teleport
    }

    /// <summary>One flag per macro state (see AnimationStateMachineControllerBase.ConvertMacroStateToFlags).</summary>
    [Flags]
    public enum MacroStateFlags
    {
        /// <summary>
        /// Each flag is the bit 1 &lt;&lt; (MacroState value − 1); for example, Action (4) is 1
        /// &lt;&lt; 3 = 8.
        /// </summary>
        None       = 0,
        Idle       = 1 << 0,
        Locomotion = 1 << 1,
        Jumping    = 1 << 2,
        Action     = 1 << 3,
        Hit        = 1 << 4,
        Dodge      = 1 << 5,
        Death      = 1 << 6,
        Teleport   = 1 << 7
    }
}
