/*
 * Drives an AI that counts, in attackChargeCount, how many returned frames in a row carried the
 * attack bit. Once that run reaches Fighter.SPECIAL_ATTACK_HOLD_FRAME and the fighter is moving or
 * its action has ended, CanUseSpecialMove returns true and the attack logic switches to choices
 * that end the run. Each call first re-plans movement only when the movement queue is empty, using
 * the opponent's state and the predicted distance. It then rewrites or refills the attack queue
 * and finally ORs one entry from each queue into the returned input. SelectAttack fills the attack
 * queue by distance band with random odds when no more specific rule applies.
 */
using System;
using UnityEngine;

namespace Footsies
{
    public class ArcadeRollBackerAI : BattleAI
    {
        /// <summary>
        /// Run length of consecutive returned frames with the attack bit. A dequeued attack entry
        /// without that bit resets it to 0, and it keeps its value on frames where the attack queue
        /// was empty.
        /// </summary>
        private int attackChargeCount = default;

        public ArcadeRollBackerAI(BattleCore core) : base(core)
        {
            attackChargeCount = 0;
        }

        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong toReturn = 0;
            // The branches are tried in priority order and the first match wins; nothing below
            // runs again until the previous movement plan has fully played out.
            if (moveQueue.Count == 0)
            {
                if (fightState.isGuardBreak)
                {
                    // If BackDash is already the current pattern, nothing is queued, so this frame
                    // carries no movement input; the same guard applies to the other named
                    // patterns below.
                    if (currentMovePattern != MovePatternID.BackDash)
                    {
                        moveQueue.Clear();
                        AddBackDash();
                    }
                }
                else if (fightState.isOpponentSpecialAttackPunishable)
                {
                    if (currentMovePattern != MovePatternID.NeutralMovement)
                    {
                        moveQueue.Clear();
                        AddNeutralMovement();
                    }
                }
                else if (fightState.isOpponentSpecialAttack)
                {
                    // 少し下がってガードを選ぶ
                    if (currentMovePattern != MovePatternID.FallBackBlock)
                    {
                        moveQueue.Clear();
                        AddFallBackBlock();
                    }
                }
                else if (fightState.isOpponentNormalAttack && fightState.distanceX < 2.6f)
                {
                    //  少し下がってガード
                    if (currentMovePattern != MovePatternID.FallBackBlock)
                    {
                        moveQueue.Clear();
                        AddFallBackBlock();
                    }

                }
                else if (CanUseSpecialMove(fightState))
                {
                    // Unity's integer Random.Range excludes its upper bound, so the count passed
                    // here lies between 10 and 39.
                    AddBackwardInputQueue(UnityEngine.Random.Range(10, 40));
                    // Resetting the pattern lets the guarded patterns above be queued again the
                    // next time their condition holds.
                    currentMovePattern = MovePatternID.None;
                }
                else if (fightState.predictedDistanceX < 2.6f)
                {
                    AddBackwardInputQueue(UnityEngine.Random.Range(4, 10));
                    currentMovePattern = MovePatternID.None;
                }
                else if (fightState.predictedDistanceX > 4f)
                {
                    // このキャラの遠い間合い、前進が濃くなるようにする

                    AddForwardInputQueue(UnityEngine.Random.Range(4, 10));
                    currentMovePattern = MovePatternID.None;
                }
                else
                {
                    // 遠い間合いではないので、適当に進退する

                    int judge = UnityEngine.Random.Range(0, 3);

                    // Range(0, 3) gives 0, 1 or 2 with equal odds: forward, backward, or a wait of
                    // 2 to 7 blank entries.
                    if (judge == 0)
                    {
                        AddForwardInputQueue(UnityEngine.Random.Range(2, 8));
                    }
                    else if (judge == 1)
                    {
                        AddBackwardInputQueue(UnityEngine.Random.Range(2, 8));
                    }
                    else
                    {
                        // 進まず待つ
                        int frameCount = UnityEngine.Random.Range(2, 8);
                        for (int i = 0; i < frameCount; i++)
                        {
                            moveQueue.Enqueue(0);
                        }
                    }

                    currentMovePattern = MovePatternID.None;
                }
            }

