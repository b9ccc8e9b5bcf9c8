/*
 * Holds preview settings: the battle turn phases to simulate and the simulation phase, which
 * starts as Invalid.
 */
using System.Collections.Generic;
using Battle;

namespace GameplayAttributes
{
    public class PreviewConfig
    {
        public List<TurnPhase> battlePhasesToSimulate;

        public TurnPhase simulationPhase = TurnPhase.Invalid;
    }
}
