using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// One fighter inside a GameState. All state is integer: positions and velocities are fixed
    /// point (BattleCore.FIXED_POINT_SCALE = 1 unit), boxes come from the FighterData frame data,
    /// authored for a fighter facing right and mirrored when it faces left. Input words use screen
    /// directions (1 = left, 2 = right, 4 = attack); forward is towards the opponent.
    /// </summary>
    public class Fighter
    {
        #region Constants

        public const int ACTION_IDLE = 0;
        public const int ACTION_WALK_FORWARD = 1;
        public const int ACTION_WALK_BACKWARD = 2;
        public const int ACTION_DASH_FORWARD = 10;
        public const int ACTION_DASH_BACKWARD = 11;
        public const int ACTION_N_ATTACK = 100;
        public const int ACTION_B_ATTACK = 105;
        public const int ACTION_N_SPECIAL = 110;
        public const int ACTION_B_SPECIAL = 115;
        public const int ACTION_SECRET_ATTACK = 120;
        public const int ACTION_DAMAGE = 200;
        public const int ACTION_GUARD = 301;
        public const int ACTION_GUARD_CROUCH = 305;
        public const int ACTION_GUARD_SPECIAL = 306;
        public const int ACTION_GUARD_BREAK = 310;
        public const int ACTION_PARRY_STAND = 321;
        public const int ACTION_PARRY_CROUCH = 325;
        public const int ACTION_PARRY_SPECIAL = 326;
        public const int ACTION_DEAD = 500;
        public const int ACTION_WIN = 510;

        public const int NONE = -1;
        /// <summary>Half a second: the five presses of the secret command fall within it.</summary>
        public const int INPUT_HISTORY_NUM = 30;
        /// <summary>The secret command's presses (Attack, Attack, Forward, Attack, Attack), as GetCommandPresses writes them.</summary>
        public const string SECRET_COMMAND = "AAFAA";
        /// <summary>Consecutive frames of held attack that make a charge special (1 second).</summary>
        public const int SPECIAL_ATTACK_HOLD_FRAME = 60;
        /// <summary>Frames within which a second tap of the same direction makes a dash.</summary>
        public const int DASH_TAP_WINDOW = 10;
        /// <summary>A forward press in neutral opens the parry window for this many frames...</summary>
        public const int PARRY_WINDOW_FRAME = 8;
        /// <summary>...and no new window can open until this many frames have passed.</summary>
        public const int PARRY_FORBID_FRAME = 30;
        /// <summary>Training setting: guard health at or above this never runs out.</summary>
        public const int INFINITE_GUARD_HEALTH = 4;

        #endregion

        #region State (all of it is saved by Write and restored by Read)

        public int positionX { get; private set; }
        public int velocityX { get; private set; }
        public bool isFaceRight { get; private set; }

        public int currentActionID { get; private set; }
        public int currentActionFrame { get; private set; }
        public int currentActionFrameCount { get; private set; }
        public int bufferActionID { get; private set; } = NONE;

        public int reserveDamageActionID { get; private set; } = NONE;
        public int reservedActionFrameCount { get; private set; }

        public int vitalHealth { get; private set; }
        public int guardHealth { get; private set; }
        public int maxGuardHealth { get; private set; }

        public int parryOnFrame { get; private set; }
        public int parryForbidFrame { get; private set; }

        /// <summary>How many times the current action has connected (limited by AttackData.numberOfHit).</summary>
        public int currentActionHitCount { get; private set; }
        /// <summary>The current attack hit, was blocked or was parried.</summary>
        public bool isAttackContacted { get; private set; }
        /// <summary>The current attack hit (damage or guard break).</summary>
        public bool isAttackHit { get; private set; }

        public bool isHitConfirmAttackPressed { get; private set; }
        public int currentHitConfirmFrame { get; private set; }
        private bool isHitConfirmCounting;
        private int hitConfirmCounter;

        /// <summary>Consecutive frames attack has been held.</summary>
        public int attackHoldFrame { get; private set; }
        private int forwardTapTimer;
        private int backwardTapTimer;

        public bool isDead { get; private set; }
        private bool isDeadRequested;

        /// <summary>Input history, newest first (index 0 is this frame).</summary>
        private readonly InputData[] inputHistory = new InputData[INPUT_HISTORY_NUM];

        #endregion

        public FighterData fighterData { get; private set; }

        public Fighter()
        {
            for (int i = 0; i < INPUT_HISTORY_NUM; i++)
            {
                inputHistory[i] = new InputData();
            }
        }

        #region Properties read by BattleCore, the AIs and the UI

        public Vector2Int position { get { return new Vector2Int(positionX, 0); } }
        public ulong currentInput { get { return inputHistory[0].input; } }
        public ulong previousInput { get { return inputHistory[1].input; } }
        public InputData GetInputHistory(int framesAgo) { return inputHistory[framesAgo].ShallowCopy(); }

        public bool isLeftPressed { get { return (currentInput & InputManager.INPUT_LEFT) != 0; } }
        public bool isRightPressed { get { return (currentInput & InputManager.INPUT_RIGHT) != 0; } }
        public bool isAttackPressed { get { return (currentInput & InputManager.INPUT_ATTACK) != 0; } }
        public bool isForwardPressed { get { return IsForward(currentInput); } }
        public bool isBackwardPressed { get { return IsBackward(currentInput); } }
        public float specialAttackHoldRate { get { return Mathf.Min(1f, attackHoldFrame / (float)SPECIAL_ATTACK_HOLD_FRAME); } }
        public bool isSpecialAttackReady { get { return attackHoldFrame >= SPECIAL_ATTACK_HOLD_FRAME; } }

        public bool isAlwaysCancelable { get { ActionData a = currentAction; return a != null && a.alwaysCancelable; } }
        public bool isNeutral { get { return currentActionID == ACTION_IDLE || currentActionID == ACTION_WALK_FORWARD || currentActionID == ACTION_WALK_BACKWARD; } }
        public bool isMoving { get { return currentActionID == ACTION_WALK_FORWARD || currentActionID == ACTION_WALK_BACKWARD; } }
        public bool isDash { get { return currentActionID == ACTION_DASH_FORWARD || currentActionID == ACTION_DASH_BACKWARD; } }
        public bool isNormalAttack { get { return currentActionID == ACTION_N_ATTACK || currentActionID == ACTION_B_ATTACK; } }
        public bool isSpecialAttack { get { return currentActionID == ACTION_N_SPECIAL || currentActionID == ACTION_B_SPECIAL || currentActionID == ACTION_SECRET_ATTACK; } }
        /// <summary>The fighter data has the secret attack.</summary>
        public bool hasSecretAttack { get { return GetAction(ACTION_SECRET_ATTACK) != null; } }
        /// <summary>The secret attack started on this frame.</summary>
        public bool isSecretAttackStart { get { return currentActionID == ACTION_SECRET_ATTACK && currentActionFrame == 0; } }
        public bool isAttack { get { return isNormalAttack || isSpecialAttack; } }
        public bool isDamage { get { return currentActionID == ACTION_DAMAGE; } }
        public bool isGuard { get { return currentActionID == ACTION_GUARD || currentActionID == ACTION_GUARD_CROUCH || currentActionID == ACTION_GUARD_SPECIAL; } }
        public bool isGuardBreak { get { return currentActionID == ACTION_GUARD_BREAK; } }
        public bool isParry { get { return currentActionID == ACTION_PARRY_STAND || currentActionID == ACTION_PARRY_CROUCH || currentActionID == ACTION_PARRY_SPECIAL; } }
        /// <summary>Hit stun, block stun or guard-break stun.</summary>
        public bool isInHitStun { get { return isDamage || isGuard || isGuardBreak; } }
        /// <summary>The current (non-looping) action has reached its last frame, or the fighter is in neutral.</summary>
        public bool isActionEnd { get { return isAlwaysCancelable || currentActionFrame >= currentActionFrameCount - 1; } }
        /// <summary>The current attack has a hitbox on some frame after the current one (startup or active).</summary>
        public bool isAttackActiveOrStartup { get { return GetLastHitboxFrame() >= currentActionFrame; } }
        /// <summary>An attack past its last hitbox frame: recovering and punishable.</summary>
        public bool isAttackRecovery { get { return isAttack && GetLastHitboxFrame() < currentActionFrame; } }
        public bool isGuardHealthInfinite { get { return maxGuardHealth >= INFINITE_GUARD_HEALTH; } }
        /// <summary>The action's status data marks the current frame counterHit: a hit now is a counter hit.</summary>
        public bool isCounterHitFrame { get { ActionData a = currentAction; return a != null && a.status != null && a.status.Exists(s => s.counterHit && InRange(s, currentActionFrame)); } }

        public ActionData currentAction { get { return GetAction(currentActionID); } }

        #endregion

        /// <summary>
        /// The drills end a failed attempt with this: this fighter dies on the next update and the
        /// round goes to KO.
        /// </summary>
        public void RequestHitConfirmDead()
        {
            isDeadRequested = true;
        }

        #region Round setup (called by GameState)

        /// <summary>Full reset for a new round: position, facing, health, action and input history.</summary>
        public void SetupRound(FighterData data, int startX, bool faceRight, int guardHealthMax)
        {
            fighterData = data;
            positionX = startX;
            velocityX = 0;
            isFaceRight = faceRight;
            vitalHealth = data.startVitalHealth;
            maxGuardHealth = guardHealthMax;
            guardHealth = guardHealthMax;
            parryOnFrame = 0;
            parryForbidFrame = 0;
            isHitConfirmAttackPressed = false;
            currentHitConfirmFrame = 0;
            isHitConfirmCounting = false;
            hitConfirmCounter = 0;
            attackHoldFrame = 0;
            forwardTapTimer = 0;
            backwardTapTimer = 0;
            isDead = false;
            isDeadRequested = false;
            reserveDamageActionID = NONE;
            reservedActionFrameCount = 0;
            foreach (InputData input in inputHistory)
            {
                input.input = 0;
                input.isIntro = false;
            }
            ChangeAction(ACTION_IDLE);
        }

        public void SetFighterData(FighterData data)
        {
            fighterData = data;
        }

        /// <summary>A new shield count (training option) applies at once, with full shields.</summary>
        public void SetMaxGuardHealth(int max)
        {
            if (max != maxGuardHealth)
            {
                maxGuardHealth = max;
                guardHealth = max;
            }
        }

        #endregion

        #region Per-frame steps (called by GameState in this order)

        /// <summary>Records the input word and updates hold, tap and parry counters.</summary>
        public void UpdateInput(ulong input, bool isIntro, bool canControl)
        {
            for (int i = INPUT_HISTORY_NUM - 1; i > 0; i--)
            {
                inputHistory[i].input = inputHistory[i - 1].input;
                inputHistory[i].isIntro = inputHistory[i - 1].isIntro;
            }
            inputHistory[0].input = input & 0xff;
            inputHistory[0].isIntro = isIntro;

            if (parryOnFrame > 0) parryOnFrame--;
            if (parryForbidFrame > 0) parryForbidFrame--;
            if (forwardTapTimer > 0) forwardTapTimer--;
            if (backwardTapTimer > 0) backwardTapTimer--;
            if (isHitConfirmCounting) hitConfirmCounter++;

            if (IsAttackPress())
            {
                if (isHitConfirmCounting)
                {
                    // Recorded even when the press is too late to cancel.
                    currentHitConfirmFrame = hitConfirmCounter;
                    isHitConfirmAttackPressed = true;
                    isHitConfirmCounting = false;
                }
            }

            if (canControl && IsForwardPress() && parryForbidFrame == 0 && isNeutral && !isDead)
            {
                parryOnFrame = PARRY_WINDOW_FRAME;
                parryForbidFrame = PARRY_FORBID_FRAME;
            }
        }

        /// <summary>
        /// Starts a reserved reaction, or turns the input into an action request and carries it
        /// out when the current action allows it, or advances the frame.
        /// </summary>
        public void UpdateAction(bool canControl)
        {
            int request = canControl && !isDead ? GetRequestedAction() : ACTION_IDLE;

            // Charge counter: after the request, so the release frame still sees the full hold.
            attackHoldFrame = (currentInput & InputManager.INPUT_ATTACK) != 0 ? attackHoldFrame + 1 : 0;

            if (reserveDamageActionID != NONE)
            {
                ChangeAction(reserveDamageActionID, reservedActionFrameCount);
                reserveDamageActionID = NONE;
                reservedActionFrameCount = 0;
                return;
            }

            if (isDead)
            {
                AdvanceFrame(ACTION_DEAD);
                return;
            }

            ActionData action = currentAction;
            if (action == null)
            {
                ChangeAction(ACTION_IDLE);
                return;
            }

            if (action.alwaysCancelable)
            {
                if (request != currentActionID)
                {
                    ChangeAction(request);
                    return;
                }
            }
            else if (request != ACTION_IDLE && request != currentActionID)
            {
                CancelData cancel = FindCancel(action, request);
                if (cancel != null)
                {
                    if (cancel.execute)
                    {
                        ChangeAction(request);
                        return;
                    }
                    if (cancel.buffer)
                    {
                        bufferActionID = request;
                    }
                }
            }

            if (bufferActionID != NONE)
            {
                CancelData cancel = FindCancel(action, bufferActionID);
                if (cancel != null && cancel.execute)
                {
                    ChangeAction(bufferActionID);
                    return;
                }
            }

            // At the end of a one-shot action, go straight into what the input asks for.
            AdvanceFrame(canControl ? (bufferActionID != NONE ? bufferActionID : request) : ACTION_IDLE);
        }

        /// <summary>Moves by the current frame's velocity, signed by facing.</summary>
        public void ApplyMovement()
        {
            velocityX = 0;
            ActionData action = currentAction;
            if (action != null && action.movements != null)
            {
                foreach (MovementData movement in action.movements)
                {
                    if (InRange(movement, currentActionFrame))
                    {
                        velocityX = isFaceRight ? movement.velocity_x_int : -movement.velocity_x_int;
                        break;
                    }
                }
            }
            positionX += velocityX;
        }

        public void SetPositionX(int x)
        {
            positionX = x;
        }

        public void SetFacing(bool faceRight)
        {
            isFaceRight = faceRight;
        }

        /// <summary>
        /// Dies when vital health is gone, or during Fight when a drill asked for it (a request made
        /// in another round state waits for Fight). Returns true on the frame it dies.
        /// </summary>
        public bool UpdateDeath(bool isFight)
        {
            if (isDeadRequested && isFight)
            {
                isDeadRequested = false;
                vitalHealth = 0;
            }
            if (!isDead && vitalHealth <= 0)
            {
                isDead = true;
                reserveDamageActionID = NONE;
                reservedActionFrameCount = 0;
                bufferActionID = NONE;
                ChangeAction(ACTION_DEAD);
                return true;
            }
            return false;
        }

        /// <summary>The round winner strikes the win pose.</summary>
        public void SetWinPose()
        {
            if (!isDead && GetAction(ACTION_WIN) != null)
            {
                reserveDamageActionID = NONE;
                ChangeAction(ACTION_WIN);
            }
        }

        #endregion

        #region Hits (called by GameState)

        /// <summary>The first hitbox of this frame that may still connect, with its attack, or false.</summary>
        public bool GetActiveHitbox(out HitboxData hitbox, out AttackData attack)
        {
            hitbox = null;
            attack = null;
            ActionData action = currentAction;
            if (action == null || action.hitboxes == null || isDead)
            {
                return false;
            }
            foreach (HitboxData box in action.hitboxes)
            {
                if (box.proximity || !InRange(box, currentActionFrame))
                {
                    continue;
                }
                AttackData data;
                if (!fighterData.attackData.TryGetValue(box.attackID, out data))
                {
                    continue;
                }
                if (currentActionHitCount >= Mathf.Max(1, data.numberOfHit))
                {
                    return false;
                }
                hitbox = box;
                attack = data;
                return true;
            }
            return false;
        }

        /// <summary>Every hurtbox of this frame in world coordinates.</summary>
        public List<RectInt> GetHurtboxes()
        {
            List<RectInt> boxes = new List<RectInt>();
            ActionData action = currentAction;
            if (action == null || action.hurtboxes == null)
            {
                return boxes;
            }
            foreach (HurtboxData box in action.hurtboxes)
            {
                if (InRange(box, currentActionFrame))
                {
                    boxes.Add(ToWorld(box.useBaseRect ? fighterData.baseHurtbox : box.rectInt));
                }
            }
            return boxes;
        }

        /// <summary>This frame's pushbox in world coordinates (the base pushbox when no entry covers the frame).</summary>
        public RectInt GetPushbox()
        {
            ActionData action = currentAction;
            if (action != null && action.pushboxes != null)
            {
                foreach (PushboxData box in action.pushboxes)
                {
                    if (InRange(box, currentActionFrame))
                    {
                        return ToWorld(box.useBaseRect ? fighterData.basePushbox : box.rectInt);
                    }
                }
            }
            return ToWorld(fighterData.basePushbox);
        }

        public RectInt ToWorld(RectInt local)
        {
            int x = isFaceRight ? positionX + local.x : positionX - local.x - local.width;
            return new RectInt(x, local.y, local.width, local.height);
        }

        /// <summary>Holding backward in a state that may guard.</summary>
        public bool CanGuard()
        {
            if (isDead || !isBackwardPressed)
            {
                return false;
            }
            return isNeutral || isGuard;
        }

        /// <summary>The attacker's side of a connection.</summary>
        public void OnAttackContact(bool isHit)
        {
            currentActionHitCount++;
            isAttackContacted = true;
            if (isHit)
            {
                isAttackHit = true;
                if (isNormalAttack)
                {
                    // Hit confirm: count frames from this hit to the next attack press.
                    isHitConfirmCounting = true;
                    hitConfirmCounter = 0;
                    currentHitConfirmFrame = 0;
                    isHitConfirmAttackPressed = false;
                }
            }
        }

        /// <summary>The defender's side: reserve the reaction, pay the health costs. Returns the outcome.</summary>
        public DamageResult OnAttacked(AttackData attack)
        {
            if (parryOnFrame > 0 && !attack.isUnblockable)
            {
                parryOnFrame = 0;
                // The parrier plays its parry action (data length, cancelable into attacks); the
                // attacker takes parryStunFrame (see OnParried).
                Reserve(attack.parryActionID > 0 ? attack.parryActionID : ACTION_PARRY_STAND, 0);
                return DamageResult.Parry;
            }
            if (CanGuard() && !attack.isUnblockable)
            {
                if (isGuardHealthInfinite || guardHealth > 0)
                {
                    if (!isGuardHealthInfinite)
                    {
                        guardHealth = Mathf.Max(0, guardHealth - attack.guardHealthDamage);
                    }
                    Reserve(attack.guardActionID > 0 ? attack.guardActionID : ACTION_GUARD, attack.guardStunFrame);
                    return DamageResult.Guard;
                }
                // No shields left: the guard breaks, and the shields come back for afterwards.
                guardHealth = maxGuardHealth;
                Reserve(ACTION_GUARD_BREAK, attack.guardBreakStunFrame);
                return DamageResult.GuardBreak;
            }
            vitalHealth -= attack.vitalHealthDamage;
            Reserve(attack.damageActionID > 0 ? attack.damageActionID : ACTION_DAMAGE, attack.hitStunFrame);
            return DamageResult.Damage;
        }

        /// <summary>The attacker's side of a parry: it staggers (damage action) for the attack's parryStunFrame.</summary>
        public void OnParried(AttackData attack)
        {
            Reserve(ACTION_DAMAGE, attack.parryStunFrame);
        }

        /// <summary>frameCount 0 or less takes the action's own length.</summary>
        private void Reserve(int actionID, int frameCount)
        {
            ActionData action = GetAction(actionID);
            reserveDamageActionID = actionID;
            reservedActionFrameCount = frameCount > 0 ? frameCount : (action != null ? Mathf.Max(1, action.frameCount) : 1);
            bufferActionID = NONE;
        }

        #endregion

        #region Input

        private bool IsForward(ulong input)
        {
            ulong dir = input & (InputManager.INPUT_LEFT | InputManager.INPUT_RIGHT);
            return dir == (isFaceRight ? InputManager.INPUT_RIGHT : InputManager.INPUT_LEFT);
        }

        private bool IsBackward(ulong input)
        {
            ulong dir = input & (InputManager.INPUT_LEFT | InputManager.INPUT_RIGHT);
            return dir == (isFaceRight ? InputManager.INPUT_LEFT : InputManager.INPUT_RIGHT);
        }

        /// <summary>A press needs the previous frame released; presses held over from the intro do not count.</summary>
        private bool IsAttackPress()
        {
            return !inputHistory[0].isIntro
                && (inputHistory[0].input & InputManager.INPUT_ATTACK) != 0
                && (inputHistory[1].input & InputManager.INPUT_ATTACK) == 0;
        }

        private bool IsForwardPress()
        {
            return !inputHistory[0].isIntro && IsForward(inputHistory[0].input) && !IsForward(inputHistory[1].input);
        }

        private bool IsBackwardPress()
        {
            return !inputHistory[0].isIntro && IsBackward(inputHistory[0].input) && !IsBackward(inputHistory[1].input);
        }

        private bool IsSpecialRelease()
        {
            return !inputHistory[0].isIntro
                && (inputHistory[0].input & InputManager.INPUT_ATTACK) == 0
                && attackHoldFrame >= SPECIAL_ATTACK_HOLD_FRAME;
        }

        /// <summary>
        /// The attack (A) and forward (F) presses in the input history, oldest first; A before F
        /// when both come on one frame.
        /// </summary>
        public string GetCommandPresses()
        {
            ulong forward = isFaceRight ? InputManager.INPUT_RIGHT : InputManager.INPUT_LEFT;
            ulong directions = InputManager.INPUT_LEFT | InputManager.INPUT_RIGHT;
            StringBuilder presses = new StringBuilder();
            for (int i = INPUT_HISTORY_NUM - 2; i >= 0; i--)
            {
                ulong now = inputHistory[i].input;
                ulong before = inputHistory[i + 1].input;
                if ((now & InputManager.INPUT_ATTACK) != 0 && (before & InputManager.INPUT_ATTACK) == 0)
                {
                    presses.Append('A');
                }
                if ((now & directions) == forward && (before & directions) != forward)
                {
                    presses.Append('F');
                }
            }
            return presses.ToString();
        }

        /// <summary>
        /// The action the input asks for this frame: charge release, attack press (the last press
        /// of the secret command is the secret attack; the consecutive press after a normal
        /// contacted is the special 110, unless it is the secret command's fourth press), double
        /// tap dash, walk or idle.
        /// </summary>
        private int GetRequestedAction()
        {
            bool forward = isForwardPressed;
            bool backward = isBackwardPressed;

            // Double taps are tracked before anything returns, so a tap is never lost.
            bool dashForward = false;
            bool dashBackward = false;
            // A press of the other direction cancels a pending tap: forward, back, forward is two
            // short walks (the drill AIs' hops), not a dash.
            if (IsForwardPress())
            {
                dashForward = forwardTapTimer > 0;
                forwardTapTimer = dashForward ? 0 : DASH_TAP_WINDOW;
                backwardTapTimer = 0;
            }
            if (IsBackwardPress())
            {
                dashBackward = backwardTapTimer > 0;
                backwardTapTimer = dashBackward ? 0 : DASH_TAP_WINDOW;
                forwardTapTimer = 0;
            }

            if (IsSpecialRelease())
            {
                return forward || backward ? ACTION_B_SPECIAL : ACTION_N_SPECIAL;
            }
            if (IsAttackPress())
            {
                string presses = GetCommandPresses();
                if (hasSecretAttack && presses.EndsWith(SECRET_COMMAND))
                {
                    return ACTION_SECRET_ATTACK;
                }
                if (isNormalAttack && isAttackContacted && !presses.EndsWith(SECRET_COMMAND.Substring(0, 4)))
                {
                    return ACTION_N_SPECIAL;
                }
                return forward || backward ? ACTION_B_ATTACK : ACTION_N_ATTACK;
            }
            if (dashForward) return ACTION_DASH_FORWARD;
            if (dashBackward) return ACTION_DASH_BACKWARD;
            if (forward) return ACTION_WALK_FORWARD;
            if (backward) return ACTION_WALK_BACKWARD;
            return ACTION_IDLE;
        }

        #endregion

        #region Actions

        private ActionData GetAction(int actionID)
        {
            ActionData action;
            if (fighterData != null && fighterData.actions.TryGetValue(actionID, out action))
            {
                return action;
            }
            return null;
        }

        /// <summary>A cancel on the current frame that lists the request. Specials out of a normal need contact.</summary>
        private CancelData FindCancel(ActionData action, int request)
        {
            if (action.cancels == null)
            {
                return null;
            }
            if (isNormalAttack && (request == ACTION_N_SPECIAL || request == ACTION_B_SPECIAL) && !isAttackContacted)
            {
                return null;
            }
            // An executing entry wins over a buffer-only one covering the same frame.
            CancelData found = null;
            foreach (CancelData cancel in action.cancels)
            {
                if (InRange(cancel, currentActionFrame) && cancel.actionID != null && cancel.actionID.Contains(request))
                {
                    if (cancel.execute)
                    {
                        return cancel;
                    }
                    found = found ?? cancel;
                }
            }
            return found;
        }

        /// <summary>Next frame; at the end a looping action loops, any other goes to nextAction.</summary>
        private void AdvanceFrame(int nextAction)
        {
            currentActionFrame++;
            if (currentActionFrame < currentActionFrameCount)
            {
                return;
            }
            ActionData action = currentAction;
            if (action != null && action.isLoop)
            {
                currentActionFrame = Mathf.Clamp(action.loopFromFrame, 0, currentActionFrameCount - 1);
                return;
            }
            if (isDead)
            {
                currentActionFrame = currentActionFrameCount - 1;
                return;
            }
            ChangeAction(nextAction);
        }

        /// <summary>Starts an action at frame 0. frameCount above 0 overrides the data length (stun).</summary>
        private void ChangeAction(int actionID, int frameCount = 0)
        {
            ActionData action = GetAction(actionID);
            currentActionID = actionID;
            currentActionFrame = 0;
            currentActionFrameCount = frameCount > 0 ? frameCount : (action != null ? Mathf.Max(1, action.frameCount) : 1);
            currentActionHitCount = 0;
            isAttackContacted = false;
            isAttackHit = false;
            bufferActionID = NONE;
        }

        private int GetLastHitboxFrame()
        {
            int last = -1;
            ActionData action = currentAction;
            if (action != null && action.hitboxes != null)
            {
                foreach (HitboxData box in action.hitboxes)
                {
                    last = Mathf.Max(last, box.startEndFrame.y);
                }
            }
            return last;
        }

        private static bool InRange(FrameDataBase data, int frame)
        {
            return frame >= data.startEndFrame.x && frame <= data.startEndFrame.y;
        }

        #endregion

        #region Save / load

        public void Write(BinaryWriter w)
        {
            w.Write(positionX);
            w.Write(velocityX);
            w.Write(isFaceRight);
            w.Write(currentActionID);
            w.Write(currentActionFrame);
            w.Write(currentActionFrameCount);
            w.Write(bufferActionID);
            w.Write(reserveDamageActionID);
            w.Write(reservedActionFrameCount);
            w.Write(vitalHealth);
            w.Write(guardHealth);
            w.Write(maxGuardHealth);
            w.Write(parryOnFrame);
            w.Write(parryForbidFrame);
            w.Write(currentActionHitCount);
            w.Write(isAttackContacted);
            w.Write(isAttackHit);
            w.Write(isHitConfirmAttackPressed);
            w.Write(currentHitConfirmFrame);
            w.Write(isHitConfirmCounting);
            w.Write(hitConfirmCounter);
            w.Write(attackHoldFrame);
            w.Write(forwardTapTimer);
            w.Write(backwardTapTimer);
            w.Write(isDead);
            w.Write(isDeadRequested);
            foreach (InputData input in inputHistory)
            {
                w.Write((byte)input.input);
                w.Write(input.isIntro);
            }
        }

        public void Read(BinaryReader r)
        {
            positionX = r.ReadInt32();
            velocityX = r.ReadInt32();
            isFaceRight = r.ReadBoolean();
            currentActionID = r.ReadInt32();
            currentActionFrame = r.ReadInt32();
            currentActionFrameCount = r.ReadInt32();
            bufferActionID = r.ReadInt32();
            reserveDamageActionID = r.ReadInt32();
            reservedActionFrameCount = r.ReadInt32();
            vitalHealth = r.ReadInt32();
            guardHealth = r.ReadInt32();
            maxGuardHealth = r.ReadInt32();
            parryOnFrame = r.ReadInt32();
            parryForbidFrame = r.ReadInt32();
            currentActionHitCount = r.ReadInt32();
            isAttackContacted = r.ReadBoolean();
            isAttackHit = r.ReadBoolean();
            isHitConfirmAttackPressed = r.ReadBoolean();
            currentHitConfirmFrame = r.ReadInt32();
            isHitConfirmCounting = r.ReadBoolean();
            hitConfirmCounter = r.ReadInt32();
            attackHoldFrame = r.ReadInt32();
            forwardTapTimer = r.ReadInt32();
            backwardTapTimer = r.ReadInt32();
            isDead = r.ReadBoolean();
            isDeadRequested = r.ReadBoolean();
            foreach (InputData input in inputHistory)
            {
                input.input = r.ReadByte();
                input.isIntro = r.ReadBoolean();
            }
        }

        #endregion
    }
}
