/*
 * Drives a blocking opponent from two per-frame input queues, one for movement and one for
 * attacks, and returns the bitwise OR of one entry from each. The movement queue is refilled with
 * a random hop or pause when it is empty. It is then overwritten with a back dash, neutral
 * movement or fall-back block when the fight state calls for one. The attack queue is replaced
 * outright while the opponent is hit or blocking; otherwise it gets a new short string only once
 * it runs dry.
 */
using UnityEngine;

namespace Footsies
{
    public class ArcadeBlockerAI : BattleAI
    {
        public ArcadeBlockerAI(BattleCore core) : base(core) { }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            if (moveQueue.Count == 0)
            {
                // Unity's integer Random.Range excludes its upper bound. This is therefore a
                // one-in-five chance of 8 to 11 frames of forward input; otherwise the character
                // stands still for 20 to 39 frames.
                if (Random.Range(0, 5) == 0) //short hop
                {
                    AddForwardInputQueue(
                        Random.Range(8, 12));
                }
                else
                {
                    int Delay = Random.Range(20, 40);

                    for (int i = 0; i < Delay; i++)
                        moveQueue.Enqueue(0);
                }
            }

            if (moveQueue.Count > 0)
            {
                if (fightState.isGuardBreak == true)
                {
                    // Checking the current pattern lets a reaction play through, rather than
                    // restarting on every frame its condition stays true.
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
                else if (fightState.isOpponentNormalAttack == true && fightState.distanceX <= 2.5f)
                {
                    if (currentMovePattern != MovePatternID.FallBackBlock)
                    {
                        moveQueue.Clear();
                        AddFallBackBlock();
                    }
                }

                AIinput |= moveQueue.Dequeue();
            }

            // While the opponent is hit or blocking, any queued string is discarded and the
            // decision is remade each frame. The character keeps attacking a hit opponent, and
            // attacks a blocking one only when it has no health left.
            if (fightState.isOpponentDamage)
            {
                attackQueue.Clear();
                attackQueue.Enqueue(GetAttackInput()); //Attack
            }
            else if (fightState.isOpponentBlocking)
            {
                attackQueue.Clear();

                if (fightState.isOpponentNoHealth)
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                else
                    attackQueue.Enqueue(0);
            }
            else if (attackQueue.Count == 0)
            {
                // Guard-break string: 2 attack frames, 3 to 5 idle, 2 attack, 3 to 5 idle, which
                // is 10 to 14 frames before the next decision.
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
                else if (fightState.isOpponentSpecialAttackPunishable == true)
                {
                    AddTwoHitImmediateAttack();
                }
                else if (fightState.distanceX > 1.8f)
                {
                    // A single idle frame means the distance is checked again next frame.
                    attackQueue.Enqueue(0);
                }
                else
                {
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack

                    // Close-range string: 2 attack frames plus 12 to 14 idle frames, 14 to 16
                    // frames in all.
                    int Delay = Random.Range(12, 15);

                    for (int i = 0; i < Delay; i++)
                        attackQueue.Enqueue(0);
                }
            }

            if (attackQueue.Count > 0)
            {
                AIinput |= attackQueue.Dequeue();
            }

            return AIinput;
        }
    }
}
