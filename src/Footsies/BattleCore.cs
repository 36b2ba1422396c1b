/*
 * Runs one battle scene as a MonoBehaviour. It picks the live GameState (the session's `online.gs`
 * once one exists, else the local one) and drives a small state machine: offline play goes Init
 * then Fight, while online play first waits for the opponent and ends through disconnect or ending
 * states. Each rendered frame feeds a 1/60 s accumulator that steps the game at most once, through
 * the offline, online or rollback-AI runner. Player 2 input can be replaced by a per-mode AI.
 * After each step the scene refreshes the UI and result screens, then runs the active minigame's
 * checks on the new state. `Start` must create the rollback-AI session before entering Init,
 * because `InitGameState` attaches its handlers to whichever state `currentGameState` returns.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Footsies
{
    public class BattleCore : MonoBehaviour
    {
        /// <summary>
        /// Positions are fixed-point integers where one unit is 10000. The battle area is therefore
        /// 100000 wide (10 units) and at most 20000 high (2 units).
        /// </summary>
        public static readonly int FIXED_POINT_SCALE = 10000;
        public static readonly int battleAreaWidth = 10 * FIXED_POINT_SCALE;
        public static readonly int battleAreaMaxHeight = 2 * FIXED_POINT_SCALE;

        [SerializeField] TouchButtonsController touchButtonsControllerP1;
        [SerializeField] TouchButtonsController touchButtonsControllerP2;

        [SerializeField] TouchPauseController touchPause;
        [SerializeField] PauseController pauseController;
        [SerializeField] PauseController pauseControllerTraining;
        [SerializeField] ResultController resultController;
        [SerializeField] ResultController resultController2;

        [SerializeField] GameObject connectionStatusScreen;
        [SerializeField] Text connectionStatusText;
        [SerializeField] Text trainingText;
        
        [SerializeField] GeneralMessageSubMenu messageSubMenu;
        [SerializeField] GameObject mainBattleWindow;
        [SerializeField] GameObject chatWindow;
        [SerializeField] TouchDetector chatButton;
        [SerializeField] HitInfoController hitInfoController;
        
        [SerializeField] private List<FighterData> fighterDataList = new List<FighterData>();
        /// <summary>
        /// Copied once from GameState. The online ending state and the spectator match-over test
        /// compare round wins against it to decide who won.
        /// </summary>
        private uint maxRoundWon = GameState.MAX_ROUND_WON;
        /// <summary>
        /// The state used when no session exists. `Awake` calls InitRound on it, so
        /// `currentGameState` has a valid state before `Start` runs.
        /// </summary>
        private GameState LocalGameState = new GameState();

        public enum BattleState
        {
            Init = 0,
            Fight,
            Online_WaitForOpponent,
            Online_Disconnected,
            Online_Ending,
        }

        /// <summary>
        /// Returns `online.gs` whenever a session has created it, in any mode, and falls back to
        /// `LocalGameState` only while `online.gs` is null. Every fighter and round accessor below
        /// reads through this property.
        /// </summary>
        private GameState currentGameState
        {
            get
            {
                if(Singleton<GameManager>.Instance.isOnlineVs && online.gs != null)
                {
                    return online.gs;
                }
                // Not isVsRollbackAI: the session's state stays in use after NEXT has moved the
                // arcade index past the rollback stage, so that frame's clock sees the Result.
                else if(online.gs != null)
                {
                    return online.gs;
                }

                return LocalGameState;
            }
        }

        /// <summary>
        /// True only in arcade or vs-arcade-CPU play at stage number 6 (index 5), which is the
        /// stage `GetArcadeBattleAI` maps to ArcadeRollBackerAI.
        /// </summary>
        private bool isVsRollbackAI
        {
            get
            {
                return (Singleton<GameManager>.Instance.isArcadeMode || Singleton<GameManager>.Instance.isVsArcadeCPU) &&
                    (Singleton<GameManager>.Instance.arcadeModeIndex + 1 == 6);
            }
        }
        /// <summary>
        /// These read through `currentGameState`, so they switch to the session's fighters as soon
        /// as `online.gs` exists.
        /// </summary>
        public Fighter fighter1 { get { return currentGameState.fighter1; } }
        public Fighter fighter2 { get { return currentGameState.fighter2; } }

        public uint fighter1RoundWon { get { return currentGameState.fighter1RoundWon; } }
        public uint fighter2RoundWon { get { return currentGameState.fighter2RoundWon; } }

        public bool debugP1Attack = false;
        public bool debugP2Attack = false;
        public bool debugP1Guard = false;
        public bool debugP2Guard = false;

        public bool debugPlayLastRoundInput = false;
        public bool isDebugPause { get; private set; }
                
        /// <summary>
        /// One countdown, in seconds, shared by the three online states. `ChangeBattleState` sets
        /// it on entry through `SetTimer`, and `UpdateBattleState` subtracts `Time.deltaTime` from
        /// it.
        /// </summary>
        private float timer = 0f;
        /// <summary>
        /// Seconds to wait for both peers to reach Running before giving up.
        /// </summary>
        private int waitForOpponentTimeout = 12;
        /// <summary>
        /// Seconds shown on the disconnected state before the lobby scene is loaded.
        /// </summary>
        private int disconnectedTime = 2;
        /// <summary>
        /// Seconds the game keeps stepping after an online match ends before returning to the
        /// lobby.
        /// </summary>
        private float onlineEndingTime = 0.5f;

        private BattleState currentBattleState = BattleState.Init;
        
        /// <summary>
        /// `damageHandler` is called from `OnDamage`, and `secretAttackHandler` is forwarded by a
        /// lambda set in `InitGameState`. `updateFrameUIHandler` runs after every Fight-state game
        /// update.
        /// </summary>
        public System.Action<Fighter, Vector2, DamageResult> damageHandler;
        public System.Action<Fighter> secretAttackHandler;
        public System.Action roundIntroStartHandler;
        public System.Action roundEndHandler;
        public System.Action updateFrameUIHandler;

        /// <summary>
        /// Chosen on entering Init, and only in CPU modes. While it stays null, `GetP2InputData`
        /// returns the device input for player 2 unchanged.
        /// </summary>
        private BattleAI battleAI = null;
        /// <summary>
        /// Latch for `GetFrameAdvantage`: set when either fighter enters hit stun, cleared when
        /// neither fighter is in a hit, guard or parry action any more.
        /// </summary>
        private bool isShowingFrameAdv = false;
        /// <summary>
        /// Set when fighter 2 enters ACTION_DAMAGE during a hit-confirm attempt. Success is judged
        /// at KO and failure when fighter 2 returns to idle.
        /// </summary>
        private bool hitConfirmDamageFlag = false;
        /// <summary>
        /// Set when fighter 1's neutral special meets fighter 2's guard. Fighter 2 returning to
        /// idle while this is set counts as pressing on block.
        /// </summary>
        private bool hitConfirmSpecialMoveFlag = false;

        /// <summary>
        /// Game frame number at which fighter 2 began a normal attack. The whiff-punish delay is
        /// measured from this frame.
        /// </summary>
        private int whiffPunishAttackStartFrame = -1;
        /// <summary>
        /// Set while fighter 1 is in a normal attack in the whiff-punish minigame.
        /// </summary>
        private bool whiffPunishAttackFlag1 = false;
        /// <summary>
        /// Set while fighter 2's normal attack is being answered in the whiff-punish minigame.
        /// </summary>
        private bool whiffPunishAttackFlag2 = false;
        /// <summary>
        /// Records that fighter 2 took damage while `whiffPunishAttackFlag2` was set, so a timeout
        /// reports the missing follow-up press instead of "TOO SLOW!".
        /// </summary>
        private bool whiffPunishDamagedFlag = false;

        /// <summary>
        /// Parry minigame state. StartMoving is set when fighter 2 walks forward, ParryOn when
        /// fighter 1's `parryOnFrame` turns positive after that, and ParrySuccess when fighter 1 is
        /// in a parry. The two frame values hold the start frame and the measured delay, or -1 when
        /// unset.
        /// </summary>
        private bool parryMinigameStartMoving = false;
        private bool parryMinigameParryOnFlag = false;
        private bool parryMinigameParrySuccessFlag = false;
        private int parryMinigameStartFrame = -1;
        private int parryMinigameFrameCount = -1;

        /// <summary>
        /// Streak of consecutive minigame successes. Each failure resets it to 0, and
        /// `GetSuccessText` reads it before it is incremented.
        /// </summary>
        private int successCount = 0;

        /// <summary>
        /// Wraps the rollback session. Its `gs` and `ngs` stay null until Init is called, which is
        /// what `currentGameState` and `Update` test for.
        /// </summary>
        public BattleCoreOnline online = new BattleCoreOnline();
        /// <summary>
        /// Cleared on entering Online_WaitForOpponent, so `InitOnlineSession` runs exactly once, on
        /// the first Update in that state.
        /// </summary>
        private bool isInitOnline = false;

        private TutorialController tutorialController;

        /// <summary>
        /// With vsync off the render target is 65 fps, otherwise 60. Game steps are paced by
        /// `UpdateGameState`'s 1/60 s accumulator, so a 65 fps render rate still gives at most one
        /// step per rendered frame.
        /// </summary>
        private void Awake()
        {
            // Set FPS
            if(QualitySettings.vSyncCount == 0)
            {
                Application.targetFrameRate = 65;
            }
            else
            {
                Application.targetFrameRate = 60;
            }
            
            // initialize
            Singleton<GameManager>.Instance.isBattlePausing = false;
            fighterDataList.ForEach(data => { data.setupDictionary(); });
            // Prepares the local round now, so fighter and round accessors work for UI that reads
            // them before `Start` picks a mode.
            LocalGameState.InitRound();

            // Connection status
            if(connectionStatusScreen != null)
            {
                // The status screen starts visible. The first Fight-state update hides it again.
                connectionStatusScreen.SetActive(true);
            }

            if(connectionStatusText != null)
            {
                connectionStatusText.text = string.Empty;
            }

            // Enable only with Online Battle
            if(chatButton != null)
            {
                // Hidden first, then re-shown only for online versus, so the chat button never
                // stays visible offline from the scene's saved state.
                chatButton.gameObject.SetActive(false);

                if(Singleton<GameManager>.Instance.isOnlineVs)
                {
                    chatButton.gameObject.SetActive(true);
                }
            }
        }

        private int currentArcadeSurvivalIndex = -1;

        /// <summary>
        /// Maps arcade index to stage number as index + 1. Stage 3 and any unlisted number fall
        /// through to the plain BattleAI. For example, index 5 gives stage 6 and
        /// ArcadeRollBackerAI, the same stage that `isVsRollbackAI` tests for.
        /// </summary>
        private BattleAI GetArcadeBattleAI()
        {
            int stageNum = Singleton<GameManager>.Instance.arcadeModeIndex + 1;

            if(stageNum == 1)
            {
                return new ArcadeSpammerAI(this);
            }
            else if(stageNum == 2)
            {
                return new ArcadeBlockerAI(this);
            }
            else if(stageNum == 4)
            {
                return new ArcadeWhiffPunisherAI(this);
            }
            else if(stageNum == 5)
            {
                return new ArcadeOneHitManAI(this);
            }
            else if(stageNum == 6)
            {
                return new ArcadeRollBackerAI(this);
            }
            else if(stageNum == 7)
            {
                return new ArcadeParryGodAI(this);
            }
            
            return new BattleAI(this);
        }

        /// <summary>
        /// Entry point that selects the mode: online goes to Online_WaitForOpponent, which starts
        /// the session later, and every other mode goes straight to Init.
        /// </summary>
        private void Start()
        {
            // Seeded with the current position so `UpdateMouseCursor` does not read the first
            // frame as a mouse movement and show the cursor.
            lastMousePosition = Input.mousePosition;

            // initialize New Input System
            Singleton<InputManager>.Instance.RegisterTouchDetectors(touchButtonsControllerP1, touchButtonsControllerP2);
            
            // Set up online/Offline    
            if(Singleton<GameManager>.Instance.isOnlineVs)
            {
                ChangeBattleState(BattleState.Online_WaitForOpponent);      
            }
            else if(isVsRollbackAI)
            {
                // The rollback AI session must exist before ChangeBattleState(Init). InitGameState
                // and currentGameState pick online.gs from that point.
                InitRollbackAISession();
                ChangeBattleState(BattleState.Init);
            }
            else
            {
                ChangeBattleState(BattleState.Init);
            }
        }

        /// <summary>
        /// Runs the same `Shutdown` used elsewhere, so the session ends in every mode. It also
        /// restores the cursor, which `UpdateMouseCursor` may have hidden.
        /// </summary>
        void OnDestroy()
        {
            if(Singleton<InputManager>.Instance != null)
            {
                Singleton<InputManager>.Instance.UnregisterTouchDetectors();
            }
            
            Shutdown();

            Cursor.visible = true;
        }

        /// <summary>
        /// Runs once per rendered frame: disconnect detection first, then the battle state machine,
        /// then chat, then the rollback test hooks.
        /// </summary>
        private void Update()
        {
            // check Disconnect
            if(online.ngs != null && online.ngs.players.Length >= 2)
            {
                // check Disconnect
                if(online.ngs.players[0].state == FootsiesGGPO.PlayerConnectState.Disconnected ||
                    online.ngs.players[1].state == FootsiesGGPO.PlayerConnectState.Disconnected)
                {
                    // The guard keeps a repeated detection from restarting the 2 s timer and from
                    // calling NotifyMatchEndedWithDisconnect again every frame.
                    if(currentBattleState != BattleState.Online_Disconnected)
                    {
                        ChangeBattleState(BattleState.Online_Disconnected); 
                    }
                }
            }

            UpdateBattleState(); 
           
            UpdateChat();

            // Testing Rollback session, can ignore this   
            if(testSave)
            {
                OnTestSave();
            }
            else if(testLoad)
            {
                OnTestLoad();
            }     
        }

        /// <summary>
        /// Per-frame work for the current state. Transitions made here take effect through
        /// `ChangeBattleState`, which also runs that state's entry actions.
        /// </summary>
        private void UpdateBattleState()
        {
            switch (currentBattleState)
            {
                case BattleState.Init:
                {
                    // Init lasts only one Update, because its setup already ran in
                    // `ChangeBattleState(Init)`.
                    ChangeBattleState(BattleState.Fight);
                    break;
                }
                case BattleState.Fight:
                {
                    if(connectionStatusScreen != null)
                    {
                        connectionStatusScreen.SetActive(false);
                    }
                    
                    UpdateMouseCursor();
                    
                    // While paused, the whole Fight frame is skipped: no game step, no UI
                    // callback, no result or minigame checks.
                    if(CheckUpdatePause())
                    {
                        break;
                    }

                    // The order matters: step the game, then refresh frame UI, then the result
                    // screens, then the mode checks, so every later reader sees the state of the
                    // same step.
                    UpdateGameState();

                    if(updateFrameUIHandler != null)
                    {
                        updateFrameUIHandler();
                    }

                    UpdateResult();

                    if(Singleton<GameManager>.Instance.isOnlineVs)
                    {
                        if(currentGameState.currentRoundState == GameState.RoundState.EndWait)
                        {
                            // Reaching EndWait in an online round starts the ending sequence,
                            // which records the win stat and returns to the lobby after
                            // `onlineEndingTime`.
                            ChangeBattleState(BattleState.Online_Ending);
                        }
                    }
                    else
                    {
                        if(Singleton<GameManager>.Instance.isVsHitConfirmCPU)
                        {
                            UpdateHitConfirmMode();
                        }
                        else if(Singleton<GameManager>.Instance.isVsWhiffPunishCPU)
                        {
                            UpdateWhiffPunishMode();
                        }
                        else if(Singleton<GameManager>.Instance.isVsParryCPU)
                        {
                            UpdateParryMode();
                        }
                        else if(Singleton<GameManager>.Instance.isVsTutorial)
                        {
                            UpdateTutorialMode();
                        }
                        else if(Singleton<GameManager>.Instance.isArcadeMode)
                        {
                            // The time-attack clock runs through Intro and Fight, and also through
                            // KO or End when fighter 1 is the one dead. So it stops after fighter
                            // 1 wins a round but keeps running after fighter 1 loses one.
                            if(currentGameState.currentRoundState == GameState.RoundState.Intro ||
                                currentGameState.currentRoundState == GameState.RoundState.Fight ||
                                ((currentGameState.currentRoundState == GameState.RoundState.KO || currentGameState.currentRoundState == GameState.RoundState.End) && currentGameState.fighter1.currentActionID == Fighter.ACTION_DEAD))
                            {
                                Singleton<GameManager>.Instance.UpdateTimeAttackTime();
                            }
                        }
                        else if(Singleton<GameManager>.Instance.isSurvival || Singleton<GameManager>.Instance.isArcadeSurvival)
                        {
                            // Survival modes use the same clock rule as arcade mode.
                            if(currentGameState.currentRoundState == GameState.RoundState.Intro ||
                                currentGameState.currentRoundState == GameState.RoundState.Fight ||
                                ((currentGameState.currentRoundState == GameState.RoundState.KO || currentGameState.currentRoundState == GameState.RoundState.End) && currentGameState.fighter1.currentActionID == Fighter.ACTION_DEAD))
                            {
                                Singleton<GameManager>.Instance.UpdateTimeAttackTime();
                            }
                        }
                    }
                    break;
                }
                case BattleState.Online_WaitForOpponent:
                {
                    // The session is started on the first Update in this state, not in
                    // ChangeBattleState, so the timeout timer set on entry is already running.
                    if(!isInitOnline)
                    {
                        InitOnlineSession();
                        isInitOnline = true;
                    }

                    if(CheckUpdatePause())
                    {
                        break;
                    }

                    // Stepping while waiting keeps `online.Idle(1)` running each frame, so the
                    // session can bring both peers to Running.
                    UpdateGameState();

                    if(online.ngs != null)
                    {
                        // check Running
                        if(online.ngs.players[0].state == FootsiesGGPO.PlayerConnectState.Running &&
                            online.ngs.players[1].state == FootsiesGGPO.PlayerConnectState.Running)
                        {
                            // Both peers running moves the match to Init, which plays the battle
                            // music, resets `gameStepCount` and attaches the damage handlers to
                            // `online.gs`.
                            ChangeBattleState(BattleState.Init);
                        }
                    }
                    
                    // count down
                    timer -= Time.deltaTime;

                    if(timer <= 0f)
                    {
                        // If both peers are not running within `waitForOpponentTimeout` seconds
                        // (12), the match is treated as disconnected.
                        ChangeBattleState(BattleState.Online_Disconnected);   
                    }

                    // text
                    if(connectionStatusText != null)
                    {
                        // The dot count cycles with whole seconds left. For example, timer 11.4
                        // gives 11 % 3 = 2 and one dot, 10.x gives two dots, and 9.x gives three.
                        if((int)timer % 3 == 2)
                        {
                            connectionStatusText.text = "CONNECTING.";
                        }
                        else if((int)timer % 3 == 1)
                        {
                            connectionStatusText.text = "CONNECTING..";
                        }
                        else
                        {
                            connectionStatusText.text = "CONNECTING...";
                        }
                    }
                    break;
                }
                case BattleState.Online_Disconnected:
                {
                    // count down
                    timer -= Time.deltaTime;

                    if(timer <= 0f)
                    {
                        Singleton<GameManager>.Instance.LoadOnlineLobbyScene();
                        // Resetting the timer to 1 s means the lobby load is requested at most
                        // once per second while this scene stays alive, not on every frame.
                        SetTimer(1f);
                    }
                    break;
                }
                case BattleState.Online_Ending:
                {
                    // The game keeps stepping through the ending delay, so the session is still
                    // serviced while the stats are sent.
                    UpdateGameState();

                    // count down
                    timer -= Time.deltaTime;

                    if(timer <= 0f)
                    {
                        Singleton<GameManager>.Instance.LoadOnlineLobbyScene();    
                        SetTimer(1f);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Stores the new state, then runs its one-time entry actions. Calling it again with the
        /// same state repeats those actions, for example reinitialising the game state or
        /// restarting the timer.
        /// </summary>
        private void ChangeBattleState(BattleState state)
        {
            currentBattleState = state;

            switch (currentBattleState)
            {
                case BattleState.Init:
                {
                    Singleton<SoundManager>.Instance.playBGM(BGMType.Main);

                    InitGameState();
                    
                    // AI is created only in CPU modes. In other modes `battleAI` keeps its
                    // previous value, which starts as null.
                    if(Singleton<GameManager>.Instance.isVsCPU)
                    {
                        if(Singleton<GameManager>.Instance.isVsHitConfirmCPU)
                        {
                            hitConfirmSpecialMoveFlag = false;
                            hitConfirmDamageFlag = false;
                            battleAI = new HitConfirmAI(this);

                            if(messageSubMenu != null)
                            {
                                string text = "Attack the opponent and confirm whether it's hit or blocked.\n";
                                text += "Press the attack button one more time only on hit.";

                                messageSubMenu.SetText(text, 10f, 2f, false);
                                // With this flag set, `CheckUpdatePause` holds the battle while
                                // the message is open, so the instructions are read before the
                                // first round starts.
                                messageSubMenu.forcePauseBattleAfterMessageEnded = true;
                                messageSubMenu.StartMenu();
                            }
                        }
                        else if(Singleton<GameManager>.Instance.isVsWhiffPunishCPU)
                        {
                            battleAI = new WhiffPunishAI(this);

                            if(messageSubMenu != null)
                            {
                                string text = "Wait for the opponent to perform an attack and attack back.\n";
                                text += "Press the attack button two times to KO the opponent.";

                                messageSubMenu.SetText(text, 10f, 2f, false);
                                messageSubMenu.forcePauseBattleAfterMessageEnded = true;
                                messageSubMenu.StartMenu();
                            }
                        }
                        else if(Singleton<GameManager>.Instance.isVsParryCPU)
                        {
                            battleAI = new ParryMinigameAI(this);

                            if(messageSubMenu != null)
                            {
                                string text = "React to the opponent movement by pressing forward to Parry.\n";
                                text += "Then press the attack button two times to KO the opponent.";

                                messageSubMenu.SetText(text, 10f, 2f, false);
                                messageSubMenu.forcePauseBattleAfterMessageEnded = true;
                                messageSubMenu.StartMenu();
                            }
                        }
                        else if(Singleton<GameManager>.Instance.isArcadeMode)
                        {
                            battleAI = GetArcadeBattleAI();
                        }
                        else if(Singleton<GameManager>.Instance.isArcadeSurvival)
                        {
                            // Reset to 0 so `GetP2InputData` rebuilds the AI when the arcade index
                            // later differs. For example, a move to index 1 builds ArcadeBlockerAI
                            // for stage 2.
                            currentArcadeSurvivalIndex = 0;
                            battleAI = GetArcadeBattleAI();
                        }
                        else if(Singleton<GameManager>.Instance.isVsArcadeCPU)
                        {
                            battleAI = GetArcadeBattleAI();
                        }
                        else if(Singleton<GameManager>.Instance.isVsFreeTraining)
                        {
                            battleAI = new BattleAI(this);
                        }
                        else if(Singleton<GameManager>.Instance.isVsTutorial)
                        {
                            battleAI = new TutorialAI(this);
                            // The tutorial controller works on `LocalGameState` directly, and
                            // `RunFrameOffline` passes every input pair through it before the
                            // local update.
                            tutorialController = new TutorialController(LocalGameState, (TutorialAI)battleAI, messageSubMenu);
                        }
                        else
                        {
                            battleAI = new BattleAI(this);
                        }
                    }
                    break;
                }
                case BattleState.Online_WaitForOpponent:
                {
                    isInitOnline = false;
                    // Starts the connection timeout (12 s) and re-arms the one-time session start
                    // done in `UpdateBattleState`.
                    SetTimer(waitForOpponentTimeout);
                    break;
                }
                case BattleState.Online_Disconnected:
                {
                    SetTimer(disconnectedTime);

                    // Release P2P connection
                    Singleton<EOSManager>.Instance.NotifyMatchEndedWithDisconnect();
                    break;
                }
                case BattleState.Online_Ending:
                {
                    // Whoever has reached `maxRoundWon` round wins is recorded as the winner,
                    // fighter 1 first. If neither has reached it, no stat is sent.
                    SetTimer(onlineEndingTime);
                    
                    // record Match
                    // Player1 Win
                    if(fighter1RoundWon >= maxRoundWon)
                    {
                        Singleton<GameManager>.Instance.SendStatGameWonOnline(true);
                    }
                    // Player2 Win
                    else if(fighter2RoundWon >= maxRoundWon)
                    {
                        Singleton<GameManager>.Instance.SendStatGameWonOnline(false);    
                    }
                    break;
                }
            }
        }

#region Online
        /// <summary>
        /// Builds the GGPO player list from the battle id list for the host or joiner role, and
        /// starts a spectator session otherwise. `online.Init` comes first so `currentGameState`
        /// switches to the new `online.gs`.
        /// </summary>
        private void InitOnlineSession()
        {
            if(Singleton<GameManager>.Instance.isOnlineVs)
            {
                online.Init(new GameState(), new FootsiesGGPO.NonGameState());

                var playerIdList = Singleton<NetworkService>.Instance.onlineBattleIdList;
                List<FootsiesGGPO.GGPOPlayer> players = new List<FootsiesGGPO.GGPOPlayer>();

                // As host, entry 0 is the local fighter 1 and entry 1 the remote fighter 2. Every
                // later entry becomes a spectator whose `player_num` is its list index, for
                // example index 3 gives `player_num` 3.
                if(Singleton<GameManager>.Instance.battleMode == BattleMode.OnlineVsHost)
                {
                    // Player1 : local, Player2 : remote, Spectator : all
                    for(int i=0; i < playerIdList.Count; i++)
                    {
                        if(i == 0)
                        {
                            FootsiesGGPO.GGPOPlayer player = new FootsiesGGPO.GGPOPlayer();
                            player.player_num = 0;
                            player.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL;
                            player.userId = playerIdList[i];
                            players.Add(player);
                        }
                        else if(i == 1)
                        {
                            FootsiesGGPO.GGPOPlayer player = new FootsiesGGPO.GGPOPlayer();
                            player.player_num = 1;
                            player.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE;
                            player.userId = playerIdList[i];
                            players.Add(player);
                        }
                        else
                        {
                            FootsiesGGPO.GGPOPlayer spectator = new FootsiesGGPO.GGPOPlayer();
                            spectator.player_num = i;
                            spectator.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_SPECTATOR;
                            spectator.userId = playerIdList[i];
                            players.Add(spectator);
                        }
                    }
                    online.InitSession(players);
                }
                else if(Singleton<GameManager>.Instance.battleMode == BattleMode.OnlineVsJoin)
                {
                    // Player1 : remote, Player2 : local
                    for(int i=0; i < playerIdList.Count; i++)
                    {
                        if(i == 0)
                        {
                            FootsiesGGPO.GGPOPlayer player = new FootsiesGGPO.GGPOPlayer();
                            player.player_num = 0;
                            player.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_REMOTE;
                            player.userId = playerIdList[i];
                            players.Add(player);
                        }
                        else if(i == 1)
                        {
                            FootsiesGGPO.GGPOPlayer player = new FootsiesGGPO.GGPOPlayer();
                            player.player_num = 1;
                            player.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL;
                            player.userId = playerIdList[i];
                            players.Add(player);
                        }
                    }
                    online.InitSession(players);
                }
                else if(Singleton<GameManager>.Instance.battleMode == BattleMode.OnlineVsSpectator)
                {
                    // watching battle Host
                    online.InitSpectator(playerIdList[0]);
                }
            }
        }
#endregion
#region Rollback AI
        /// <summary>
        /// Creates a session with two local players and no user ids. Both pads and the AI feed it
        /// through `RunFrameRollbackAI`, so the rollback AI fight runs on `online.gs` rather than
        /// `LocalGameState`.
        /// </summary>
        private void InitRollbackAISession()
        {
            // Rollback AI
            online.Init(new GameState(), new FootsiesGGPO.NonGameState());
            List<FootsiesGGPO.GGPOPlayer> players = new List<FootsiesGGPO.GGPOPlayer>();
            
            // Player1 : local, Player2 : local
            FootsiesGGPO.GGPOPlayer player1 = new FootsiesGGPO.GGPOPlayer();
            player1.player_num = 0;
            player1.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL;
            players.Add(player1);

            FootsiesGGPO.GGPOPlayer player2 = new FootsiesGGPO.GGPOPlayer();
            player2.player_num = 1;
            player2.type = FootsiesGGPO.GGPOPlayerType.GGPO_PLAYERTYPE_LOCAL;
            players.Add(player2);

            online.InitRollbackAISession(players);
        }
#endregion

#region GameState
        /// <summary>
        /// For sessions only the step counter is reset, because the session owns its state.
        /// Offline, the local round is reinitialised. In every mode the handlers are then attached
        /// to the current state, the frame accumulator is cleared and buffered input is dropped.
        /// </summary>
        private void InitGameState()
        {
            if(Singleton<GameManager>.Instance.isOnlineVs || isVsRollbackAI)
            {
                gameStepCount = 0;
            }
            else
            {
                LocalGameState.InitRound();   
            }
            // The lambda reads `secretAttackHandler` when the event fires, so subscribers added
            // after Init still receive it.
            currentGameState.secretAttackHandler = fighter => { if(secretAttackHandler != null) secretAttackHandler(fighter); };
            
            // Clearing the accumulator prevents time spent before Init from producing an immediate
            // game step.
            deltaTimeSum = 0f;

            currentGameState.damageHandler = OnDamage;
            // Restarts the fps sampling point, so the first sample does not include the time
            // before Init.
            lastGameStateTime = Time.realtimeSinceStartup;
            // Drops presses buffered during menus or waiting, so they do not act in the first
            // step.
            Singleton<InputManager>.Instance.ClearBattleInputBuffers();
        }

        /// <summary>
        /// Each contact goes on to damageHandler. A hit that lands or breaks the guard also shows its
        /// kind on the hit banner.
        /// </summary>
        private void OnDamage(Fighter fighter, Vector2 position, DamageResult result)
        {
            if(damageHandler != null)
            {
                damageHandler(fighter, position, result);
            }

            // Every contact reaches `damageHandler`, but the banner is updated only for Damage and
            // GuardBreak results.
            if(hitInfoController != null && (result == DamageResult.Damage || result == DamageResult.GuardBreak))
            {
                hitInfoController.SetHitInfo(GetHitInfoType(fighter, result));
            }
        }

        /// <summary>
        /// Read at the contact, before the reactions start. A guard break is GuardBreak. A hit on
        /// the fighter's counter-hit frames is Counter, on its attack's recovery Punish. A special
        /// is HitConfirm after the hit-confirm press (as the Confirm win reason), Raw without it. A
        /// normal into neutral (idle or walking) is Footsies. Other hits have no banner, and
        /// nothing here tells when Fail applies.
        /// </summary>
        private HitInfoType GetHitInfoType(Fighter fighter, DamageResult result)
        {
            // `fighter` is the one receiving the contact. The attacker is the other one of the
            // pair.
            Fighter attacker = fighter == fighter1 ? fighter2 : fighter1;

            // The checks run in priority order, and the first match wins. For example, a special
            // landing while the target is in counter-hit frames shows Counter, not HitConfirm or
            // Raw.
            if(result == DamageResult.GuardBreak)
            {
                return HitInfoType.GuardBreak;
            }
            else if(fighter.isCounterHitFrame)
            {
                return HitInfoType.Counter;
            }
            else if(fighter.isAttackRecovery)
            {
                return HitInfoType.Punish;
            }
            else if(attacker.isSpecialAttack)
            {
                return attacker.isHitConfirmAttackPressed ? HitInfoType.HitConfirm : HitInfoType.Raw;
            }
            else if(attacker.isNormalAttack && fighter.isNeutral)
            {
                return HitInfoType.Footsies;
            }

            return HitInfoType.None;
        }

        /// <summary>
        /// One game step per 1/60 s (about 0.01667 s), independent of render rate.
        /// </summary>
        const float targetDeltaTime = 1f / 60f;
        float lastGameStateTime = 0f;
        float deltaTimeSum = 0f;
        /// <summary>
        /// Steps per real second, averaged over 60 steps. An average gap of 0.0167 s gives about
        /// 60.
        /// </summary>
        public float fps = 0f;
        List<float> frameTimeList = new List<float>();
        /// <summary>
        /// Incremented before each step runner, so `RunFrameOnline` first sees 1 after a reset, and
        /// every fifth step is a multiple of 5.
        /// </summary>
        int gameStepCount = 0;
        
        /// <summary>
        /// Adds rendered frame time to an accumulator and runs at most one game step when it
        /// reaches 1/60 s. At 65 fps (about 0.0154 s per frame), the first frame does not step and
        /// the second reaches about 0.0308 and steps.
        /// </summary>
        private void UpdateGameState()
        {
            if(currentGameState == null)
            {
                return;
            }

            deltaTimeSum += Time.deltaTime;

            // Randomly dropped frame data is generated if "Idle" function is not called.
            // Need to call once per frame.
            if(Singleton<GameManager>.Instance.isOnlineVs)
            {
                online.Idle(1);
            }
            
            if(deltaTimeSum >= targetDeltaTime)
            {
                // Real time between consecutive steps, collected for the fps average.
                frameTimeList.Add(Time.realtimeSinceStartup - lastGameStateTime);
                lastGameStateTime = Time.realtimeSinceStartup;

                if(frameTimeList.Count >= 60)
                {
                    float sum = 0f;

                    foreach(var f in frameTimeList)
                    {
                        sum += f;
                    }

                    float average = sum / frameTimeList.Count;
                    fps = 1f / average;
                    frameTimeList.Clear();
                }

                // gameStepCount counts game steps, not rendered frames. RunFrameOnline reads it
                // to pace frame-delay waits, and InitGameState resets it to zero for online and
                // rollback AI sessions.
                gameStepCount++;

                if(Singleton<GameManager>.Instance.isOnlineVs)
                {
                    RunFrameOnline();
                }
                else if(isVsRollbackAI)
                {
                    RunFrameVsRollBackAI();
                }
                else
                {
                    RunFrameOffline();
                }
                
                // Removes every whole step from the accumulator, not just one, so after a 0.05 s
                // hitch only one step runs and the backlog is dropped rather than caught up.
                while(deltaTimeSum >= targetDeltaTime)
                {
                    deltaTimeSum -= targetDeltaTime;
                }
            }
        }

        /// <summary>
        /// Offline step: read both buffered inputs, let the AI replace player 2, apply the minigame
        /// input limits to player 1, then advance `LocalGameState`.
        /// </summary>
        private void RunFrameOffline()
        {
            ulong[] inputs = Singleton<InputManager>.Instance.GetBattleInputBuffers();

            inputs[0] = GetP1InputData(inputs[0]);
            inputs[1] = GetP2InputData(inputs[1]);

            // limit P1 input during the round in the minigames
            if(Singleton<GameManager>.Instance.isVsWhiffPunishCPU)
            {
                if(currentGameState.currentRoundState == GameState.RoundState.Intro ||
                    currentGameState.currentRoundState == GameState.RoundState.Fight)
                {
                    // In the whiff-punish minigame, fighter 1 may only attack during Intro and
                    // Fight. LEFT|ATTACK becomes ATTACK alone, and LEFT alone becomes 0.
                    if((inputs[0] & InputManager.INPUT_ATTACK) > 0)
                    {
                        inputs[0] = InputManager.INPUT_ATTACK;
                    }
                    else
                    {
                        inputs[0] = 0;
                    }
                }
            }
            else if(Singleton<GameManager>.Instance.isVsParryCPU)
            {
                if(currentGameState.currentRoundState == GameState.RoundState.Intro ||
                    currentGameState.currentRoundState == GameState.RoundState.Fight)
                {
                    // In the parry minigame, the LEFT bit is cleared unless attack is also held.
                    // With attack held, the whole input passes through unchanged.
                    if((inputs[0] & InputManager.INPUT_ATTACK) > 0)
                    {
                        // keep input as is
                    }
                    else
                    {
                        inputs[0] = inputs[0] & ~InputManager.INPUT_LEFT;
                    }
                }
            }
            else if(Singleton<GameManager>.Instance.isVsTutorial)
            {
                if(tutorialController != null)
                {
                    inputs = tutorialController.ProcessInputs(inputs);
                }
            }

            LocalGameState.Update(inputs, 0);
        }

        /// <summary>
        /// Online step: on every fifth step, one unit of the session's recommended frame delay is
        /// used up by skipping that step. With a delay of 3, steps 5, 10 and 15 are skipped.
        /// Otherwise the session advances one frame.
        /// </summary>
        private void RunFrameOnline()
        {
            // Frame waiting for Frame Delay
            if(gameStepCount % 5 == 0)
            {
                if(online.ngs.recommend_frame_delay > 0)
                {
                    online.ngs.recommend_frame_delay--;
                    return;
                }
            }

            var result = online.RunFrame();

            // shutdown session if watching host battle end
            if(result != FootsiesGGPO.GGPOErrorCode.GGPO_ERRORCODE_SUCCESS)
            {
                // Only spectators react to a failed frame, returning to the lobby when the host
                // has timed out, or when a timeout notice arrives after a fighter has already won
                // the match. Other error codes are left alone, and the next step tries again.
                if(Singleton<GameManager>.Instance.battleMode == BattleMode.OnlineVsSpectator)
                {
                    bool isMatchOver = (online.gs.fighter1RoundWon >= maxRoundWon || online.gs.fighter2RoundWon >= maxRoundWon);

                    // Notify or No Host Return
                    if((result == FootsiesGGPO.GGPOErrorCode.GGPO_ERRORCODE_SPECTATOR_TIMEOUT_NOTIFY && isMatchOver) ||
                        (result == FootsiesGGPO.GGPOErrorCode.GGPO_ERRORCODE_SPECTATOR_TIMEOUT))
                    {
                        Singleton<GameManager>.Instance.LoadOnlineLobbyScene();    
                    }
                }
            }
        }
#endregion
#region Rollback AI
        /// <summary>
        /// Rollback-AI step: Idle is called once per game step here, while online play calls it
        /// every rendered frame in `UpdateGameState`. Both inputs, with player 2 from the AI, go
        /// into the session.
        /// </summary>
        private void RunFrameVsRollBackAI()
        {
            online.Idle(1);

            ulong[] inputs = Singleton<InputManager>.Instance.GetBattleInputBuffers();

            inputs[0] = GetP1InputData(inputs[0]);
            inputs[1] = GetP2InputData(inputs[1]);

            online.RunFrameRollbackAI(inputs);
        }
#endregion

        /// <summary>
        /// Drives the result screens while the round is in Result, and hides them on the first
        /// update after it leaves Result.
        /// </summary>
        private void UpdateResult()
        {
            if(resultController == null)
            {
                return;
            }

            if(currentGameState.currentRoundState == GameState.RoundState.Result)
            {
                // An inactive result object means this is the first Result frame, so it is
                // initialised once before being fed the state each frame.
                if(!resultController.gameObject.activeSelf)
                {
                    resultController.InitResult();
                }
                resultController.UpdateFlag(currentGameState);

                if(resultController.isEnded && !resultController.isRematch)
                {
                    // back to char select
                    Singleton<GameManager>.Instance.LoadBattleEnd();
                }
                // A rematch against the rollback AI starts a new session, as Start does: the
                // running one would roll the restarted match back into its saved Result state.
                else if(resultController.isRematch && isVsRollbackAI && currentGameState.currentRoundState != GameState.RoundState.Result)
                {
                    online.EndSession();
                    InitRollbackAISession();
                }

                if(resultController2 != null)
                {
                    if(!resultController2.gameObject.activeSelf)
                    {
                        resultController2.InitResult();
                    }
                    resultController2.UpdateFlag(currentGameState);
                }
            }
            else
            {
                // Leaving Result for any reason, such as a rematch, closes whichever result
                // screens are still open.
                if(resultController.gameObject.activeSelf)
                {
                    resultController.EndResult();
                }

                if(resultController2 != null)
                {
                    if(resultController2.gameObject.activeSelf)
                    {
                        resultController2.EndResult();
                    }
                }      
            }
        }

        /// <summary>
        /// Passes the request to the session only in online versus. Every other mode ignores it.
        /// </summary>
        public void DisconnectPlayer(int player)
        {
            if(Singleton<GameManager>.Instance.isOnlineVs)
            {
                online.DisconnectPlayer(player);
            }
        }

        /// <summary>
        /// Ends the session in every mode, including rollback AI, and closes P2P connections only
        /// when the battle was online.
        /// </summary>
        public void Shutdown()
        {
            online.EndSession();

            if(Singleton<GameManager>.Instance != null)
            {
                // Release P2P connection
                if(Singleton<GameManager>.Instance.isOnlineVs)
                {
                    Singleton<EOSManager>.Instance.CloseAllP2PConnections();
                }
            }
        }

        /// <summary>
        /// Player 1 input passes through unchanged. All player 1 filtering is done in
        /// `RunFrameOffline`.
        /// </summary>
        private ulong GetP1InputData(ulong p1Input)
        {
            return p1Input;
        }

        /// <summary>
        /// Player 2 input is replaced by the AI, except in free training with P2 set to PLAYER.
        /// OFF sends no input at all.
        /// </summary>
        private ulong GetP2InputData(ulong p2Input)
        {
            if(battleAI != null)
            {
                if(Singleton<GameManager>.Instance.isVsFreeTraining)
                {
                    if(Singleton<GameManager>.Instance.trainingOptions.p2Control != TrainingOptions.P2ControlType.PLAYER)
                    {
                        if(Singleton<GameManager>.Instance.trainingOptions.p2Control == TrainingOptions.P2ControlType.OFF)
                        {
                            p2Input = 0;
                        }
                        else
                        {
                            p2Input = battleAI.getNextAIInput();    
                        }
                    }
                }
                else if(Singleton<GameManager>.Instance.isArcadeSurvival)
                {
                    // Update Battle AI
                    if(currentArcadeSurvivalIndex != Singleton<GameManager>.Instance.arcadeModeIndex)
                    {
                        currentArcadeSurvivalIndex = Singleton<GameManager>.Instance.arcadeModeIndex;
                        battleAI = GetArcadeBattleAI();
                    }

                    p2Input = battleAI.getNextAIInput();
                }
                else
                {
                    p2Input = battleAI.getNextAIInput();
                }
            }

            return p2Input;
        }
#region Hit Confirm Minigame
        /// <summary>
        /// Judges hit-confirm attempts. An attempt opens when fighter 2 is damaged or blocks
        /// fighter 1's neutral special. It succeeds when the round reaches KO with fighter 2 dead
        /// after a hit, and fails when fighter 2 returns to idle first, which ends the round
        /// through `RequestHitConfirmDead`.
        /// </summary>
        private void UpdateHitConfirmMode()
        {
            if(currentGameState.currentRoundState == GameState.RoundState.KO)
            {
                // check Success or not
                if(hitConfirmDamageFlag)
                {
                    if(currentGameState.fighter2.currentActionID == Fighter.ACTION_DEAD)
                    {
                        // Success
                        if(hitConfirmDamageFlag)
                        {
                            // Text comes from the streak before the increment: the first success
                            // shows "GOOD!", the second "NICE!", and the fifth and later
                            // "FOOTSIES!".
                            trainingText.text += GetSuccessText() + "\n";
                            successCount++;
                        }
                    }
                }

                // Both flags are cleared on every KO frame, so each round starts a fresh attempt.
                hitConfirmDamageFlag = false;
                hitConfirmSpecialMoveFlag = false;
            }
            else
            {
                if(currentGameState.currentRoundState == GameState.RoundState.Intro)
                {
                    trainingText.text = string.Empty;
                }

                if(hitConfirmDamageFlag || hitConfirmSpecialMoveFlag)
                {
                    if(currentGameState.fighter2.currentActionID == Fighter.ACTION_IDLE)   // idle
                    {
                        // fail
                        if(hitConfirmDamageFlag)
                        {
                            {
                                // The confirm frame is recorded for every failed hit, before
                                // deciding the message. A value above 0 means the press came too
                                // late, and 0 or below means no press.
                                Singleton<GameManager>.Instance.statPlayer1.cancelFrameList.Add(currentGameState.fighter1.currentHitConfirmFrame);
                            }

                            if(currentGameState.fighter1.currentHitConfirmFrame > 0)
                            {
                                trainingText.text = "TOO SLOW!\n";
                            }
                            else
                            {
                                trainingText.text = "PRESS ATTACK ON HIT\n";
                            }   
                        }
                        else
                        {
                            trainingText.text = "DON'T ATTACK ON BLOCK\n";
                        }

                        hitConfirmDamageFlag = false;
                        hitConfirmSpecialMoveFlag = false;
                        successCount = 0;

                        // KO Opponent
                        currentGameState.fighter1.RequestHitConfirmDead();
                    }
                }
                else if(!hitConfirmDamageFlag && !hitConfirmSpecialMoveFlag)
                {
                    if(currentGameState.fighter2.currentActionID == Fighter.ACTION_DAMAGE)
                    {
                        hitConfirmDamageFlag = true;
                    }

                    if(currentGameState.fighter1.currentActionID == Fighter.ACTION_N_SPECIAL &&
                        currentGameState.fighter2.currentActionID == Fighter.ACTION_GUARD)
                    {
                        hitConfirmSpecialMoveFlag = true;
                    }
                }
            }
        }
#endregion

#region Whiff Punish Minigame
        /// <summary>
        /// Judges whiff-punish attempts. Fighter 2 starting a normal attack records its frame.
        /// Fighter 1's normal attack is then timed against it, or called "TOO FAST!" if fighter 2
        /// had not started. The round is ended as a failure when fighter 1 returns to neutral or
        /// when fighter 2 recovers unanswered.
        /// </summary>
        private void UpdateWhiffPunishMode()
        {
            if(currentGameState.currentRoundState == GameState.RoundState.KO)
            {
                // check Success or not
                if(whiffPunishAttackFlag2)
                {
                    if(currentGameState.fighter2.currentActionID == Fighter.ACTION_DEAD)
                    {
                        // Success
                        trainingText.text += GetSuccessText() + "\n";
                        successCount++;
                    }
                }

                whiffPunishAttackFlag1 = false;
                whiffPunishAttackFlag2 = false;
                whiffPunishDamagedFlag = false;
            }
            else
            {
                if(currentGameState.currentRoundState == GameState.RoundState.Intro)
                {
                    trainingText.text = string.Empty;
                }

                // This is checked before fighter 2's attack start is detected in the same update,
                // so attacks starting on the same step show "TOO FAST!".
                if(whiffPunishAttackFlag1)
                {
                    if(currentGameState.fighter1.currentActionID == Fighter.ACTION_IDLE ||
                        currentGameState.fighter1.currentActionID == Fighter.ACTION_WALK_FORWARD ||
                        currentGameState.fighter1.currentActionID == Fighter.ACTION_WALK_BACKWARD)
                    {
                        whiffPunishAttackFlag1 = false;
                        successCount = 0;

                        // KO Opponent
                        currentGameState.fighter1.RequestHitConfirmDead();
                    }
                }
                else
                {
                    if(currentGameState.fighter1.isNormalAttack)
                    {
                        whiffPunishAttackFlag1 = true;

                        if(whiffPunishAttackFlag2)
                        {
                            // Delay in game frames from fighter 2's attack start. For example, a
                            // start at frame 100 and an answer at 112 shows "FRAME 12".
                            int frame = currentGameState.frameNumber - whiffPunishAttackStartFrame;

                            {
                                Singleton<GameManager>.Instance.statPlayer1.cancelFrameList.Add(frame);
                            }

                            trainingText.text = "FRAME " + frame + "\n";
                        }
                        else
                        {
                            trainingText.text = "TOO FAST!\n";
                        }
                    }
                }

                if(whiffPunishAttackFlag2)
                {
                    if(currentGameState.fighter2.currentActionID == Fighter.ACTION_IDLE ||
                        currentGameState.fighter2.currentActionID == Fighter.ACTION_WALK_FORWARD ||
                        currentGameState.fighter2.currentActionID == Fighter.ACTION_WALK_BACKWARD)
                    {
                        // If fighter 1's normal attack is still before its last frame, the failure
                        // is held back, giving the answer a chance to land.
                        if(currentGameState.fighter1.isNormalAttack &&
                            currentGameState.fighter1.currentActionFrame < currentGameState.fighter1.currentActionFrameCount-1)
                        {
                            // wait for last frame
                        }
                        else
                        {
                            whiffPunishAttackFlag2 = false;
                            successCount = 0;

                            // KO Opponent
                            currentGameState.fighter1.RequestHitConfirmDead();

                            if(whiffPunishDamagedFlag)
                            {
                                trainingText.text += "PRESS ATTACK ONE MORE TIME ON HIT\n";
                            }
                            else
                            {
                                trainingText.text += "TOO SLOW!\n";
                            }
                        }
                    }
                    else if(currentGameState.fighter2.currentActionID == Fighter.ACTION_DAMAGE)
                    {
                        whiffPunishDamagedFlag = true;     
                    }
                }
                else
                {
                    if(currentGameState.fighter2.isNormalAttack)
                    {
                        whiffPunishAttackFlag2 = true;
                        whiffPunishAttackStartFrame = currentGameState.frameNumber;
                    }
                }
            }
        }
#endregion

#region ParryMinigame
        /// <summary>
        /// Judges parry attempts. Fighter 2 walking forward starts the clock, and the delay until
        /// fighter 1's parry window opens becomes the frame count. After a parry, either fighter
        /// returning to neutral is a failure. At KO, the flags decide which message explains a
        /// loss, and all parry state is reset.
        /// </summary>
        private void UpdateParryMode()
        {
            if(currentGameState.currentRoundState == GameState.RoundState.KO)
            {
                // The KO checks run in order, so one message is shown: success needs fighter 2
                // dead, and the two failure messages need fighter 1 dead.
                if(parryMinigameParrySuccessFlag && currentGameState.fighter2.currentActionID == Fighter.ACTION_DEAD)
                {
                    // Success
                    parryMinigameParrySuccessFlag = false;
                    trainingText.text += GetSuccessText() + "\n";
                    successCount++;
                }
                else if(!parryMinigameParrySuccessFlag && parryMinigameParryOnFlag && currentGameState.fighter1.currentActionID == Fighter.ACTION_DEAD)
                {
                    // fail because of timing
                    parryMinigameParryOnFlag = false;
                    successCount = 0;
                    trainingText.text += "DON'T PRESS FORWARD TOO FAST!\n";
                }
                else if(!parryMinigameParrySuccessFlag && parryMinigameStartMoving && currentGameState.fighter1.currentActionID == Fighter.ACTION_DEAD)
                {
                    // fail
                    parryMinigameStartMoving = false;
                    successCount = 0;
                    trainingText.text += "PRESS FORWARD BEFORE YOU GET HIT!\n";
                }

                parryMinigameParryOnFlag = false;
                parryMinigameParrySuccessFlag = false;
                parryMinigameStartMoving = false;
                parryMinigameStartFrame = -1;
                parryMinigameFrameCount = -1;
            }
            else
            {
                if(currentGameState.currentRoundState == GameState.RoundState.Intro)
                {
                    trainingText.text = string.Empty;
                    // During Intro only the text is cleared, and no parry checks run.
                    return;
                }

                // check Success
                if(parryMinigameParrySuccessFlag)
                {
                    if(currentGameState.fighter1.currentActionID == Fighter.ACTION_IDLE ||
                        currentGameState.fighter1.currentActionID == Fighter.ACTION_WALK_FORWARD ||
                        currentGameState.fighter1.currentActionID == Fighter.ACTION_WALK_BACKWARD ||
                        currentGameState.fighter2.currentActionID == Fighter.ACTION_IDLE ||
                        currentGameState.fighter2.currentActionID == Fighter.ACTION_WALK_FORWARD ||
                        currentGameState.fighter2.currentActionID == Fighter.ACTION_WALK_BACKWARD)
                    {
                        successCount = 0;

                        // KO Opponent
                        currentGameState.fighter1.RequestHitConfirmDead();

                        trainingText.text += "KO THE OPPONENT AFTER PARRY!\n";
                    }
                }
                else
                {
                    if(currentGameState.fighter1.isParry)
                    {
                        parryMinigameParrySuccessFlag = true;

                        // The count is kept if the parry window already measured it. Otherwise it
                        // is taken now, for example a start at frame 200 and a parry at frame 215
                        // shows "FRAME 15".
                        if(parryMinigameFrameCount == -1)
                        {
                            parryMinigameFrameCount = currentGameState.frameNumber - parryMinigameStartFrame;
                        }

                        {
                            Singleton<GameManager>.Instance.statPlayer1.cancelFrameList.Add(parryMinigameFrameCount);
                        }

                        trainingText.text = "FRAME " + parryMinigameFrameCount + "\n";
                    }
                }

                if(!parryMinigameParryOnFlag)
                {
                    // The parry window counts only after fighter 2 has started moving. An earlier
                    // window sets nothing here.
                    if(currentGameState.fighter1.parryOnFrame > 0)
                    {
                        if(parryMinigameStartMoving)
                        {
                            parryMinigameParryOnFlag = true;

                            parryMinigameFrameCount = currentGameState.frameNumber - parryMinigameStartFrame;
                        }
                    }
                }

                if(!parryMinigameStartMoving)
                {
                    if(currentGameState.fighter2.currentActionID == Fighter.ACTION_WALK_FORWARD)
                    {
                        parryMinigameStartMoving = true;
                        parryMinigameStartFrame = currentGameState.frameNumber;
                    }
                    else
                    {
                        // Before fighter 2 moves, any fighter 1 action other than idle or dead
                        // during Fight ends the round as a failure.
                        if(currentGameState.currentRoundState == GameState.RoundState.Fight &&
                            currentGameState.fighter1.currentActionID != Fighter.ACTION_IDLE &&
                            currentGameState.fighter1.currentActionID != Fighter.ACTION_DEAD)
                        {
                            successCount = 0;
                            currentGameState.fighter1.RequestHitConfirmDead();
                            trainingText.text += "WAIT FOR THE OPPONENT TO MOVE!\n";
                        }
                    }
                }
            }
        }
#endregion

#region Tutorial
        /// <summary>
        /// All tutorial logic lives in the controller, and it runs after the state update, the same
        /// as the minigame checks.
        /// </summary>
        private void UpdateTutorialMode()
        {
            if(tutorialController != null)
            {
                tutorialController.Update();
            }
        }
#endregion

        /// <summary>
        /// Maps the streak so far to a rating. 0 gives "GOOD!", 1 "NICE!", 2 "GREAT!", 3
        /// "GODLIKE!", and 4 or more "FOOTSIES!".
        /// </summary>
        private string GetSuccessText()
        {
            if(successCount >= 4)
            {
                return "FOOTSIES!";
            }
            else if(successCount >= 3)
            {
                return "GODLIKE!";
            }
            else if(successCount >= 2)
            {
                return "GREAT!";
            }
            else if(successCount >= 1)
            {
                return "NICE!";
            }
            
            return "GOOD!";
        }

        /// <summary>
        /// Builds a new list each call, and it is empty when there is no current state or nobody is
        /// dead.
        /// </summary>
        private List<Fighter> GetDeadFighters()
        {
            List<Fighter> fighters = new List<Fighter>();

            if(currentGameState != null)
            {
                foreach(Fighter f in currentGameState.fighters)
                {
                    if(f.isDead)
                    {
                        fighters.Add(f);
                    }
                }
            }

            return fighters;
        }

        /// <summary>
        /// Returns true when this frame's game step should be skipped. In training it uses the
        /// training pause menu, and it returns false when no menu is assigned.
        /// </summary>
        private bool CheckUpdatePause()
        {
            PauseController currentPauseController = pauseController;

            if(Singleton<GameManager>.Instance.isVsFreeTraining)
            {
                currentPauseController = pauseControllerTraining;
            }

            if(currentPauseController == null)
            {
                return false;
            }

            if(messageSubMenu != null)
            {
                if(messageSubMenu.isOpen)
                {
                    // A message opened with `isPauseBattle` holds the game without involving the
                    // pause menu.
                    if(messageSubMenu.isPauseBattle)
                    {
                        return true;
                    }
                }
            }

            if(Singleton<GameManager>.Instance.isVsHitConfirmCPU)
            {
                // The pause menu cannot be opened while a hit-confirm or whiff-punish attempt is
                // in progress, so the press is ignored rather than queued.
                if(hitConfirmDamageFlag || hitConfirmSpecialMoveFlag)
                {
                    return false;
                }
            }

            if(Singleton<GameManager>.Instance.isVsWhiffPunishCPU)
            {
                if(whiffPunishAttackFlag1 || whiffPunishAttackFlag2)
                {
                    return false;
                }
            }

            if(Singleton<GameManager>.Instance.isVsWhiffPunishCPU)
            {
                if(whiffPunishAttackFlag1 || whiffPunishAttackFlag2)
                {
                    return false;
                }
            }

            // no Pause function on Online Battle
            if(!Singleton<GameManager>.Instance.isBattlePausing)
            {
                if(Singleton<InputManager>.Instance.IsPausePressed())
                {
                    Singleton<GameManager>.Instance.isBattlePausing = true;
                    // The pause menu still opens online, but returning false lets the online
                    // simulation keep stepping.
                    currentPauseController.StartPause();

                    if(Singleton<GameManager>.Instance.isOnlineVs)
                    {
                        return false;
                    }

                    return true;
                }
            }
            else
            {
                // Closing the menu clears the pausing flag and the input buffers, so the button
                // that closed the menu does not act in the next step. The frame that sees the
                // close still counts as paused offline.
                if(!currentPauseController.isPause)
                {
                    Singleton<GameManager>.Instance.isBattlePausing = false;
                    Singleton<InputManager>.Instance.ClearBattleInputBuffers();
                }

                if(Singleton<GameManager>.Instance.isOnlineVs)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Debug stepping: F1 toggles the hold, and while held, pressing F2 lets one frame through.
        /// Online play is never held.
        /// </summary>
        private bool CheckUpdateDebugPause()
        {
            if(Singleton<GameManager>.Instance.isOnlineVs)
            {
                return false;
            }

            if(Input.GetKeyDown(KeyCode.F1))
            {
                isDebugPause = !isDebugPause;
            }

            if(isDebugPause)
            {
                if(Input.GetKeyDown(KeyCode.F2))
                {
                    return false;
                }
                return true;
            }

            return false;
        }

#region MouseCursor
        private float mouseVisibleTimer = 0f;
        private float mouseVisibleTime = 1f;
        private Vector3 lastMousePosition = Vector3.zero;

        /// <summary>
        /// The cursor stays visible while paused or while chat is open. Otherwise it shows for
        /// `mouseVisibleTime` (1 s) after the mouse last moved, then hides.
        /// </summary>
        private void UpdateMouseCursor()
        {
            bool isCursorVisible = false;

            if(Singleton<GameManager>.Instance.isBattlePausing)
            {
                isCursorVisible = true;
            }
            else if(isChatOn)
            {
                isCursorVisible = true;
            }
            else
            {
                if(Input.mousePosition != lastMousePosition)
                {
                    mouseVisibleTimer = mouseVisibleTime;
                }

                lastMousePosition = Input.mousePosition;

                mouseVisibleTimer -= Time.deltaTime;

                if(mouseVisibleTimer > 0)
                {
                    isCursorVisible = true;
                }
            }

            // don't set every frame
            if(Cursor.visible != isCursorVisible)
            {
                Cursor.visible = isCursorVisible;
            }
        }
#endregion

        // UI functions
        public bool IsHitConfirmPressed(bool getP1)
        {
            // Each accessor reads through `currentGameState`, so UI sees session fighters in
            // online and rollback-AI play.
            if(getP1)
            {
                return fighter1.isHitConfirmAttackPressed;
            }
            else
            {
                return fighter2.isHitConfirmAttackPressed;
            }
        }

        public int GetHitConfirmFrame(bool getP1)
        {
            return currentGameState.GetHitConfirmFrame(getP1);
        }
        
        /// <summary>
        /// Reports whether the other fighter is in damage. Asking for player 1 checks fighter 2.
        /// </summary>
        public bool IsOpponentDamage(bool getP1)
        {
            if(getP1)
            {
                return fighter2.isDamage;
            }
            else
            {
                return fighter1.isDamage;
            }
        }

        /// <summary>
        /// Frame advantage for the UI. Display turns on when either fighter is in hit stun and
        /// turns off once neither is in a hit, guard or parry action, or either becomes always
        /// cancelable. Each call updates this latch.
        /// </summary>
        public int GetFrameAdvantage(bool getP1)
        {
            // update showing status
            if(isShowingFrameAdv)
            {
                bool isHit = false;

                if(fighter1.currentActionID == Fighter.ACTION_DAMAGE ||
                    fighter1.currentActionID == Fighter.ACTION_GUARD_BREAK ||
                    fighter1.currentActionID == Fighter.ACTION_GUARD_SPECIAL ||
                    fighter1.currentActionID == Fighter.ACTION_GUARD_CROUCH ||
                    fighter1.currentActionID == Fighter.ACTION_GUARD ||
                    fighter1.currentActionID == Fighter.ACTION_PARRY_SPECIAL ||
                    fighter1.currentActionID == Fighter.ACTION_PARRY_CROUCH ||
                    fighter1.currentActionID == Fighter.ACTION_PARRY_STAND)
                {
                    isHit = true;
                }
                else if(fighter2.currentActionID == Fighter.ACTION_DAMAGE ||
                    fighter2.currentActionID == Fighter.ACTION_GUARD_BREAK ||
                    fighter2.currentActionID == Fighter.ACTION_GUARD_SPECIAL ||
                    fighter2.currentActionID == Fighter.ACTION_GUARD_CROUCH ||
                    fighter2.currentActionID == Fighter.ACTION_GUARD ||
                    fighter2.currentActionID == Fighter.ACTION_PARRY_SPECIAL ||
                    fighter2.currentActionID == Fighter.ACTION_PARRY_CROUCH ||
                    fighter2.currentActionID == Fighter.ACTION_PARRY_STAND)
                {
                    isHit = true;
                }
                
                // off showing adv.
                if(!isHit || fighter1.isAlwaysCancelable || fighter2.isAlwaysCancelable)
                {
                    isShowingFrameAdv = false;
                }
            }
            else if(fighter1.isInHitStun || fighter2.isInHitStun)
            {
                isShowingFrameAdv = true;
            }

            if(isShowingFrameAdv)
            {
                // NOTE : Bottleneck waiting for Action on reserved damage
                int p1FrameCount = fighter1.currentActionFrameCount;
                int p2FrameCount = fighter2.currentActionFrameCount;
                
                // check reserved action state
	            // Can not transition immediately because cancel conditions occur at the end of action frames
                if(fighter1.reserveDamageActionID != -1)
                {
                    // set hitStun
                    p1FrameCount = fighter1.reservedActionFrameCount + 1;
                }
                
                if(fighter2.reserveDamageActionID != -1)
                {
                    // set hitStun
                    p2FrameCount = fighter2.reservedActionFrameCount + 1;
                }

                int p1FrameLeft = p1FrameCount - fighter1.currentActionFrame;
                // This equals fighter 2's frames left minus fighter 1's. For example, fighter 1 at
                // frame 10 of 20 has 10 left and fighter 2 at frame 3 of 16 has 13 left, so
                // fighter 1 is +3 and fighter 2 is -3.
                int p1FrameAdvantage = p2FrameCount - fighter2.currentActionFrame - p1FrameLeft;

                if(getP1)
                {
                    return p1FrameAdvantage;
                }

                return -p1FrameAdvantage;
            }
            else
            {
                // turn off HIT-STUN/BLOCK-STUN display
	            return 0;
            }
        }

        /*
        Debug Functions for adjusting frame data
        it shows advantages frame in the frame data immediately.
        it does not wait for the action to work.
        */
        public int GetFrameAdvantageForDebug(bool getP1)
        {
            int player1FrameLeft = fighter1.currentActionFrameCount - fighter1.currentActionFrame;
            if(fighter1.isAlwaysCancelable)
            {
                player1FrameLeft = 0;
            }

            int player2FrameLeft = fighter2.currentActionFrameCount - fighter2.currentActionFrame;
            if(fighter2.isAlwaysCancelable)
            {
                player2FrameLeft = 0;
            }

            if(getP1)
            {
                return player2FrameLeft - player1FrameLeft;
            }
            else
            {
                return player1FrameLeft - player2FrameLeft;
            }
        }

        /// <summary>
        /// The single place the online countdowns are started, read by the three online states in
        /// `UpdateBattleState`.
        /// </summary>
        private void SetTimer(float time)
        {
            timer = time;
        }

