using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Both queue branches are empty, so its own choice is always 0. In the hit-confirm drill the
    /// base class still adds the hit-confirm guard.
    /// </summary>
    public class HitConfirmAI : BattleAI
    {
        public HitConfirmAI(BattleCore core) : base(core) { }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            if (moveQueue.Count > 0)
            {
            }
            else if (moveQueue.Count == 0)
            {
            }
            
            if (attackQueue.Count > 0)
            {
            }
            else if (attackQueue.Count == 0)
            {
            }

            return AIinput;
        }
    }
}
