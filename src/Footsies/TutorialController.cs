/*
 * Runs the scripted tutorial as a two-level state machine: currentState picks the lesson and step
 * tracks progress inside it. Each frame, Update first copies fighter1's current action into sticky
 * ActionCheck flags. UpdateState then reads those flags, whether the message menu is open, and
 * succeedTimer to show text, restart the round through GameState.InitRound, queue TutorialAI demos
 * and call ChangeState. ProcessInputs filters the input words passed to it so the first word
 * matches what the current lesson allows. Succeed sets isSucceed and starts the countdown that
 * most lessons wait on before moving on.
 */
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// The constructor enters Intro at once, so the first message opens as soon as an instance is
    /// built.
    /// </summary>
    public class TutorialController
    {
        /// <summary>
        /// The order of lessons follows the ChangeState calls in UpdateState, not the order of
        /// these members.
        /// </summary>
        public enum TutorialState
        {
            Intro,
            Movement,
            MoveForward,
            MoveBackward,
            NormalAttack,
            KickAttack,
            KneeAttack,
            KickAndKnee,
            KO,
            Combo,
            SpecialAttack,
            BackKick,
            Uppercut,
            Block,
            GuardBreak,
            End,
            Punish,
            DashForward,
            DashBackward,
        }
        /// <summary>
        /// Written only by ChangeState, which also resets step to 0 in every case it handles.
        /// </summary>
        public TutorialState currentState { get; private set; }
        public TutorialAI battleAI;

        /// <summary>
        /// Set by showText, and also set while a pausing message is open. It makes ProcessInputs
        /// zero the first input word and clear the battle input buffers for one more frame after
        /// the message, so input in that frame never reaches the battle.
        /// </summary>
        bool messageEndClearInputFlag = false;



        GameState gs;
        GeneralMessageSubMenu msg;
        /// <summary>
        /// Sub-step within currentState, advanced only by UpdateState. In several lessons, step 0
        /// is the demo phase, and ProcessInputs blanks the first input word during it.
        /// </summary>
        int step = 0;

        /// <summary>
        /// Records the actions fighter1 has been seen in since the last reset. Flags stay set until
        /// reset, which is paired with InitRound so an earlier attempt or demo cannot satisfy a new
        /// goal.
        /// </summary>
        ActionCheck actionCheck = new ActionCheck();
        /// <summary>
        /// Seconds left in the current countdown. Only Succeed assigns it, and UpdateState
        /// subtracts Time.deltaTime each frame; a value of zero or less ends the wait. Intro never
        /// reads it, so this starting value is not used there.
        /// </summary>
        float succeedTimer = 2;

        /// <summary>
        /// Keeps references to the shared game state, AI and message menu, then enters Intro, which
        /// shows the welcome message immediately.
        /// </summary>
        public TutorialController(GameState gameState, TutorialAI ai, GeneralMessageSubMenu messageMenu)
        {
            gs = gameState;
            battleAI = ai;

            msg = messageMenu;

            actionCheck.reset();

            ChangeState(TutorialState.Intro);
        }

        /// <summary>
        /// UpdateActionCheck must run before UpdateState, so an action fighter1 enters this frame
        /// can complete the lesson goal in the same frame.
        /// </summary>
        public void Update()
        {
            UpdateActionCheck();
            UpdateState();
        }

        /// <summary>
        /// Runs the entry actions for a lesson: set and show the text, set step to 0 and, for the
        /// playable lessons, clear actionCheck, restart the round and queue an AI demonstration.
        /// Where Succeed is called here, it only sets the length of the demo phase that UpdateState
        /// counts down in step 0. Step 0 checks only the timer, not the isSucceed flag that Succeed
        /// also sets.
        /// </summary>
        void ChangeState(TutorialState nextState)
        {
            currentState = nextState;
            string text = string.Empty;

            switch (currentState)
            {
                case TutorialState.Intro:
                    text = "Welcome to FOOTSIES tutorial!\n";
                    text += "This tutorial will teach you the basic of this game.";
                    // Both flags true means the battle pauses after the message and SetText gets
                    // the auto-close value; UpdateState moves on only once msg reports it closed.
                    showText(text, true, true);
                    step = 0;
                    break;
                case TutorialState.Movement:
                    text = "Let's start with the movement. ";
                    text += "Use left and right buttons to get close or get away from your opponent.";
                    showText(text, true, true);
                    step = 0;
                    break;
                case TutorialState.MoveForward:
                    text = "Move Forward";
                    showText(text, false, false);
                    step = 0;

                    // Reset comes before InitRound and the demo, so no flag from the previous
                    // lesson counts toward this one.
                    actionCheck.reset();
                    gs.InitRound();

                    // While step is 0, ProcessInputs zeroes the first input word, so the demo
                    // plays without interference.
                    battleAI.AddMoveForwardExample();

                    // A 4-second demo phase; when it runs out, UpdateState step 0 shows the
                    // prompt.
                    Succeed(4);

                    break;
                case TutorialState.MoveBackward:
                    text = "Move Backward";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddMoveBackwardExample();

                    Succeed(3.5f);

                    break;
                case TutorialState.DashForward:
                    text = "Dash Forward";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    // Sets up like MoveForward, using the same walk-forward demo with a 3.5 second
                    // countdown.
                    battleAI.AddMoveForwardExample();

                    Succeed(3.5f);

                    break;
                // A title card only, with no demo and no Succeed call. UpdateState moves to
                // KickAttack once the message closes, and ProcessInputs zeroes the first input
                // word for the whole state.
                case TutorialState.NormalAttack:
                    text = "Let's learn how to attack. There are 2 types of normal attacks.\n";
                    text += "Kick attack and Knee attack.";
                    showText(text, true, true);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    break;
                case TutorialState.KickAttack:
                    text = "Kick Attack";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddKickAttack();

                    // The kick demo gets 3 seconds before the prompt appears.
                    Succeed(3);

                    break;
                case TutorialState.KneeAttack:
                    text = "Knee Attack";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddKneeAttack();

                    Succeed(3);

                    break;
                case TutorialState.KickAndKnee:
                    // A watch-only lesson: ProcessInputs blanks the first word, apart from the
                    // rewrite triggered by inputs[1]. After the 8 seconds set below, UpdateState
                    // moves to KO without any player action.
                    text = "The difference between this two attacks is that Kick goes further while Knee comes out faster.";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddKickAndKneeCompare();

                    Succeed(8);

                    break;
                case TutorialState.KO:
                    // No timer is set here, so isSucceed stays false until UpdateState sees
                    // actionCheck.dead from the KO demo.
                    text = "But you cannot KO your opponent with just Kick or Knee\n";
                    text += "You need to land a special attack to KO the opponent.";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddKO();

                    break;
                case TutorialState.Combo:
                    // Step 0 waits for a dead flag from the demo, as KO does; the player's attempt
                    // follows in step 1.
                    text = "One way to perform a special attack is to press the attack button one more time after a normal attack contacts the opponent.";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddWalkInCombo();

                    break;
                case TutorialState.SpecialAttack:
                    // A title card like NormalAttack: input is zeroed, and UpdateState goes to
                    // BackKick once the message closes.
                    text = "There are 3 methods to perform a special attack. ";
                    text += "One is the consecutive attack as explained earlier.";
                    showText(text, true, true);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    break;
                case TutorialState.BackKick:
                    text = "The second method is to hold the attack button for 1 second then release.";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddBackKick();

                    Succeed(8);

                    break;
                case TutorialState.Uppercut:
                    text = "The third method is to hold the attack button for 1 second then release it while moving.";
                    showText(text, false, false);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddUppercut();

                    Succeed(8);

                    break;
                case TutorialState.Block:
                    // There is no demo countdown. Step 0 waits only for this pausing message to
                    // close, and UpdateState calls AddBlockExample() every frame of step 1.
                    text = "That's it for the offense. Let's look at the defense next. \nYou can defend the opponent attacks by blocking.";
                    showText(text, true, true);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddBlockExample(true);

                    break;
                case TutorialState.GuardBreak:
                    // Same demo setup as Block; steps 1 and 3 in UpdateState keep calling
                    // AddBlockExample().
                    text = "Blocking is very powerful but you cannot block forever.";
                    showText(text, true, true);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    battleAI.AddBlockExample(true);

                    break;
                case TutorialState.End:
                    // Opens the closing sequence; UpdateState chains four more messages, then
                    // unlocks the achievement and loads the title scene.
                    text = "And that's all necessary rules you need to know to play this game. ";
                    showText(text, true, true);
                    step = 0;

                    actionCheck.reset();
                    gs.InitRound();

                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Called every frame. Most playable lessons follow one pattern. In step 0 the demo timer
        /// counts down, then the prompt is shown and the round restarts. In step 1 the lesson's
        /// flag calls Succeed, which plays a sound and starts a short countdown; when it expires, a
        /// pausing praise message appears. In step 2 the code waits for msg to close, then calls
        /// ChangeState. Example: after Succeed(2, true) at 60 frames per second, about 120 frames
        /// pass between detecting the move and the praise.
        /// </summary>
        void UpdateState()
        {
            switch (currentState)
            {
                case TutorialState.Intro:
                    // Each intro step is gated on msg.isOpen, so each message has to close before
                    // the next is shown.
                    if (!msg.isOpen)
                    {
                        if (step == 0)
                        {
                            string tutoStr = "FOOTSIES is a very simple fighting game. ";
                            tutoStr += "So this won't take long to finish. Please read and follow the instructions.";
                            showText(tutoStr, true, true);

                            // The next frame with the menu closed leaves for Movement.
                            step = 1;
                        }
                        else if (step == 1)
                        {
                            ChangeState(TutorialState.Movement);
                        }
                    }
                    break;
                case TutorialState.Movement:
                    // Waits for the Movement message to close, then starts the first playable
                    // lesson.
                    if (!msg.isOpen && step == 0)
                    {
                        ChangeState(TutorialState.MoveForward);
                    }
                    break;
                case TutorialState.MoveForward:
                    if (step == 0)
                    {

                        // ChangeState set this to 4; the prompt waits until the demo time has run
                        // out.
                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            string tutoStr = "Press the right button to move forward";
                            showText(tutoStr, false, false);
                            step = 1;

                            // Clears flags picked up while the demo ran and restarts the round
                            // before the player's attempt.
                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        // Once isSucceed is set, the flag check below is skipped, so Succeed runs
                        // once and its countdown is not restarted every frame.
                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Good!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();

                            }
                        }
                        else
                        {
                            // Set when fighter1's action ID is ACTION_WALK_FORWARD; the flag is
                            // sticky, so one frame of walking is enough.
                            if (actionCheck.moveForward)
                            {
                                Succeed(2, true);
                            }
                        }

                    }
                    else if (step == 2)
                    {
                        // Waits for the pausing "Good!" message to close before entering the next
                        // lesson.
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.MoveBackward);
                        }
                    }

                    break;
                case TutorialState.MoveBackward:
                    if (step == 0)
                    {

                        // Counts down the 3.5 seconds that ChangeState set for the backward demo.
                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            string tutoStr = "Press the left button to move backward";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();
                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Good!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // Needs ACTION_WALK_BACKWARD; ProcessInputs still strips attack during
                            // this lesson.
                            if (actionCheck.moveBackward)
                            {
                                Succeed(2, true);
                            }
                        }

                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.NormalAttack);
                        }
                    }

                    break;
                case TutorialState.NormalAttack:
                    // Leaves the NormalAttack title card once its message has closed.
                    if (!msg.isOpen && step == 0)
                    {
                        ChangeState(TutorialState.KickAttack);
                    }
                    break;
                case TutorialState.KickAttack:
                    if (step == 0)
                    {

                        // Counts down the 3-second kick demo.
                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            string tutoStr = "Press the attack button to perform Kick attack.";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Good!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // The kick goal is met by ACTION_N_ATTACK. From step 1 on,
                            // ProcessInputs passes the first word through unchanged.
                            if (actionCheck.nAttack)
                            {
                                Succeed(2, true);
                            }
                        }

                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.KneeAttack);
                        }
                    }

                    break;
                case TutorialState.KneeAttack:
                    if (step == 0)
                    {

                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            string tutoStr = "Press the attack button while moving to perform Knee attack.";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Good!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // The knee goal is met by ACTION_B_ATTACK, which the prompt says comes
                            // from attacking while moving.
                            if (actionCheck.bAttack)
                            {
                                Succeed(2, true);
                            }
                        }

                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.KickAndKnee);
                        }
                    }

                    break;
                case TutorialState.KickAndKnee:
                    if (step == 0)
                    {
                        // Counts down the 8 seconds set by ChangeState; this lesson has no player
                        // goal.
                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            ChangeState(TutorialState.KO);
                        }
                    }
                    break;
                case TutorialState.KO:
                    if (step == 0)
                    {
                        // isSucceed is false on entry, because ChangeState reset actionCheck and
                        // set no timer for KO.
                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                ChangeState(TutorialState.Combo);
                            }
                        }
                        else
                        {
                            // Succeed(3) is silent here and leaves 3 seconds after the knockout
                            // before Combo starts.
                            if (actionCheck.dead)
                            {
                                Succeed(3);
                            }
                        }
                    }
                    break;
                case TutorialState.Combo:
                    if (step == 0)
                    {
                        // Uses the same dead-then-3-seconds wait as KO, but then prompts the
                        // player and restarts the round instead of changing state.
                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Move to the opponent and press attack button 2 times.";
                                showText(tutoStr, false, false);
                                step = 1;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            if (actionCheck.dead)
                            {
                                Succeed(3);
                            }
                        }
                    }
                    else if (step == 1)
                    {
                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Nice!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // The two-press combo counts once fighter1 reaches ACTION_N_SPECIAL.
                            if (actionCheck.nSpecial)
                            {
                                Succeed(3, true);
                            }
                        }
                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.SpecialAttack);
                        }
                    }
                    break;
                case TutorialState.SpecialAttack:
                    // Leaves the SpecialAttack title card once its message has closed.
                    if (!msg.isOpen && step == 0)
                    {
                        ChangeState(TutorialState.BackKick);
                    }
                    break;
                case TutorialState.BackKick:
                    if (step == 0)
                    {

                        // Counts down the 8-second back kick demo.
                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            string tutoStr = "Hold attack button for 1 second then release to perform Back Kick.\n";
                            tutoStr += "(Do not move while releasing the button)";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Good!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // Back Kick is detected with the same nSpecial flag as the combo
                            // finisher, so either action completes this step.
                            if (actionCheck.nSpecial)
                            {
                                Succeed(3, true);
                            }
                        }

                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.Uppercut);
                        }
                    }
                    break;
                case TutorialState.Uppercut:
                    if (step == 0)
                    {

                        // Counts down the 8-second uppercut demo.
                        succeedTimer -= Time.deltaTime;

                        if (succeedTimer <= 0)
                        {
                            string tutoStr = "To perform Uppercut, hold attack button for 1 second then release it while moving forward or backward.";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Nice!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // Uppercut is detected through ACTION_B_SPECIAL.
                            if (actionCheck.bSpecial)
                            {
                                Succeed(3, true);
                            }
                        }

                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.Block);
                        }
                    }
                    break;
                case TutorialState.Block:
                    if (step == 0)
                    {
                        // Block has no demo timer, so the prompt appears as soon as the opening
                        // message closes.
                        if (!msg.isOpen)
                        {
                            string tutoStr = "Move backward to block the opponent attack.";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            //ブロックして数秒経ったら終わり
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Good!";
                                showText(tutoStr, true, true);
                                step = 2;

                                actionCheck.reset();
                                gs.InitRound();
                            }
                        }
                        else
                        {
                            // Any frame in ACTION_GUARD counts; Succeed(1, true) then gives one
                            // more second before the praise.
                            if (actionCheck.blocking)
                            {
                                Succeed(1, true);
                            }
                        }

                        // Called every frame of step 1, including the second after success, until
                        // step changes.
                        battleAI.AddBlockExample();

                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.GuardBreak);
                        }
                    }
                    break;
                case TutorialState.GuardBreak:
                    if (step == 0)
                    {
                        // As in Block, the prompt waits only for the opening message to close.
                        if (!msg.isOpen)
                        {
                            string tutoStr = "Keep blocking the opponent attack.";
                            showText(tutoStr, false, false);
                            step = 1;

                            actionCheck.reset();
                            gs.InitRound();

                        }
                    }
                    else if (step == 1)
                    {

                        if (actionCheck.isSucceed)
                        {
                            //ブロック崩しから数秒経ったら終わり
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "When your 3 shields ran out, any attacks from the opponent will cause guard break.";
                                showText(tutoStr, true, true);
                                // Unlike other lessons, neither actionCheck nor the round is reset
                                // here, so the battle carries on from the guard break into steps 2
                                // and 3.
                                step = 2;
                            }
                        }
                        else
                        {
                            if (actionCheck.guardBreak)
                            {
                                // Only 0.4 seconds pass between the guard break and the
                                // explanatory message.
                                Succeed(0.4f, true);
                            }
                        }

                        battleAI.AddBlockExample();
                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            string tutoStr = "On this state, getting attacked by consecutive attack is a guaranteed KO.";
                            showText(tutoStr, false, false);
                            // Clears isSucceed and the guard-break flag, so step 3 starts its own
                            // wait for dead in the same round.
                            actionCheck.reset();
                            step = 3;
                        }
                    }
                    else if (step == 3)
                    {
                        if (actionCheck.isSucceed)
                        {
                            succeedTimer -= Time.deltaTime;

                            if (succeedTimer <= 0)
                            {
                                string tutoStr = "Avoid this situation at all cost.";
                                showText(tutoStr, true, true);
                                actionCheck.reset();
                                step = 4;
                            }
                        }
                        else
                        {
                            if (actionCheck.dead)
                            {
                                // A KO in the continued round completes the lesson after 3 more
                                // seconds.
                                Succeed(3, true);
                            }
                        }

                        // The demo keeps being driven every frame until the knockout is followed
                        // by the final warning.
                        battleAI.AddBlockExample();

                    }
                    else if (step == 4)
                    {
                        if (!msg.isOpen)
                        {
                            ChangeState(TutorialState.End);
                        }
                    }
                    break;
                case TutorialState.End:
                    // Each End step shows one pausing message and advances only once the previous
                    // message has closed.
                    if (step == 0)
                    {
                        if (!msg.isOpen)
                        {
                            string tutoStr = "There are more technical knowledge but it's better to learn those in real match.";
                            showText(tutoStr, true, true);
                            step = 1;
                        }
                    }
                    else if (step == 1)
                    {
                        if (!msg.isOpen)
                        {
                            string tutoStr = "Try playing versus CPU or players and learn the winning pattern from them.";
                            showText(tutoStr, true, true);
                            step = 2;
                        }
                    }
                    else if (step == 2)
                    {
                        if (!msg.isOpen)
                        {
                            string tutoStr = "And don\'t forget to try Hit Confirm and Whiff Punish minigame to improve your skills.";
                            showText(tutoStr, true, true);
                            step = 3;
                        }
                    }
                    else if (step == 3)
                    {
                        if (!msg.isOpen)
                        {
                            string tutoStr = "Good luck!";
                            showText(tutoStr, true, true);
                            step = 4;
                        }
                    }
                    else if (step == 4)
                    {
                        // After the last message closes, the achievement is unlocked, then the
                        // title scene load is requested.
                        if (!msg.isOpen)
                        {
                            // Tutorial complete achievement
                            GameManager.Instance.UnlockAchievement(AchievementType.ACH_TUTORIAL);

                            GameManager.Instance.LoadTitleScene();
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Edits the first word of the inputs array in place and returns the same array. There are
        /// three tiers. While a pausing message is open, input is zeroed. For one frame after such
        /// a message, or after any showText call, it is zeroed again. Otherwise the current lesson
        /// decides which bits remain.
        /// </summary>
        public ulong[] ProcessInputs(ulong[] inputs)
        {
            // A message that does not pause the battle skips this branch, though the flag set by
            // showText still blanks one frame.
            if (msg.isOpen && msg.isPauseBattle)
            {
                inputs[0] = 0;                
                // Keeps the flag set so the first frame after the message closes is blanked as
                // well.
                messageEndClearInputFlag = true;
                // Clear the input buffers since this isn't handled elsewhere when tutorial is on
                InputManager.Instance.ClearBattleInputBuffers();
            }
            else if (messageEndClearInputFlag)
            {
                inputs[0] = 0;
                // A one-shot: because the flag is cleared, the next frame goes to the lesson
                // switch.
                messageEndClearInputFlag = false;
                // Clear the input buffers since this isn't handled elsewhere when tutorial is on
                InputManager.Instance.ClearBattleInputBuffers();
            }
            else
            {
                // States without a case here, End among them, pass the first word through
                // unchanged.
                switch (currentState)
                {
                    case TutorialState.Intro:
                        inputs[0] = 0;
                        break;
                    case TutorialState.Movement:
                        inputs[0] = 0;
                        break;
                    case TutorialState.MoveForward:
                        // A step of 0 or less is the demo phase, so player input is dropped until
                        // the prompt appears.
                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }

                        // The attack bit is subtracted only when it is set, which amounts to
                        // clearing that bit. Example: right plus attack becomes right alone, so
                        // only movement remains.
                        if ((inputs[0] & InputManager.INPUT_ATTACK) > 0)
                        {
                            inputs[0] = inputs[0] - InputManager.INPUT_ATTACK;
                        }

                        break;
                    case TutorialState.MoveBackward:
                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }

                        if ((inputs[0] & InputManager.INPUT_ATTACK) > 0)
                        {
                            inputs[0] = inputs[0] - InputManager.INPUT_ATTACK;
                        }

                        break;
                    case TutorialState.NormalAttack:
                        inputs[0] = 0;
                        break;
                    case TutorialState.KickAttack:
                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }

                        break;
                    case TutorialState.KneeAttack:
                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }

                        break;
                    case TutorialState.KickAndKnee:
                        // The player's own bits are always discarded in this lesson.
                        inputs[0] = 0;

                        // When the second word has both right and left set, the first word is
                        // replaced with left plus attack.
                        if ((inputs[1] & InputManager.INPUT_RIGHT) > 0 && (inputs[1] & InputManager.INPUT_LEFT) > 0)
                        {
                            inputs[0] |= InputManager.INPUT_LEFT;
                            inputs[0] |= InputManager.INPUT_ATTACK;
                        }

                        break;
                    case TutorialState.KO:
                        inputs[0] = 0;
                        break;
                    case TutorialState.Combo:
                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }

                        break;
                    case TutorialState.SpecialAttack:
                        inputs[0] = 0;
                        break;
                    case TutorialState.BackKick:
                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }


                        break;
                    case TutorialState.Uppercut:

                        if (step <= 0)
                        {
                            inputs[0] = 0;
                        }

                        break;
                    case TutorialState.Block:

                        // Attack is stripped at every step of Block and GuardBreak, so the player
                        // can move or guard but never strike.
                        if ((inputs[0] & InputManager.INPUT_ATTACK) > 0)
                        {
                            inputs[0] = inputs[0] - InputManager.INPUT_ATTACK;
                        }

                        break;
                    case TutorialState.GuardBreak:

                        if ((inputs[0] & InputManager.INPUT_ATTACK) > 0)
                        {
                            inputs[0] = inputs[0] - InputManager.INPUT_ATTACK;
                        }

                        break;
                }
            }
            return inputs;
        }


        /// <summary>
        /// Marks the lesson goal as met and sets the countdown to timer seconds. UpdateState then
        /// subtracts from succeedTimer while isSucceed stays true. playSE adds the MenuSelect1
        /// sound; ChangeState and the dead checks call Succeed without it.
        /// </summary>
        void Succeed(float timer, bool playSE = false)
        {
            actionCheck.isSucceed = true;
            succeedTimer = timer;
            if (playSE)
            {
                SoundManager.Instance.playSE(SEType.MenuSelect1);
            }
        }


        /// <summary>
        /// The else-if chain sets at most one flag per frame from fighter1's action ID, and action
        /// IDs not listed set nothing. Flags are cleared only by reset, so several can be true
        /// after a few frames.
        /// </summary>
        void UpdateActionCheck()
        {
            if (gs.fighter1.currentActionID == Fighter.ACTION_WALK_BACKWARD)
            {
                actionCheck.moveBackward = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_WALK_FORWARD)
            {
                actionCheck.moveForward = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_DASH_BACKWARD)
            {
                actionCheck.dashBackward = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_DASH_FORWARD)
            {
                actionCheck.dashForward = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_N_ATTACK)
            {
                actionCheck.nAttack = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_B_ATTACK)
            {
                actionCheck.bAttack = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_N_SPECIAL)
            {
                actionCheck.nSpecial = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_B_SPECIAL)
            {
                actionCheck.bSpecial = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_GUARD)
            {
                actionCheck.blocking = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_GUARD_BREAK)
            {
                actionCheck.guardBreak = true;
            }
            else if (gs.fighter1.currentActionID == Fighter.ACTION_DEAD)
            {
                actionCheck.dead = true;
            }
        }

        /// <summary>
        /// SetText receives 20 when autoClose is true and -1 otherwise. pause becomes
        /// forcePauseBattleAfterMessageEnded, and the menu is started. Setting
        /// messageEndClearInputFlag makes ProcessInputs drop at least one frame of input after
        /// every message.
        /// </summary>
        void showText(string text, bool pause, bool autoClose)
        {
            msg.SetText(text, autoClose ? 20 : -1, 1, true);
            msg.forcePauseBattleAfterMessageEnded = pause;
            msg.StartMenu();

            messageEndClearInputFlag = true;
        }

        /// <summary>
        /// isSucceed is written by Succeed; every other flag is written by UpdateActionCheck.
        /// </summary>
        public class ActionCheck
        {
            public bool isSucceed = false;
            public bool moveBackward = false;
            public bool moveForward = false;
            public bool dashBackward = false;
            public bool dashForward = false;
            public bool nAttack = false;
            public bool bAttack = false;
            public bool nSpecial = false;
            public bool bSpecial = false;
            public bool blocking = false;
            public bool guardBreak = false;
            public bool dead = false;

            /// <summary>
            /// Also clears isSucceed, so any countdown check in UpdateState stops until Succeed
            /// runs again.
            /// </summary>
            public void reset()
            {
                isSucceed = false;
                moveBackward = false;
                moveForward = false;
                dashBackward = false;
                dashForward = false;
                nAttack = false;
                bAttack = false;
                nSpecial = false;
                bSpecial = false;
                blocking = false;
                guardBreak = false;
                dead = false;
            }
        }
    }
}