#region Chat
        /// <summary>
        /// F7 toggles chat in every mode, because it is checked before the online test. The
        /// on-screen chat button is read only online.
        /// </summary>
        private void UpdateChat()
        {
            if(Input.GetKeyDown(KeyCode.F7))
            {
                ToggleChatWindow();
            }

            if(!Singleton<GameManager>.Instance.isOnlineVs)
            {
                return;
            }

            if(chatButton != null)
            {
                if(chatButton.isClicking)
                {
                    ToggleChatWindow();
                }
            }
        }

        private void ToggleChatWindow()
        {
            SetEnableChatWindow(!isChatOn);
        }

        /// <summary>
        /// With chat open, the battle view is scaled to 70% and shifted 235 units left to make room
        /// for the chat window. Closing chat restores full scale at x 0.
        /// </summary>
        private void SetEnableChatWindow(bool isEnable)
        {
            isChatOn = isEnable;

            if(mainBattleWindow != null)
            {
                var mainBattleRect = mainBattleWindow.GetComponent<RectTransform>();
                if(mainBattleRect != null)
                {
                    if(isChatOn)
                    {
                        // fit window size for chat window
                        mainBattleRect.localScale = new Vector3(0.70f, 0.70f, 1f);
                        mainBattleRect.localPosition = new Vector3(-235, 100, 0f);
                    }
                    else
                    {
                        mainBattleRect.localScale = new Vector3(1f, 1f, 1f);
                        mainBattleRect.localPosition = new Vector3(0, 100, 0f);
                    }
                }
            }

            if(chatWindow != null)
            {
                chatWindow.SetActive(isChatOn);
            }
        }

        /// <summary>
        /// Also read by `UpdateMouseCursor`, which keeps the cursor visible while chat is open.
        /// </summary>
        private bool isChatOn = false;
#endregion
        
        // Testing Rollback Session -------------------------------
        public bool testSave = false;
        public bool testLoad = false;

        /// <summary>
        /// The previous buffer is disposed before being replaced, because a NativeArray is not
        /// released by garbage collection.
        /// </summary>
        public void OnTestSave()
        {
            if(buffer.IsCreated)
            {
                buffer.Dispose();
            }

            buffer = GameState.ToNativeBytes(LocalGameState);

            testSave = false;
        }

        /// <summary>
        /// Overwrites `LocalGameState` from the buffer last written by `OnTestSave`. Only the local
        /// state is involved, never the session's.
        /// </summary>
        public void OnTestLoad()
        {
            GameState.FromBytes(LocalGameState, buffer);

            testLoad = false;
        }

        private Unity.Collections.NativeArray<byte> buffer;
    }
}