            // The attack section runs on every call, unlike movement. Its first two branches
            // discard whatever was queued.
            if (fightState.isOpponentDamage)
            {
                attackQueue.Clear();

                // While a run of attack frames is in progress, a blank is sent instead, which ends
                // the run and resets attackChargeCount below. A fresh attack is pressed only when
                // no run is in progress.
                if (attackChargeCount > 0)
                {
                    attackQueue.Enqueue(0);
                }
                else
                {
                    attackQueue.Enqueue(GetAttackInput());
                }
            }
            else if (fightState.isOpponentBlocking)
            {
                attackQueue.Clear();

                // Against a block, an attack is pressed only when the opponent has no health left;
                // otherwise a blank frame goes out.
                if (fightState.isOpponentNoHealth)
                {
                    attackQueue.Enqueue(GetAttackInput());
                }
                else
                {
                    attackQueue.Enqueue(0);
                }
            }
            else if (CanUseSpecialMove(fightState))
            {
                // With a special move available, each matching branch clears both queues and
                // queues a forward or neutral movement entry plus a blank attack entry, so the run
                // of attack frames ends on this very frame.
                if (fightState.isOpponentGuardBreak && fightState.predictedDistanceX < 2.2f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentSpecialAttackPunishable)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isNSpecial && fightState.isActionEnd && fightState.isOpponentNormalAttack)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentForwardDash)
                {
                    // A forward dash at 2.4 or farther queues nothing, and because of the else-if
                    // chain, the later checks are skipped for this frame.
                    if (fightState.predictedDistanceX < 2.4f)
                    {
                        moveQueue.Clear();
                        attackQueue.Clear();

                        moveQueue.Enqueue(GetForwardInput());
                        attackQueue.Enqueue(0);
                    }

                }
                else if (fightState.isOpponentSpecialAttack && fightState.predictedDistanceX < 3)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentNormalAttack && fightState.predictedDistanceX < 2.6f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                else if (fightState.isOpponentInCorner && fightState.predictedDistanceX >= 3.775f && fightState.predictedDistanceX <= 3.785f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
                else if (!fightState.isOpponentInCorner && fightState.predictedDistanceX >= 3.75f && fightState.predictedDistanceX <= 3.765f)
                {
                    moveQueue.Clear();
                    attackQueue.Clear();

                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
            }
            else if (attackQueue.Count == 0)
            {
                // Two attack frames, 3 to 5 blanks, two more attack frames, then 3 to 5 blanks.
                // Each pair brings attackChargeCount to 2 before a blank resets it.
                if (fightState.isOpponentGuardBreak)
                {
                    attackQueue.Enqueue(GetAttackInput());
                    attackQueue.Enqueue(GetAttackInput());
                    int frameCount = UnityEngine.Random.Range(3, 6);
                    for (int i = 0; i < frameCount; i++)
                    {
                        attackQueue.Enqueue(0);
                    }

                    attackQueue.Enqueue(GetAttackInput());
                    attackQueue.Enqueue(GetAttackInput());
                    frameCount = UnityEngine.Random.Range(3, 6);
                    for (int i = 0; i < frameCount; i++)
                    {
                        attackQueue.Enqueue(0);
                    }
                }
                else if (fightState.isOpponentSpecialAttackPunishable && fightState.distanceX < 3.2f)
                {
                    // The leading blank delays the first attack by one frame. The rest is two
                    // attacks, 4 to 7 blanks, then two more attacks.
                    attackQueue.Enqueue(0);
                    attackQueue.Enqueue(GetAttackInput());
                    attackQueue.Enqueue(GetAttackInput());
                    int frameCount = UnityEngine.Random.Range(4, 8);
                    for (int i = 0; i < frameCount; i++)
                    {
                        attackQueue.Enqueue(0);
                    }

                    attackQueue.Enqueue(GetAttackInput());
                    attackQueue.Enqueue(GetAttackInput());
                }
                else if (fightState.isOpponentSpecialAttack)
                {
                    // A single blank keeps the attack queue non-empty for one frame, so no other
                    // attack plan is chosen during it.
                    attackQueue.Enqueue(0);

                }
                else if (fightState.isOpponentNormalAttack && fightState.distanceX > 2.6f && fightState.distanceX < 3.2f)
                {
                    // Waits 8 to 11 blank frames, then sends two attack frames.
                    int frameCount = UnityEngine.Random.Range(8, 12);
                    for (int i = 0; i < frameCount; i++)
                    {
                        attackQueue.Enqueue(0);
                    }

                    attackQueue.Enqueue(GetAttackInput());
                    attackQueue.Enqueue(GetAttackInput());
                }
                else
                {
                    // 技を選ぶ

                    SelectAttack(fightState);
                }
            }

            if (moveQueue.Count > 0)
            {
                // Movement and attack entries are combined with OR into one input word.
                toReturn |= moveQueue.Dequeue();
            }

            if (attackQueue.Count > 0)
            {
                toReturn |= attackQueue.Dequeue();
                if ((toReturn & InputManager.INPUT_ATTACK) > 0)
                {
                    attackChargeCount += 1;
                }
                else
                {
                    // On a frame without the attack bit, with a special move available and the
                    // distance strictly between 3.2 and 4.5, the whole output, movement included,
                    // is zeroed.
                    if (CanUseSpecialMove(fightState) && fightState.distanceX > 3.2f && fightState.distanceX < 4.5f)
                    {
                        toReturn = 0;
                    }

                    // Any dequeued attack entry without the attack bit ends the run.
                    attackChargeCount = 0;
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Needs both a long enough run and a fighter that is moving or has finished its action. A
        /// long enough run returns false while neither of those holds.
        /// </summary>
        private bool CanUseSpecialMove(FightState fightState)
        {
            if (attackChargeCount >= Fighter.SPECIAL_ATTACK_HOLD_FRAME)
            {
                if (fightState.isMoving)
                {
                    return true;
                }
                else if (fightState.isActionEnd)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called only when the attack queue is empty and no earlier rule applied. Secret-attack
        /// chances are tried first, then a ladder of distance bands from far to near, each of which
        /// returns after queuing.
        /// </summary>
        private void SelectAttack(FightState fightState)
        {
            if (fightState.isOpponentSpecialAttackPunishable && fightState.distanceX > 2.6f && fightState.distanceX < 3.2f)
            {
                attackQueue.Enqueue(GetAttackInput());
                attackQueue.Enqueue(GetAttackInput());
                int count = UnityEngine.Random.Range(4, 8);
                for (int i = 0; i < count; i++)
                {
                    attackQueue.Enqueue(0);
                }

                attackQueue.Enqueue(GetAttackInput());
                attackQueue.Enqueue(GetAttackInput());
            }
            else if (fightState.isOpponentSpecialAttack)
            {
                int count = UnityEngine.Random.Range(8, 16);
                for (int i = 0; i < count; i++)
                {
                    attackQueue.Enqueue(0);
                }
            }
            // 相手の通常技始動
            else if (fightState.isOpponentNormalAttack && fightState.distanceX > 2.6f && fightState.distanceX < 3.2f)
            {
                int count = UnityEngine.Random.Range(8, 16);
                for (int i = 0; i < count; i++)
                {
                    attackQueue.Enqueue(0);
                }

                attackQueue.Enqueue(GetAttackInput());
                attackQueue.Enqueue(GetAttackInput());

                count = UnityEngine.Random.Range(12, 24);
                for (int i = 0; i < count; i++)
                {
                    attackQueue.Enqueue(0);
                }

                attackQueue.Enqueue(GetAttackInput());
                attackQueue.Enqueue(GetAttackInput());
                return;
            }

            // 秘伝を持っている時
            if (fightState.hasSecretAttack && fightState.isMoving)
            {
                // If this band matches but the 1-in-10 roll fails, control falls through to the
                // distance ladder below.
                if (fightState.distanceX < 4.25f && fightState.distanceX > 3.75f)
                {
                    if (UnityEngine.Random.Range(0, 10) == 0)
                    {
                        //10% chance
                        AddDoubleDashSecretAttack();
                        return;
                    }
                }
                else if (fightState.distanceX < 3.25f && fightState.distanceX > 2.75f && UnityEngine.Random.Range(0, 5) == 0)
                {
                    //20% chance
                    AddDashToSecretAttack();
                    return;
                }
            }


            //   Early check state of opponent
            if (fightState.isOpponentDamage || fightState.isOpponentGuardBreak || fightState.isOpponentSpecialAttackPunishable)
            {
                if (fightState.distanceX < 2.6f)
                {
                    attackQueue.Enqueue(GetAttackInput());
                    int count = UnityEngine.Random.Range(5, 10);
                    for (int i = 0; i < count; i++)
                    {
                        attackQueue.Enqueue(0);
                    }
                    attackQueue.Enqueue(GetAttackInput());
                    count = UnityEngine.Random.Range(5, 10);
                    for (int i = 0; i < count; i++)
                    {
                        attackQueue.Enqueue(0);
                    }
                    currentAttackPattern = AttackPatternID.TwoHitImmediateAttack;
                    return;
                }
            }

            // 遠すぎて攻撃が当たらない場合
            if (fightState.distanceX > 4)
            {
                AddNoAttack();
                return;
            }
            // 遠い間合い
            else if (fightState.distanceX > 3)
            {
                //  近くなりそうなら2回攻撃
                if (fightState.isOpponentNormalAttack && fightState.distanceX < 3.2f)
                {
                    AddTwoHitImmediateAttack();
                    return;
                }

                // Range(0, 6) yields 0 to 5. Values 0 to 2 (one half) queue no attack, 3 or 4 (one
                // third) a single hit, and 5 (one sixth) a single hit in the corner or a delayed
                // special attack otherwise.
                int judge = UnityEngine.Random.Range(0, 6);
                if (judge <= 2)
                {
                    AddNoAttack();
                }
                else if (judge <= 4)
                {
                    AddOneHitImmediateAttack();
                }
                else if (fightState.isOpponentInCorner)
                {
                    AddOneHitImmediateAttack();
                }
                else
                {
                    AddDelaySpecialAttack();
                }

                return;
            }
            else if (fightState.distanceX > 2.5f)
            {
                // 少しの近距離

                if (UnityEngine.Random.Range(0, 3) == 0)
                {
                    AddNoAttack();
                }
                else
                {
                    AddOneHitImmediateAttack();
                }

                return;
            }
            else if (fightState.distanceX > 2)
            {
                // もう少しの近距離

                if (UnityEngine.Random.Range(0, 8) == 0)
                {
                    AddNoAttack();
                }
                else
                {
                    AddOneHitImmediateAttack();
                }

                return;
            }

            // 近距離
            AddOneHitImmediateAttack();
        }
    }
}
