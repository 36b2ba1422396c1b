/*
 * Drives a pressure opponent that repeats a fixed attack string at any distance while drifting
 * back and forth at random. Each call refills the movement queue when it is empty and lets two
 * special-attack reactions override it. It then re-plans the attack queue and ORs one entry from
 * each queue into the returned input.
 */
using UnityEngine;

namespace Footsies
{
    public class ArcadeSpammerAI : BattleAI
    {
        public ArcadeSpammerAI(BattleCore core) : base(core) { }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            if (moveQueue.Count == 0)
            {
                // One in four: 5 to 9 forward frames. One in four: 5 to 9 backward frames.
                // Otherwise 6 to 11 idle frames.
                int randNum = Random.Range(0, 4);

                if (randNum == 0) //forward dashing
                {
                    AddForwardInputQueue(
                        Random.Range(5, 10));
                }
                else if (randNum == 1) //back dashing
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

            if (moveQueue.Count > 0)
            {
                // Only the opponent's special attacks change the movement plan here, and the
                // pattern check stops a reaction from restarting every frame.
                if (fightState.isOpponentSpecialAttackPunishable == true)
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

                AIinput |= moveQueue.Dequeue();
            }

            // While the opponent is hit or blocking, the queued string is thrown away each frame.
            // The character attacks a hit opponent, and a blocking one only when its health is
            // gone.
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
                else
                {
                    // With no distance check, the default string fires anywhere: 2 attack frames
                    // and 24 to 27 idle frames, so a new string starts every 26 to 29 frames.
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(GetAttackInput()); //Attack

                    int Delay = Random.Range(24, 28);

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
