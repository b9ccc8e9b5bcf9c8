/*
 * Empty base of popup parameters; subclasses add the fields their popup reads.
 */
using System;

namespace GameUI
{
    [Serializable]
    public class PopupParameters
    {
    }
}
