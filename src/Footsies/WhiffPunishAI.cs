/*
 * Keeps near 2.6 to 2.7 units by re-planning short steps every frame. It fires a four-frame attack
 * string when a seconds-based timer expires within 3.2 units, or at once within 2.4. While attack
 * entries remain, they replace the movement entry instead of combining with it.
 */
using UnityEngine;

namespace Footsies
{
    public class WhiffPunishAI : BattleAI
    {
        /// <summary>
        /// Measured in seconds rather than frames: it is reduced by Time.deltaTime, and only within
        /// 3.2 units.
        /// </summary>
        float AttackTimer;

        public WhiffPunishAI(BattleCore core) : base(core)
        {
            AttackTimer = Random.Range(1.0f, 6.0f);
        }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            if (fightState.isOpponentNormalAttack == true)
            {
                moveQueue.Clear();
            }
            else if (fightState.distanceX > 2.7f) //covering space
            {
                moveQueue.Clear();
                AddForwardInputQueue(
                    Random.Range(2, 6));
            }
            else if (fightState.distanceX < 2.6f) //reset position
            {
                moveQueue.Clear();
                AddBackwardInputQueue(
                    Random.Range(2, 6));
            }
            else if (moveQueue.Count == 0)
            {
                // One in five: 2 to 4 forward frames. One in five: 2 to 4 backward frames.
                // Otherwise 10 to 29 idle frames.
                int randNum = Random.Range(0, 5);

                if (randNum == 0) //forward short hop
                {
                    AddForwardInputQueue(
                        Random.Range(2, 5));
                }
                else if (randNum == 1) //backward short hop
                {
                    AddBackwardInputQueue(
                        Random.Range(2, 5));
                }
                else
                {
                    int Delay = Random.Range(10, 30);

                    for (int i = 0; i < Delay; i++)
                        moveQueue.Enqueue(0);
                }
            }

            if (moveQueue.Count > 0)
            {
                AIinput |= moveQueue.Dequeue();
            }

            if (fightState.isOpponentDead == true)
            {
                ResetAttackTimer();
            }

            if (fightState.distanceX <= 3.2f)
                AttackTimer -= Time.deltaTime;

            if (AttackTimer <= 0 || fightState.distanceX <= 2.4f)
            {
                // Queuing only when empty prevents stacking strings. Inside 2.4 units the string
                // refires as soon as the previous four frames finish, despite the reset.
                if (attackQueue.Count == 0)
                {
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    attackQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                    attackQueue.Enqueue(GetAttackInput()); //Attack
                    ResetAttackTimer();
                }
            }

            if (attackQueue.Count > 0)
            {
                // The movement entry dequeued above is dropped, so the character does not walk
                // during the string.
                AIinput = 0; //clear AI input
                AIinput |= attackQueue.Dequeue();
            }

            return AIinput;
        }

        void ResetAttackTimer()
        {
            AttackTimer = Random.Range(3.0f, 8.0f);
        }
    }
}
