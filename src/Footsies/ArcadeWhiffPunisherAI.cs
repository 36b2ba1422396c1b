/*
 * Drives an opponent that holds a set spacing and attacks into the opponent's missed attacks.
 * Movement is re-planned only when its queue empties, and reactions to guard break and enemy
 * attacks take priority over distance-based walking. The attack queue is re-planned whenever the
 * opponent blocks or the queue runs dry. It uses a 2.6 to 3.2 unit window to punish attacks and
 * the AttackWait countdown for an occasional mid-range attack. One entry from each queue is ORed
 * into the result after both plans are made.
 */
using UnityEngine;

namespace Footsies
{
    public class ArcadeWhiffPunisherAI : BattleAI
    {
        /// <summary>
        /// Frames left before a mid-range attack. It only decreases on frames where the attack
        /// queue is empty and the distance is from 2.4 up to 3.2 with no higher-priority case, so
        /// time spent elsewhere does not advance it.
        /// </summary>
        int AttackWait;

        public ArcadeWhiffPunisherAI(BattleCore core) : base(core)
        {
            // The integer Random.Range excludes its top value, giving 120 to 299 frames.
            AttackWait = Random.Range(120, 300); // 2 ~ 5 seconds
        }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            // Reactions to the opponent are checked only when the
            // move queue is empty, so a long queued walk of up to 39 frames is not interrupted.
            if (moveQueue.Count == 0)
            {
                if (fightState.isGuardBreak == true)
                {
                    if (currentMovePattern != MovePatternID.BackDash)
                    {
                        moveQueue.Clear();
                        AddBackDash();
                    }
                }
                else if (fightState.isOpponentSpecialAttackPunishable == true)
                {
                    if (currentMovePattern != MovePatternID.NeutralMovement)
                    {
                        moveQueue.Clear();
                        AddNeutralMovement();
                    }
                }
                else if (fightState.isOpponentSpecialAttack == true)
                {
                    if (currentMovePattern != MovePatternID.FallBackBlock)
                    {
                        moveQueue.Clear();
                        AddFallBackBlock();
                    }
                }
                else if (fightState.isOpponentNormalAttack == true && fightState.distanceX < 2.6f)
                {
                    if (currentMovePattern != MovePatternID.FallBackBlock)
                    {
                        moveQueue.Clear();
                        AddFallBackBlock();
                    }
                }
                else if (fightState.predictedDistanceX < 2.8f)
                {
                    AddBackwardInputQueue(
                        Random.Range(10, 40));
                }
                else if (fightState.predictedDistanceX > 3.5f)
                {
                    AddForwardInputQueue(
                        Random.Range(5, 10));
                }
                else
                {
                    // One in four: 5 to 9 forward frames. One in four: 6 to 11 backward frames.
                    // Otherwise 8 to 14 idle frames.
                    int randNum = Random.Range(0, 4);

                    if (randNum == 0) //forward dashing
                    {
                        AddForwardInputQueue(
                            Random.Range(5, 10));
                    }
                    else if (randNum == 1) //back dashing
                    {
                        AddBackwardInputQueue(
                            Random.Range(6, 12));
                    }
                    else
                    {
                        int Delay = Random.Range(8, 15);

                        for (int i = 0; i < Delay; i++)
                            moveQueue.Enqueue(0);
                    }
                }
            }

            // A blocking opponent clears any queued string each frame, and attack is pressed only
            // if that opponent has no health left. No case handles an opponent being hit, so a
            // string already queued simply continues.
            if (fightState.isOpponentBlocking)
            {
                attackQueue.Clear();

                if (fightState.isOpponentNoHealth)
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                else
                    attackQueue.Enqueue(0);
            }
            else if (attackQueue.Count == 0)
            {
                // Guard-break string: 2 attack frames, 3 to 5 idle, 2 attack, 3 to 5 idle.
                if (fightState.isOpponentGuardBreak == true)
                {
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack

                    int Delay = Random.Range(3, 6);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);

                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack

                    Delay = Random.Range(3, 6);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentSpecialAttackPunishable == true && fightState.distanceX > 2.6f && fightState.distanceX < 3.2f)
                {
                    attackQueue.Enqueue(GetAttackInput()); //Attack //Punish Special
                    attackQueue.Enqueue(GetAttackInput()); //Attack //Punish Special

                    int Delay = Random.Range(4, 8);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);

                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                }
                else if (fightState.isOpponentSpecialAttack == true)
                {
                    int Delay = Random.Range(8, 16);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentNormalAttack == true && fightState.distanceX > 2.6f && fightState.distanceX < 3.2f)
                {
                    int Delay = Random.Range(8, 16);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);

                    attackQueue.Enqueue(GetAttackInput()); //Attack //Punish Normal
                    attackQueue.Enqueue(GetAttackInput()); //Attack //Punish Normal
                    
                    Delay = Random.Range(12, 24);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);

                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                }
                else if (fightState.distanceX < 2.4f)
                {
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack

                    int Delay = Random.Range(12, 15);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);
                }
                else if (fightState.distanceX < 3.2f)
                {
                    // Example: with AttackWait at 120, this branch must be reached on 120 frames
                    // before the two attack frames and 12 to 14 idle frames are queued. Every
                    // other visit queues one idle frame, so the countdown resumes on the next
                    // call.
                    AttackWait -= 1;

                    if (AttackWait <= 0)
                    {
                        AttackWait = Random.Range(120, 300);
                        attackQueue.Enqueue(GetAttackInput()); //Attack
                        attackQueue.Enqueue(GetAttackInput()); //Attack

                        int Delay = Random.Range(12, 15);

                        for (int i = 0; i < Delay; i++)
                            attackQueue.Enqueue(0);
                    }
                    else
                    {
                        attackQueue.Enqueue(0);
                    }
                }
                else
                {
                    // Beyond 3.2 units with nothing to react to, a single idle frame keeps the
                    // decision running every frame.
                    attackQueue.Enqueue(0);
                }
            }

            // Both queues are dequeued only after both plans are made, so a reaction chosen this
            // frame takes effect in this same frame.
            if (moveQueue.Count > 0)
            {
                AIinput |= moveQueue.Dequeue();
            }

            if (attackQueue.Count > 0)
            {
                AIinput |= attackQueue.Dequeue();
            }

            return AIinput;
        }
    }
}
