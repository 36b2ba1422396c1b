/*
 * Produces one frame of AI input per call by OR-ing one entry from the movement queue with one
 * entry from the attack queue, so each queued entry lasts one call. When the movement queue is
 * empty, it steps forward and then idles if the opponent is in one of four parry-frame states
 * within that state's distance. Otherwise, if the opponent buffers a secret attack, it queues
 * backward, blank, backward. After its own parry, it waits a fixed number of blank frames before
 * attacking, and flagBAttack adds backward input to the attack that follows a standing parry.
 */
using UnityEngine;

namespace Footsies
{
    public class ArcadeParryGodAI : BattleAI
    {
        // For parry cancel
        private bool flagBAttack;

        public ArcadeParryGodAI(BattleCore core) : base(core)
        {
            flagBAttack = false;
        }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong toReturn = 0;
            if (moveQueue.Count == 0)
            {
                if (
                    (fightState.isOpponentNNormalParryFrame && fightState.distanceX <= 2.5f) ||
                        (fightState.isOpponentBNormalParryFrame && fightState.distanceX <= 2.4f) ||
                        (fightState.isOpponentNSpecialParryFrame && fightState.distanceX <= 3.1f) ||
                        (fightState.isOpponentBSpecialParryFrame && fightState.distanceX <= 2.5f)
                    )
                {
                    AddForwardInputQueue(1);
                    // Nine blank entries after the forward input keep the movement queue
                    // non-empty, so the parry checks above are not re-run during those frames.
                    for (int i = 0; i < 9; i++)
                    {
                        moveQueue.Enqueue(0);
                    }
                }
                else if (fightState.isOpponentBufferSecretAttack)
                {
                    moveQueue.Enqueue(GetBackwardInput());
                    moveQueue.Enqueue(0);
                    moveQueue.Enqueue(GetBackwardInput());
                }
            }

            if (moveQueue.Count > 0)
            {
                toReturn |= moveQueue.Dequeue();
            }

            if (fightState.isOpponentDamage)
            {
                // Clearing first makes the attack go out on this very frame instead of waiting
                // behind blanks queued earlier.
                attackQueue.Clear();
                attackQueue.Enqueue(GetAttackInput());
            }
            else if (fightState.isOpponentBlocking)
            {
                attackQueue.Clear();

                // A blocked opponent is attacked only when it has no health left; otherwise a
                // single blank entry is queued.
                if (fightState.isOpponentNoHealth)
                {
                    attackQueue.Enqueue(GetAttackInput());
                }
                else
                {
                    attackQueue.Enqueue(0);
                }
            }
            else if (attackQueue.Count == 0)
            {
                if (fightState.isParryStand)
                {
                    // A standing or crouching parry waits 33 blank frames before attacking, and a
                    // special parry waits 44; these are only queued once the attack queue has run
                    // dry.
                    for (int i = 0; i < 33; i++)
                    {
                        attackQueue.Enqueue(0);
                    }
                    attackQueue.Enqueue(GetAttackInput());

                    flagBAttack = true;
                }
                else if (fightState.isParryCrouch)
                {
                    for (int i = 0; i < 33; i++)
                    {
                        attackQueue.Enqueue(0);
                    }
                    attackQueue.Enqueue(GetAttackInput());
                }
                else if (fightState.isParrySpecial)
                {
                    for (int i = 0; i < 44; i++)
                    {
                        attackQueue.Enqueue(0);
                    }
                    attackQueue.Enqueue(GetAttackInput());
                }
            }

            if (attackQueue.Count > 0)
            {
                toReturn |= attackQueue.Dequeue();
                // The attack bit is tested on the combined word, after the movement entry has
                // already been ORed in.
                if (flagBAttack && ((toReturn & InputManager.INPUT_ATTACK) > 0))
                {
                    toReturn |= GetBackwardInput();

                    flagBAttack = false;
                }
            }

            return toReturn;
        }
    }
}
