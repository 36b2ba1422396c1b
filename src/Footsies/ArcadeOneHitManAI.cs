/*
 * Holds the attack input on every frame and drops it for a single frame when the hold is long
 * enough and one of several fight-state triggers matches. In that frame it moves forward or stands
 * still. When the movement queue empties, movement is chosen from the predicted distance.
 * attackChargeCount carries the length of the current unbroken hold between calls, and
 * CanUseSpecialMove reads it before this frame's entries are sent.
 */
using UnityEngine;

namespace Footsies
{
    public class ArcadeOneHitManAI : BattleAI
    {
        /// <summary>
        /// Counts consecutive frames whose sent input included the attack bit; the first frame
        /// without it sets it back to 0.
        /// </summary>
        int attackChargeCount;

        public ArcadeOneHitManAI(BattleCore core) : base(core)
        {
            attackChargeCount = 0;
        }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            // One attack entry is queued and one dequeued per call, so the attack bit goes out
            // every frame unless a trigger below clears the queue.
            attackQueue.Enqueue(GetAttackInput());

            if (moveQueue.Count == 0)
            {
                // Thresholds are checked in order. For example, at predictedDistanceX 4.3 the
                // character walks back if the opponent is cornered (below 4.5) and walks forward
                // otherwise (above 4.2).
                if (fightState.predictedDistanceX < 2.5f)
                {
                    AddBackDash();
                }
                else if (fightState.predictedDistanceX < 3.2f ||
                    (fightState.isOpponentInCorner == true && fightState.predictedDistanceX < 4.5f))
                {
                    AddBackwardInputQueue(
                        Random.Range(10, 40));
                }
                else if (fightState.predictedDistanceX > 4.2f)
                {
                    AddForwardInputQueue(
                        Random.Range(10, 40));
                }
                else
                {
                    // Between the bands there is a one-in-four chance of 5 to 9 forward frames and
                    // a one-in-four chance of 5 to 9 backward frames. Otherwise the character
                    // idles for 6 to 11 frames.
                    int randNum = Random.Range(0, 4);

                    if (randNum == 0)
                    {
                        AddForwardInputQueue(
                            Random.Range(5, 10));
                    }
                    else if (randNum == 1)
                    {
                        AddBackwardInputQueue(
                            Random.Range(5, 10));
                    }
                    else
                    {
                        int Delay = Random.Range(6, 12);
                        for (int i = 0; i < Delay; i++)
                            moveQueue.Enqueue(0);
                    }
                }
            }

            // Each trigger replaces both queues with one frame whose attack entry is 0. That
            // breaks the hold and resets attackChargeCount, and the move entry is either forward
            // or nothing. Triggers are tried in order and the first match wins.
            if (CanUseSpecialMove(fightState))
            {
                if (fightState.isOpponentGuardBreak == true && fightState.predictedDistanceX < 2.2f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentSpecialAttackPunishable == true)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isNSpecial == true && fightState.isActionEnd == true && fightState.isOpponentNormalAttack == true)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentForwardDash == true)
                {
                    // A forward dash at 2.4 units or more still matches this branch but does
                    // nothing, so the later triggers are skipped that frame.
                    if (fightState.predictedDistanceX < 2.4f)
                    {
                        moveQueue.Clear();
                        attackQueue.Clear();

                        moveQueue.Enqueue(GetForwardInput());
                        attackQueue.Enqueue(0);
                    }
                }
                else if (fightState.isOpponentSpecialAttack == true && fightState.predictedDistanceX < 3.0f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentNormalAttack == true && fightState.predictedDistanceX < 2.6f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentInCorner == true && fightState.predictedDistanceX >= 3.775f && fightState.predictedDistanceX <= 3.785f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentInCorner == false && fightState.predictedDistanceX >= 3.75f && fightState.predictedDistanceX <= 3.765f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
            }

            if (moveQueue.Count > 0)
            {
                AIinput |= moveQueue.Dequeue();
            }

            if (attackQueue.Count > 0)
            {
                AIinput |= attackQueue.Dequeue();

                // The count is only touched when an attack entry is dequeued, which here is every
                // frame.
                if ((AIinput & InputManager.INPUT_ATTACK) > 0)
                {
                    attackChargeCount += 1;
                }
                else
                {
                    attackChargeCount = 0;
                }
            }

            return AIinput;
        }

        bool CanUseSpecialMove(FightState fightState)
        {
            // No trigger runs until the hold reaches Fighter.SPECIAL_ATTACK_HOLD_FRAME frames, and
            // then only while moving or at the end of an action.
            if (attackChargeCount >= Fighter.SPECIAL_ATTACK_HOLD_FRAME)
            {
                if (fightState.isMoving == true)
                {
                    return true;
                }
                else if (fightState.isActionEnd == true)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
