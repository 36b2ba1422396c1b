using System.Collections.Generic;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Named movement plans. The Add methods set the current one; it goes back to None once its
    /// frames have all been sent, so a later situation may start it again.
    /// </summary>
    public enum MovePatternID
    {
        None,
        NeutralMovement,
        FallBackBlock,
        BackDash,
    }

    /// <summary>
    /// Named attack plans, one per Add...Attack method; None once the attack queue has run out.
    /// </summary>
    public enum AttackPatternID
    {
        None,
        OneHitImmediateAttack,
        TwoHitImmediateAttack,
        DelaySpecialAttack,
        NoAttack,
        DashToSecretAttack,
        DoubleDashSecretAttack,
    }

    /// <summary>
    /// Computer control of player 2. Each game step getNextAIInput looks at both fighters and
    /// returns one input word (1 = left, 2 = right, 4 = attack, screen directions), normally the OR
    /// of one entry of moveQueue and one of attackQueue. This base class is itself the plain CPU
    /// opponent; in free training it is the training dummy that follows the auto block and
    /// recovery action options, and in the hit-confirm drill it guards about half of the
    /// opponent's attacks whatever the subclass sends. It runs outside the game state (never
    /// during rollback resimulation) and uses UnityEngine.Random like its subclasses.
    /// </summary>
    public class BattleAI
    {
        protected BattleCore core;
        protected Queue<ulong> moveQueue = new Queue<ulong>();
        protected Queue<ulong> attackQueue = new Queue<ulong>();
        protected MovePatternID currentMovePattern = MovePatternID.None;
        protected AttackPatternID currentAttackPattern = AttackPatternID.None;

        // Hit-confirm drill guard
        private bool wasOpponentNormalAttack;
        private bool isGuardingThisAttack;

        // Training dummy state
        private bool wasInStun;
        private bool wasOpponentAttack;
        private bool wasParryTiming;
        private TrainingOptions.AutoBlockType randomBlock;

        public BattleAI(BattleCore core)
        {
            this.core = core;
        }

        private Fighter self { get { return core != null ? core.fighter2 : null; } }
        private Fighter opponent { get { return core != null ? core.fighter1 : null; } }

        /// <summary>
        /// One frame of player 2 input. Sends nothing while the fighters do not exist.
        /// </summary>
        public ulong getNextAIInput()
        {
            Fighter me = self;
            Fighter other = opponent;
            if (me == null || other == null)
            {
                return 0;
            }

            if (moveQueue.Count == 0)
            {
                currentMovePattern = MovePatternID.None;
            }
            if (attackQueue.Count == 0)
            {
                currentAttackPattern = AttackPatternID.None;
            }

            ulong input = getNextAIInputInternal(new FightState(me, other));

            GameManager gm = Singleton<GameManager>.Instance;
            if (gm != null && gm.isVsHitConfirmCPU)
            {
                input |= GetHitConfirmGuard(other);
            }
            return input;
        }

        /// <summary>
        /// The hit-confirm drill needs blocked attacks as well as hits: a coin toss at the start of
        /// each of the opponent's normal attacks decides whether player 2 holds backward through it
        /// and the special that may follow.
        /// </summary>
        private ulong GetHitConfirmGuard(Fighter other)
        {
            bool normal = other.isNormalAttack;
            if (normal && !wasOpponentNormalAttack)
            {
                isGuardingThisAttack = Random.Range(0, 2) == 0;
            }
            wasOpponentNormalAttack = normal;

            return isGuardingThisAttack && other.isAttack ? GetBackwardInput() : 0;
        }

        /// <summary>
        /// The plain CPU: walks around the middle spacing, steps back to block attacks, pokes when
        /// close, follows a hit with the second press and punishes whiffs and recovering specials.
        /// </summary>
        protected virtual ulong getNextAIInputInternal(FightState fightState)
        {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm != null && gm.isVsFreeTraining)
            {
                return GetTrainingDummyInput(fightState, gm.trainingOptions);
            }

            ulong input = 0;

            if (moveQueue.Count == 0)
            {
                if (fightState.isGuardBreak)
                {
                    AddBackDash();
                }
                else if (fightState.predictedDistanceX > 3.4f)
                {
                    AddForwardInputQueue(Random.Range(5, 15));
                }
                else if (fightState.predictedDistanceX < 2.3f)
                {
                    AddBackwardInputQueue(Random.Range(5, 15));
                }
                else
                {
                    int judge = Random.Range(0, 3);
                    if (judge == 0)
                    {
                        AddForwardInputQueue(Random.Range(3, 10));
                    }
                    else if (judge == 1)
                    {
                        AddBackwardInputQueue(Random.Range(3, 10));
                    }
                    else
                    {
                        Enqueue(moveQueue, 0, Random.Range(5, 20));
                    }
                }
            }

            // Reactions replace the walk; the pattern check keeps them from restarting every frame.
            if (fightState.isOpponentSpecialAttackPunishable)
            {
                if (currentMovePattern != MovePatternID.NeutralMovement)
                {
                    moveQueue.Clear();
                    AddNeutralMovement();
                }
            }
            else if (!fightState.isGuardBreak &&
                (fightState.isOpponentSpecialAttack || (fightState.isOpponentNormalAttack && fightState.distanceX < 2.6f)))
            {
                if (currentMovePattern != MovePatternID.FallBackBlock)
                {
                    moveQueue.Clear();
                    AddFallBackBlock();
                }
            }

            input |= moveQueue.Dequeue();

            if (fightState.isOpponentDamage)
            {
                // The press after a normal that hit turns it into the special.
                attackQueue.Clear();
                attackQueue.Enqueue(GetAttackInput());
            }
            else if (fightState.isOpponentBlocking)
            {
                attackQueue.Clear();
                attackQueue.Enqueue(fightState.isOpponentNoHealth ? GetAttackInput() : 0);
            }
            else if (attackQueue.Count == 0)
            {
                if (fightState.isOpponentGuardBreak ||
                    (fightState.isOpponentSpecialAttackPunishable && fightState.distanceX < 3.2f))
                {
                    AddTwoHitImmediateAttack();
                }
                else if (fightState.isOpponentSpecialAttack)
                {
                    AddNoAttack();
                }
                else if (fightState.isOpponentNormalAttack && fightState.distanceX > 2.6f && fightState.distanceX < 3.2f)
                {
                    // Whiff punish: let the attack miss, then two presses.
                    Enqueue(attackQueue, 0, Random.Range(6, 12));
                    AddTwoHitImmediateAttack();
                }
                else if (fightState.distanceX < 2.5f && Random.Range(0, 3) != 0)
                {
                    AddOneHitImmediateAttack();
                }
                else
                {
                    AddNoAttack();
                }
            }

            if (attackQueue.Count > 0)
            {
                input |= attackQueue.Dequeue();
            }

            return input;
        }

        #region Inputs

        protected ulong GetAttackInput()
        {
            return InputManager.INPUT_ATTACK;
        }

        /// <summary>
        /// Towards the opponent by player 2's facing; player 2 starts on the right, facing left.
        /// </summary>
        protected ulong GetForwardInput()
        {
            Fighter me = self;
            bool faceRight = me != null && me.isFaceRight;
            return faceRight ? InputManager.INPUT_RIGHT : InputManager.INPUT_LEFT;
        }

        protected ulong GetBackwardInput()
        {
            Fighter me = self;
            bool faceRight = me != null && me.isFaceRight;
            return faceRight ? InputManager.INPUT_LEFT : InputManager.INPUT_RIGHT;
        }

        private static void Enqueue(Queue<ulong> queue, ulong input, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                queue.Enqueue(input);
            }
        }

        #endregion

        #region Movement patterns

        protected void AddForwardInputQueue(int frames)
        {
            Enqueue(moveQueue, GetForwardInput(), frames);
        }

        protected void AddBackwardInputQueue(int frames)
        {
            Enqueue(moveQueue, GetBackwardInput(), frames);
        }

        /// <summary>Stands still for a while, ready to punish.</summary>
        protected void AddNeutralMovement()
        {
            currentMovePattern = MovePatternID.NeutralMovement;
            Enqueue(moveQueue, 0, Random.Range(10, 20));
        }

        /// <summary>Steps back a little, which also guards.</summary>
        protected void AddFallBackBlock()
        {
            currentMovePattern = MovePatternID.FallBackBlock;
            AddBackwardInputQueue(Random.Range(15, 25));
        }

        /// <summary>
        /// Neutral, back, neutral, back (a double tap; the first neutral makes the first back a
        /// press even after walking back), then waits out the dash.
        /// </summary>
        protected void AddBackDash()
        {
            currentMovePattern = MovePatternID.BackDash;
            moveQueue.Enqueue(0);
            moveQueue.Enqueue(GetBackwardInput());
            moveQueue.Enqueue(0);
            moveQueue.Enqueue(GetBackwardInput());
            Enqueue(moveQueue, 0, GetActionLength(Fighter.ACTION_DASH_BACKWARD));
        }

        #endregion

        #region Attack patterns

        /// <summary>One press, then long enough without a press that no special follows.</summary>
        protected void AddOneHitImmediateAttack()
        {
            currentAttackPattern = AttackPatternID.OneHitImmediateAttack;
            Enqueue(attackQueue, GetAttackInput(), 2);
            Enqueue(attackQueue, 0, Random.Range(15, 25));
        }

        /// <summary>Two separate presses: the normal, then the special when the first contacts.</summary>
        protected void AddTwoHitImmediateAttack()
        {
            currentAttackPattern = AttackPatternID.TwoHitImmediateAttack;
            attackQueue.Enqueue(GetAttackInput());
            Enqueue(attackQueue, 0, Random.Range(5, 10));
            attackQueue.Enqueue(GetAttackInput());
            Enqueue(attackQueue, 0, Random.Range(5, 10));
        }

        /// <summary>A normal, then the second press late in its cancel window.</summary>
        protected void AddDelaySpecialAttack()
        {
            currentAttackPattern = AttackPatternID.DelaySpecialAttack;
            attackQueue.Enqueue(GetAttackInput());
            Enqueue(attackQueue, 0, Random.Range(10, 16));
            attackQueue.Enqueue(GetAttackInput());
            Enqueue(attackQueue, 0, Random.Range(8, 12));
        }

        protected void AddNoAttack()
        {
            currentAttackPattern = AttackPatternID.NoAttack;
            Enqueue(attackQueue, 0, Random.Range(10, 20));
        }

        /// <summary>A forward dash, then the secret command.</summary>
        protected void AddDashToSecretAttack()
        {
            currentAttackPattern = AttackPatternID.DashToSecretAttack;
            StartScript();
            AddDashStep();
            AddSecretCommandSteps();
        }

        protected void AddDoubleDashSecretAttack()
        {
            currentAttackPattern = AttackPatternID.DoubleDashSecretAttack;
            StartScript();
            AddDashStep();
            AddDashStep();
            AddSecretCommandSteps();
        }

        /// <summary>Scripts that mix movement and attack drop the planned walk and keep both queues in step.</summary>
        private void StartScript()
        {
            moveQueue.Clear();
            attackQueue.Clear();
        }

        private void AddStep(ulong move, ulong attack, int frames)
        {
            Enqueue(moveQueue, move, frames);
            Enqueue(attackQueue, attack, frames);
        }

        private void AddDashStep()
        {
            ulong forward = GetForwardInput();
            AddStep(0, 0, 1);
            AddStep(forward, 0, 1);
            AddStep(0, 0, 1);
            AddStep(forward, 0, 1);
            AddStep(0, 0, GetActionLength(Fighter.ACTION_DASH_FORWARD));
        }

        /// <summary>Attack, Attack, Forward, Attack, Attack: two-frame presses, two frames apart.</summary>
        private void AddSecretCommandSteps()
        {
            ulong forward = GetForwardInput();
            ulong attack = GetAttackInput();
            ulong[] moves = { 0, 0, forward, 0, 0 };
            ulong[] attacks = { attack, attack, 0, attack, attack };
            for (int i = 0; i < moves.Length; i++)
            {
                AddStep(moves[i], attacks[i], 2);
                AddStep(0, 0, 2);
            }
        }

        /// <summary>Frame count of one of player 2's actions, 15 when the data has no such action.</summary>
        private int GetActionLength(int actionID)
        {
            Fighter me = self;
            ActionData action;
            if (me != null && me.fighterData != null && me.fighterData.actions.TryGetValue(actionID, out action))
            {
                return Mathf.Max(1, action.frameCount);
            }
            return 15;
        }

        #endregion

        #region Training dummy

        /// <summary>
        /// Free training: stands still, guards or parries by the auto block option, and does the
        /// recovery action on the first frame it can act after a hit, block, guard break or parry. For the
        /// charge specials it keeps attack held so the charge is ready.
        /// </summary>
        private ulong GetTrainingDummyInput(FightState fightState, TrainingOptions options)
        {
            Fighter me = self;
            TrainingOptions.RecoveryActionType recovery = options.recoveryAction;
            bool holdCharge = recovery == TrainingOptions.RecoveryActionType.SPECIAL ||
                recovery == TrainingOptions.RecoveryActionType.UPPERCUT;

            bool inStun = me.isInHitStun || me.isParry || me.reserveDamageActionID != Fighter.NONE;
            if (wasInStun && !inStun && !me.isDead && recovery != TrainingOptions.RecoveryActionType.NONE)
            {
                StartScript();
                AddRecoveryAction(recovery);
            }
            wasInStun = inStun;

            if (moveQueue.Count > 0 || attackQueue.Count > 0)
            {
                ulong scripted = 0;
                if (moveQueue.Count > 0) scripted |= moveQueue.Dequeue();
                if (attackQueue.Count > 0) scripted |= attackQueue.Dequeue();
                return scripted;
            }

            ulong input = holdCharge ? GetAttackInput() : 0;

            bool opponentAttack = fightState.isOpponentNormalAttack || fightState.isOpponentSpecialAttack;
            TrainingOptions.AutoBlockType block = options.autoBlock;
            if (block == TrainingOptions.AutoBlockType.RANDOM)
            {
                // One choice per opponent attack: no guard, guard or parry.
                if (opponentAttack && !wasOpponentAttack)
                {
                    randomBlock = (TrainingOptions.AutoBlockType)Random.Range(0, 3);
                }
                block = opponentAttack ? randomBlock : TrainingOptions.AutoBlockType.OFF;
            }
            wasOpponentAttack = opponentAttack;

            bool parryTiming = fightState.isOpponentNNormalParryFrame || fightState.isOpponentBNormalParryFrame ||
                fightState.isOpponentNSpecialParryFrame || fightState.isOpponentBSpecialParryFrame;
            if (block == TrainingOptions.AutoBlockType.ON && opponentAttack)
            {
                input |= GetBackwardInput();
            }
            else if (block == TrainingOptions.AutoBlockType.PARRY && parryTiming && !wasParryTiming)
            {
                // A single forward frame opens the parry window without walking in.
                input |= GetForwardInput();
            }
            wasParryTiming = parryTiming;

            return input;
        }

        private void AddRecoveryAction(TrainingOptions.RecoveryActionType recovery)
        {
            if (recovery == TrainingOptions.RecoveryActionType.RANDOM)
            {
                recovery = (TrainingOptions.RecoveryActionType)Random.Range(
                    (int)TrainingOptions.RecoveryActionType.KICK, (int)TrainingOptions.RecoveryActionType.RANDOM);
                // A charge special needs the held charge, which RANDOM does not keep.
                if (recovery == TrainingOptions.RecoveryActionType.SPECIAL || recovery == TrainingOptions.RecoveryActionType.UPPERCUT)
                {
                    recovery = TrainingOptions.RecoveryActionType.KICK;
                }
            }

            switch (recovery)
            {
                case TrainingOptions.RecoveryActionType.KICK:
                    AddStep(0, GetAttackInput(), 2);
                    break;
                case TrainingOptions.RecoveryActionType.KNEE:
                    AddStep(GetForwardInput(), GetAttackInput(), 2);
                    break;
                case TrainingOptions.RecoveryActionType.SPECIAL:
                    AddStep(0, 0, 1);
                    break;
                case TrainingOptions.RecoveryActionType.UPPERCUT:
                    AddStep(GetForwardInput(), 0, 1);
                    break;
                case TrainingOptions.RecoveryActionType.FDASH:
                case TrainingOptions.RecoveryActionType.BDASH:
                    // Neutral first, so the first tap is a press even while guarding.
                    ulong direction = recovery == TrainingOptions.RecoveryActionType.FDASH ? GetForwardInput() : GetBackwardInput();
                    AddStep(0, 0, 1);
                    AddStep(direction, 0, 1);
                    AddStep(0, 0, 1);
                    AddStep(direction, 0, 1);
                    break;
                case TrainingOptions.RecoveryActionType.SECRET:
                    AddSecretCommandSteps();
                    break;
            }
        }

        #endregion
    }
}
