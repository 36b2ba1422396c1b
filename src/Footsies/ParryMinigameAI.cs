/*
 * Holds attack nonstop and adds forward during the last 5 frames of a random 240 to 359 frame
 * countdown. It then sends nothing for one frame and restarts the countdown; a KO also restarts
 * it.
 */
using UnityEngine;

namespace Footsies
{
    public class ParryMinigameAI : BattleAI
    {
        int ToAttackFrame;

        public ParryMinigameAI(BattleCore core) : base(core)
        {
            ResetAttackTimer();
        }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            if (fightState.isKO == true)
                ResetAttackTimer();

            ulong AIinput = 0;

            ToAttackFrame -= 1;

            // Example: starting from 240, the character holds attack alone for 234 frames and
            // attack plus forward for 5, then sends no input on the reset frame.
            if (ToAttackFrame <= 0) // Reset
            {
                ResetAttackTimer();
            }
            else if (ToAttackFrame <= 5) // Wait for Super
            {
                AIinput |= GetAttackInput();
                AIinput |= GetForwardInput();
            }
            else // Wait to attack
            {
                AIinput |= GetAttackInput();
            }

            return AIinput;
        }

        void ResetAttackTimer()
        {
            ToAttackFrame = Random.Range(240, 360); // 4 ~ 6 seconds
        }
    }
}
