/*
 * Keeps game-wide settings, the current battle mode, scene switching and play statistics in one
 * object that lasts across scene loads. Awake prepares the fighter data, and Start reads saved
 * options, high scores and customize slots from PlayerPrefs before a coroutine preloads the battle
 * scene behind a loading text and then opens the title. Menus call the Load methods, which set
 * battleMode and then load a scene by build index. Battle code reads the is-properties to choose
 * behaviour and reports results through the SendStat methods, which update per-player BattleStat
 * records, high scores and PlayerPrefs, and forward to Steam when its manager is initialized.
 * Arcade progress lives in arcadeModeIndex and is moved on by AdvanceArcadeMode and
 * SendStatWinReason.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Open.Nat;
using Net = System.Net;
using Steamworks;

namespace Footsies
{
    /// <summary>
    /// Other code reaches the shared instance through Singleton&lt;GameManager&gt;.Instance, as
    /// LoadBattleEnd does.
    /// </summary>
    public class GameManager : Singleton<GameManager>
    {
        [SerializeField] private Image background;
        /// <summary>
        /// Material of the background image, captured in Awake only when a background is assigned;
        /// while it stays null, palette changes are just saved and not drawn.
        /// </summary>
        private Material FootsiesMat;

        /// <summary>
        /// Shows the animated LOADING text during the startup preload; StartupLoadScene writes to
        /// it without a null check, so it must be assigned.
        /// </summary>
        [SerializeField] private Text loadingText;

        public AudioClip menuSelectAudioClip;

        #region Static and Const Variables
        public static string OPTION_DARKTHEME_ON = "OPTION_DARKTHEME_ON";
        public static string OPTION_VSYNC_ON = "OPTION_DARKTHEME_ON";

        /// <summary>
        /// Inclusive upper bound: valid palette numbers run from 0 to 11, twelve values, and
        /// stepping wraps at both ends.
        /// </summary>
        public static int colorPaletteMax = 11;
        public static string OPTION_COLOR_PALETTE_NUM = "OPTION_COLOR_PALETTE_NUM";

        /// <summary>
        /// Inclusive upper bound: hit effect numbers run from -1 to 3, five values.
        /// </summary>
        public static int hitEffectMax = 3;
        public static string OPTION_HIT_EFFECT_NUM = "OPTION_HIT_EFFECT_NUM";

        /// <summary>
        /// PlayerPrefs keys for each player's selected customize slot and for the codes of slots 1
        /// to 3; slot 0 has no key and is never saved.
        /// </summary>
        public static string CUSTOMIZE_SELECT_P1 = "CUSTOMIZE_SELECT_P1";
        public static string CUSTOMIZE_SELECT_P2 = "CUSTOMIZE_SELECT_P2";
        public static string CUSTOMIZE_P1_SLOT1 = "CUSTOMIZE_P1_SLOT1";
        public static string CUSTOMIZE_P1_SLOT2 = "CUSTOMIZE_P1_SLOT2";
        public static string CUSTOMIZE_P1_SLOT3 = "CUSTOMIZE_P1_SLOT3";
        public static string CUSTOMIZE_P2_SLOT1 = "CUSTOMIZE_P2_SLOT1";
        public static string CUSTOMIZE_P2_SLOT2 = "CUSTOMIZE_P2_SLOT2";
        public static string CUSTOMIZE_P2_SLOT3 = "CUSTOMIZE_P2_SLOT3";

        public static string OPTION_BUTTONCHECK_ON = "OPTION_BUTTONCHECK_ON";
        public static string OPTION_HITCONFIRM_UI_ON = "OPTION_HITCONFIRM_UI_ON";
        public static string OPTION_BACKGROUND_TEXT_ON = "OPTION_BACKGROUND_TEXT_ON";

        public static string SAVE_ARCADE_CLEAR_COUNT = "SAVE_ARCADE_CLEAR_COUNT";
        public static string SAVE_TIMEATTACK_BEST = "SAVE_TIMEATTACK_BEST";

        public static readonly int gameVersion = 250;

        // Steam related
        public static string SAVE_HIGHSCORE_HITCONFIRM = "SAVE_HIGHSCORE_HITCONFIRM";
        public static string SAVE_HIGHSCORE_WHIFFPUNISH = "SAVE_HIGHSCORE_WHIFFPUNISH";
        public static string SAVE_HIGHSCORE_PARRY = "SAVE_HIGHSCORE_PARRY";
        public static string SAVE_HIGHSCORE_SURVIVAL = "SAVE_HIGHSCORE_SURVIVAL";
        public static string SAVE_HIGHSCORE_ARCADE_SURVIVAL = "SAVE_HIGHSCORE_ARCADE_SURVIVAL";
        public static string SAVE_ONLINE_MATCH_NUM = "SAVE_ONLINE_MATCH_NUM";
        public static string SAVE_ONLINE_MATCH_WINS = "SAVE_ONLINE_MATCH_WINS";

        /// <summary>
        /// Code for Slot0 of both players; Start assigns it on every launch because Slot0 is not
        /// read from PlayerPrefs.
        /// </summary>
        public static string CUSTOMIZE_DEFAULT = "ÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿ"; // '0xFF' in ASCII
        #endregion
        #region Serialized Variables
        /// <summary>
        /// Each entry has setupDictionary called in Awake, before any scene uses the data.
        /// </summary>
        [SerializeField] private List<FighterData> _fighterDataList = new List<FighterData>();
        /// <summary>
        /// Kept within 0..colorPaletteMax by the int overload of ChangeColorPaletteNum.
        /// </summary>
        [SerializeField] public int colorPaletteNum;
        [SerializeField] public bool debugApplyColorPaletteNum;
        /// <summary>
        /// Kept within -1..hitEffectMax by the int overload of ChangeHitEffectNum.
        /// </summary>
        [SerializeField] public int hitEffectNum;
        [SerializeField] public CustomizeSlot customizeSelectP1;
        [SerializeField] public CustomizeSlot customizeSelectP2;
        /// <summary>
        /// Four code strings per player, indexed by (int)CustomizeSlot; the arrays are created in
        /// Start, so they are null before Start runs.
        /// </summary>
        public string[] customizeP1Slot;
        public string[] customizeP2Slot;
        /// <summary>
        /// Current arcade stage, where 0 is stage 1; stays -1 until one of the arcade Load methods
        /// sets it.
        /// </summary>
        [SerializeField] public int arcadeModeIndex = -1;
        /// <summary>
        /// Line and background colours written into the background material's theme properties.
        /// </summary>
        [Serializable]
        public class ColorPalleteData
        {
            public Color bg;
            public Color line;
        }
        /// <summary>
        /// May hold fewer entries than there are palette numbers; ChangeColorPaletteNum checks
        /// Count before indexing.
        /// </summary>
        [SerializeField] public List<ColorPalleteData> colorPalletes = new List<ColorPalleteData>();
        [SerializeField] public int arcadeClearCount = 0; // # of the character cleared the Arcademode
        /// <summary>
        /// Reset by LoadArcadeMode and raised when player 2 wins a game in Arcade; anything above 0
        /// at a clear withholds the perfect-clear achievement.
        /// </summary>
        public int arcadeLostCount = 0; // # of the character lost the Arcademode
        #endregion

        public List<FighterData> fighterDataList { get { return _fighterDataList; } }
        /// <summary>
        /// Values are passed straight to SceneManager as build indices, so they must match the
        /// scene order in the build settings.
        /// </summary>
        public enum SceneIndex
        {
            Title = 1,
            Battle = 2,
            TitleSplit = 3,
            BattlePortraitSplit = 4,
            BattleLandscape = 5,
            MatchMakingUDP = 6,
            OnlineLobby = 7,
            BattleIntro = 8,
            ArcadeEnd = 9,
            Customize = 10
        }
        /// <summary>
        /// Set by every scene Load method right after it requests the load; Update reads it to
        /// limit the frame-rate check.
        /// </summary>
        public SceneIndex currentScene { get; private set; }
        public BattleMode battleMode { get; private set; }
        /// <summary>
        /// Covers host, join and spectator; LoadTitleScene uses it to decide whether to leave the
        /// online lobby.
        /// </summary>
        public bool isOnlineVs
        {
            get
            {
                if (battleMode == BattleMode.OnlineVsHost || battleMode == BattleMode.OnlineVsJoin || battleMode == BattleMode.OnlineVsSpectator) return true; else return false;
            }
        }
        /// <summary>
        /// True for Arcade alone; ArcadeSurvival and LocalVsArcadeCPU have their own properties.
        /// </summary>
        public bool isArcadeMode
        {
            get
            {
                if (battleMode == BattleMode.Arcade) return true; else return false;
            }
        }
        /// <summary>
        /// True for every local mode against the computer, drills, arcade and survival included;
        /// LocalVsPlayer and the online modes give false.
        /// </summary>
        public bool isVsCPU
        {
            get
            {
                if (battleMode == BattleMode.LocalVsCPU ||
                    battleMode == BattleMode.LocalVsHitConfirm ||
                    battleMode == BattleMode.LocalVsWhiffPunish ||
                    battleMode == BattleMode.LocalVsParry ||
                    battleMode == BattleMode.LocalVsFreeTraining ||
                    battleMode == BattleMode.LocalVsTutorial ||
                    battleMode == BattleMode.Arcade ||
                    battleMode == BattleMode.Survival ||
                    battleMode == BattleMode.ArcadeSurvival ||
                    battleMode == BattleMode.LocalVsArcadeCPU
                    ) return true; else return false;
            }
        }
        /// <summary>
        /// These single-mode checks are what SendStatWinReason uses to choose which high score a
        /// player 1 round win can raise.
        /// </summary>
        public bool isVsHitConfirmCPU
        {
            get
            {
                if (battleMode == BattleMode.LocalVsHitConfirm) return true; else return false;
            }
        }
        public bool isVsWhiffPunishCPU
        {
            get
            {
                if (battleMode == BattleMode.LocalVsWhiffPunish) return true; else return false;
            }
        }
        public bool isVsParryCPU
        {
            get
            {
                if (battleMode == BattleMode.LocalVsParry) return true; else return false;
            }
        }
        public bool isSurvival
        {
            get
            {
                if (battleMode == BattleMode.Survival) return true; else return false;
            }
        }
        public bool isArcadeSurvival
        {
            get
            {
                if (battleMode == BattleMode.ArcadeSurvival) return true; else return false;
            }
        }
        public bool isVsArcadeCPU
        {
            get
            {
                if (battleMode == BattleMode.LocalVsArcadeCPU) return true; else return false;
            }
        }
        public bool isVsFreeTraining
        {
            get
            {
                if (battleMode == BattleMode.LocalVsFreeTraining) return true; else return false;
            }
        }
        public bool isVsTutorial
        {
            get
            {
                if (battleMode == BattleMode.LocalVsTutorial) return true; else return false;
            }
        }

        public int mainMenuSelectIndex { get; set; }

        public bool isBattlePausing { get; set; }
        public bool isEnableHitbox { get; set; }
        public bool isEnableFrameAdv { get; set; }
        public bool isEnableInputDisplay { get; set; }
        public bool isDarkTheme { get; private set; }
        public bool isOptionVsyncOn { get; private set; }
        public bool isButtonCheck { get; private set; }
        public bool enableHitConfirmUI { get; private set; }
        public bool enableBackgroundText { get; private set; }
        /// <summary>
        /// The local and opponent endpoints are set by the online host, join and spectator Load
        /// methods before the battle scene loads.
        /// </summary>
        public Net.IPEndPoint MyPublicIPEndPoint { get; private set; }
        public Net.IPEndPoint MyLocalIPEndPoint { get; private set; }
        public Net.IPEndPoint OpponentIPEndPoint { get; private set; }

        /// <summary>
        /// One more than the arcade clear count, with no clamp: after 2 clears it gives 3, after 15
        /// clears it gives 16.
        /// </summary>
        public int currentMaxColorPallette
        {
            get { return arcadeClearCount + 1; }
        }
        /// <summary>
        /// Summed frame by frame through UpdateTimeAttackTime, and reset to 0 when Survival,
        /// ArcadeSurvival or Arcade starts.
        /// </summary>
        public float timeAttackTime { get; private set; } = 0.0f;
        /// <summary>
        /// Best round counts per drill mode, loaded in Start and raised in SendStatWinReason when
        /// player 1's rounds won in the current battle go above them.
        /// </summary>
        public int highScoreHitConfirm { get; private set; } = 0;
        public int highScoreWhiffPunish { get; private set; } = 0;
        public int highScoreParry { get; private set; } = 0;
        public int highScoreSurvival { get; private set; } = 0;
        public int highScoreArcadeSurvival { get; private set; } = 0;
        public int onlineMatchNum { get; set; } = 0;
        public int onlineMatchWins { get; set; } = 0;

        #region Battle Settings
        /// <summary>
        /// Per-player statistics for the current battle, cleared by LoadBattleScene.
        /// </summary>
        public BattleStat statPlayer1 { get; private set; } = new BattleStat();
        public BattleStat statPlayer2 { get; private set; } = new BattleStat();
        /// <summary>
        /// Total of rounds already reported in this battle; -1 means none, so the first report
        /// after LoadBattleScene is always accepted.
        /// </summary>
        private int lastResultRound = -1;
        public uint onlineInputDelay { get; set; } = 1;
        public float timeAttackBestTime = -1.0f; // -1 indicates player have not cleared yet
        public TrainingOptions trainingOptions { get; private set; } = new TrainingOptions();
        #endregion

        #region Unity Methods
        private void Awake()
        {
            // Keeps this object alive when later scenes are loaded in single mode.
            DontDestroyOnLoad(gameObject);

            // Set target framerate since Unity defaults to 30fps for mobiles platforms
            Application.targetFrameRate = 60;

            // load and setup gameData
            fighterDataList.ForEach(data => { data.setupDictionary(); });

            // background
            if (background != null)
            {
                // Capturing the material here lets Start apply the saved palette, since Awake runs
                // before Start.
                FootsiesMat = background.material;
                // Keeps the background's parent alive across scene loads along with the manager.
                DontDestroyOnLoad(background.gameObject.transform.parent);
            }
        }

        void OnApplicationQuit()
        {
            // Releases what the Open.Nat discoverers hold when the application quits.
            NatDiscoverer.ReleaseAll(); // release all NAT discoverers
        }

        void Start()
        {
            // load option settings
            SetOptionVsync(PlayerPrefs.GetInt(OPTION_VSYNC_ON, 1) > 0);
            // Each option setter also writes its value back to PlayerPrefs, so loading re-saves
            // the read value; defaults are vsync on, palette 0, hit effect 0, button check off,
            // hit-confirm UI on and background text on.
            ChangeColorPaletteNum(PlayerPrefs.GetInt(OPTION_COLOR_PALETTE_NUM, 0));
            ChangeHitEffectNum(PlayerPrefs.GetInt(OPTION_HIT_EFFECT_NUM, 0));
            SetButtonCheck(PlayerPrefs.GetInt(OPTION_BUTTONCHECK_ON, 0) > 0);
            SetHitConfirmUI(PlayerPrefs.GetInt(OPTION_HITCONFIRM_UI_ON, 1) > 0);
            SetBackgroundText(PlayerPrefs.GetInt(OPTION_BACKGROUND_TEXT_ON, 1) > 0);

            // TimeAttack best time
            timeAttackBestTime = PlayerPrefs.GetFloat(SAVE_TIMEATTACK_BEST, -1);

            // Cleared com characters in Arcade mode
            arcadeClearCount = PlayerPrefs.GetInt(SAVE_ARCADE_CLEAR_COUNT, 0);

            // Steam related
            highScoreHitConfirm = PlayerPrefs.GetInt(SAVE_HIGHSCORE_HITCONFIRM, 0);
            highScoreWhiffPunish = PlayerPrefs.GetInt(SAVE_HIGHSCORE_WHIFFPUNISH, 0);
            highScoreParry = PlayerPrefs.GetInt(SAVE_HIGHSCORE_PARRY, 0);
            highScoreSurvival = PlayerPrefs.GetInt(SAVE_HIGHSCORE_SURVIVAL, 0);
            highScoreArcadeSurvival = PlayerPrefs.GetInt(SAVE_HIGHSCORE_ARCADE_SURVIVAL, 0);

            // Local copies only; SendStatGameWonOnline replaces them with Steam's stored values
            // when Steam is initialized.
            onlineMatchNum = PlayerPrefs.GetInt(SAVE_ONLINE_MATCH_NUM, 0);
            onlineMatchWins = PlayerPrefs.GetInt(SAVE_ONLINE_MATCH_WINS, 0);

            // customize
            customizeP1Slot = new string[4];
            // Sized four so they can be indexed by (int)CustomizeSlot.Slot0 through Slot3.
            customizeP2Slot = new string[4];

            // The saved number is cast to CustomizeSlot without a range check.
            customizeSelectP1 = (CustomizeSlot)PlayerPrefs.GetInt(CUSTOMIZE_SELECT_P1, 0);
            customizeSelectP2 = (CustomizeSlot)PlayerPrefs.GetInt(CUSTOMIZE_SELECT_P2, 0);
            customizeP1Slot[(int)CustomizeSlot.Slot0] = CUSTOMIZE_DEFAULT;
            // Slots 1 to 3 come from PlayerPrefs, and the built-in string is used only when that
            // key was never saved.
            customizeP1Slot[(int)CustomizeSlot.Slot1] = PlayerPrefs.GetString(CUSTOMIZE_P1_SLOT1, "ÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿÿ_õÿÿWÕÿÿUUÿ");
            customizeP1Slot[(int)CustomizeSlot.Slot2] = PlayerPrefs.GetString(CUSTOMIZE_P1_SLOT2, "ÿÝÝýÿefýÿ©ªýÿ©ªýÿ©ªýÿ©ªýÿ©ªýÿ©ªý");
            customizeP1Slot[(int)CustomizeSlot.Slot3] = PlayerPrefs.GetString(CUSTOMIZE_P1_SLOT3, "ÿ_ýÿÿ\u009Fýÿÿ_ýÿÿ\u007fÿÿÿ\u007fÿÿÿÿÿÿÿÿÿÿÿÿÿÿ");
            customizeP2Slot[(int)CustomizeSlot.Slot0] = CUSTOMIZE_DEFAULT;
            customizeP2Slot[(int)CustomizeSlot.Slot1] = PlayerPrefs.GetString(CUSTOMIZE_P2_SLOT1, "\u007FUUÿ\u007FUUÿ\u007FUUÿ\u007FUUÿ\u007FUUÿ\u007FUUÿ\u007FªjÿUUUU");
            customizeP2Slot[(int)CustomizeSlot.Slot2] = PlayerPrefs.GetString(CUSTOMIZE_P2_SLOT2, "");
            customizeP2Slot[(int)CustomizeSlot.Slot3] = PlayerPrefs.GetString(CUSTOMIZE_P2_SLOT3, "ÿUWýÿý÷ÿÿ]wýÿ}÷ýÿUWýÿÿÿÿÿÿÿÿÿÿÿÿ");

            // Started last, so every option is loaded before the battle scene is preloaded and the
            // title opens.
            StartCoroutine(StartupLoadScene());
        }

        /// <summary>
        /// Preloads the battle scene once at startup while showing a loading text, then removes it
        /// and opens the title scene.
        /// </summary>
        private IEnumerator StartupLoadScene()
        {
            // Waits one frame so the first frame can render before the load begins.
            yield return null;

            // Staya at loading screen while battle scene is being setup
            float time = Time.realtimeSinceStartup;
            // Additive load, so the scene holding this manager stays loaded during the preload.
            AsyncOperation asyncOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync((int)SceneIndex.Battle, UnityEngine.SceneManagement.LoadSceneMode.Additive);
            // With activation held back, Unity stops progress at 0.9 and isDone stays false until
            // activation is allowed.
            asyncOperation.allowSceneActivation = false;

            while (!asyncOperation.isDone)
            {
                string dots = string.Empty;
                // Progress scaled to 0..9 picks one to three dots: progress 0.45 gives 4, 4 mod 3
                // is 1, so "LOADING.." is shown; progress 0.9 gives 9 and a single dot.
                int progressInt = (int)(asyncOperation.progress * 10);
                if (progressInt % 3 == 0) dots = ".";
                else if (progressInt % 3 == 1) dots = "..";
                else if (progressInt % 3 == 2) dots = "...";

                loadingText.text = "LOADING" + dots;

                // Check if the load has finished
                if (asyncOperation.progress >= 0.9f)
                {
                    asyncOperation.allowSceneActivation = true;
                }

                yield return null;
            }

            // Elapsed real time is measured from just before the load request.
            time = Time.realtimeSinceStartup - time;
            Debug.Log("Battle scene async load time " + time.ToString("F2") + "s");

            // unload battle scene until battle starts
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync((int)SceneIndex.Battle);

            // The title scene is requested after the battle scene unload starts, and the loading
            // text is then cleared.
            LoadTitleScene();
            loadingText.text = string.Empty;
        }

        /// <summary>
        /// Turns vsync off for the session when frames arrive far faster than a display refresh
        /// while vsync is on.
        /// </summary>
        void Update()
        {
            // Check and warn if the VSync is set while the FPS is too high - Make sure FPS on low platform such as GoogleTV/Android
            if (currentScene == SceneIndex.Title || currentScene == SceneIndex.Battle)
            {
                // A frame time of 0.005 s or less is 200 fps or more; for example 0.004 s is 250
                // fps. SetVsync is used rather than SetOptionVsync, so the saved option does not
                // change.
                if (Time.deltaTime <= 0.005f && QualitySettings.vSyncCount == 1)
                {
                    Debug.Log("Detected very low deltaTime (" + Time.deltaTime.ToString() + ") while Vsync is on.");
                    SetVsync(false);
                }
            }
        }
        #endregion

        /// <summary>
        /// Steps the palette by one and wraps: 11 plus one gives 0, and 0 minus one gives 11; the
        /// int overload then applies and saves it.
        /// </summary>
        public void ChangeColorPaletteNum(bool isIncrease)
        {
            int current = colorPaletteNum;
            int max = GameManager.colorPaletteMax;
            if (isIncrease)
            {
                current += 1;
                if (current > max) current = 0;
            }
            else
            {
                current -= 1;
                if (current < 0) current = max;
            }
            ChangeColorPaletteNum(current);
        }
        /// <summary>
        /// Clamps the number, pushes it and its colours to the background material when there is
        /// one, and saves it; 14 would become 11.
        /// </summary>
        public void ChangeColorPaletteNum(int num)
        {
            // apply palette only to title background
            colorPaletteNum = Mathf.Clamp(num, 0, colorPaletteMax);

            if (FootsiesMat != null)
            {
                FootsiesMat.SetInt("_ColorNum", colorPaletteNum);

                // Numbers past the end of colorPalletes only set _ColorNum and leave the theme
                // colours as they were.
                if (colorPaletteNum < colorPalletes.Count)
                {
                    ColorPalleteData palette = colorPalletes[colorPaletteNum];
                    FootsiesMat.SetColor("_ThemeColor0_Line", palette.line);
                    FootsiesMat.SetColor("_ThemeColor0_BG", palette.bg);
                }
            }

            PlayerPrefs.SetInt(OPTION_COLOR_PALETTE_NUM, colorPaletteNum);
        }
        /// <summary>
        /// Steps the hit effect over -1..3 and wraps: 3 plus one gives -1, and -1 minus one gives
        /// 3.
        /// </summary>
        public void ChangeHitEffectNum(bool isIncrease)
        {
            int current = hitEffectNum;
            int min = -1;
            int max = GameManager.hitEffectMax;
            if (isIncrease)
            {
                current += 1;
                if (current > max) current = min;
            }
            else
            {
                current -= 1;
                if (current < min) current = max;
            }
            ChangeHitEffectNum(current);
        }
        public void ChangeHitEffectNum(int num)
        {
            // Clamps before saving: 7 becomes 3 and -5 becomes -1.
            hitEffectNum = Mathf.Clamp(num, -1, hitEffectMax);
            PlayerPrefs.SetInt(OPTION_HIT_EFFECT_NUM, hitEffectNum);
        }
        /// <summary>
        /// Steps one player's selected slot over Slot0..Slot3 and wraps, so Slot3 plus one gives
        /// Slot0.
        /// </summary>
        public void ChangeCustomizeSelectNum(bool isIncrease, bool isPlayerOne)
        {
            int current = (isPlayerOne) ? (int)customizeSelectP1 : (int)customizeSelectP2;
            int min = (int)CustomizeSlot.Slot0;
            int max = (int)CustomizeSlot.Slot3;
            if (isIncrease)
            {
                current += 1;
                if (current > max) current = min;
            }
            else
            {
                current -= 1;
                if (current < min) current = max;
            }
            ChangeCustomizeSelectNum((CustomizeSlot)current, isPlayerOne);
        }
        /// <summary>
        /// Stores the selection for the given player and saves it right away.
        /// </summary>
        public void ChangeCustomizeSelectNum(CustomizeSlot slot, bool isPlayerOne)
        {
            if (isPlayerOne)
            {
                customizeSelectP1 = slot;
                PlayerPrefs.SetInt(CUSTOMIZE_SELECT_P1, (int)customizeSelectP1);
            }
            else
            {
                customizeSelectP2 = slot;
                PlayerPrefs.SetInt(CUSTOMIZE_SELECT_P2, (int)customizeSelectP2);
            }
        }
        /// <summary>
        /// Writes one slot's code in memory, then rewrites all six saved slot strings; a change to
        /// Slot0 stays in memory only because it has no key. Start must have run first, since it
        /// creates the arrays.
        /// </summary>
        public void ApplyCustomizeSlot(CustomizeSlot slot, bool isPlayerOne, string codes)
        {
            if (isPlayerOne)
            {
                customizeP1Slot[(int)slot] = codes;
            }
            else
            {
                customizeP2Slot[(int)slot] = codes;
            }

            PlayerPrefs.SetString(CUSTOMIZE_P1_SLOT1, customizeP1Slot[(int)CustomizeSlot.Slot1]);
            PlayerPrefs.SetString(CUSTOMIZE_P1_SLOT2, customizeP1Slot[(int)CustomizeSlot.Slot2]);
            PlayerPrefs.SetString(CUSTOMIZE_P1_SLOT3, customizeP1Slot[(int)CustomizeSlot.Slot3]);
            PlayerPrefs.SetString(CUSTOMIZE_P2_SLOT1, customizeP2Slot[(int)CustomizeSlot.Slot1]);
            PlayerPrefs.SetString(CUSTOMIZE_P2_SLOT2, customizeP2Slot[(int)CustomizeSlot.Slot2]);
            PlayerPrefs.SetString(CUSTOMIZE_P2_SLOT3, customizeP2Slot[(int)CustomizeSlot.Slot3]);
        }
        public void ToggleOptionVsync()
        {
            SetOptionVsync(!isOptionVsyncOn);
        }
        /// <summary>
        /// The saved choice and the applied setting can differ: on a display whose current refresh
        /// rate is 50 Hz, the option is saved as on but vsync is applied as off.
        /// </summary>
        public void SetOptionVsync(bool isOn)
        {
            isOptionVsyncOn = isOn;
            PlayerPrefs.SetInt(OPTION_VSYNC_ON, (isOptionVsyncOn) ? 1 : 0);

            if (isOptionVsyncOn && Screen.currentResolution.refreshRate >= 60)
            {
                SetVsync(true);
            }
            else
            {
                SetVsync(false);
            }
        }
        /// <summary>
        /// Sets QualitySettings.vSyncCount to 1 or 0 without touching the saved option, which lets
        /// Update turn vsync off just for the session.
        /// </summary>
        public void SetVsync(bool isOn)
        {
            if (isOn)
            {
                Debug.Log("Set Vsync to On");
                QualitySettings.vSyncCount = 1;
            }
            else
            {
                Debug.Log("Set Vsync to Off");
                QualitySettings.vSyncCount = 0;
            }
        }
        /// <summary>
        /// These setters store the flag and save it as 1 or 0.
        /// </summary>
        public void SetButtonCheck(bool isOn)
        {
            isButtonCheck = isOn;
            PlayerPrefs.SetInt(OPTION_BUTTONCHECK_ON, (isButtonCheck) ? 1 : 0);
        }
        public void SetHitConfirmUI(bool isOn)
        {
            enableHitConfirmUI = isOn;
            PlayerPrefs.SetInt(OPTION_HITCONFIRM_UI_ON, (enableHitConfirmUI) ? 1 : 0);
        }
        public void SetBackgroundText(bool isOn)
        {
            enableBackgroundText = isOn;
            PlayerPrefs.SetInt(OPTION_BACKGROUND_TEXT_ON, (enableBackgroundText) ? 1 : 0);
        }

        #region Scene Management
        /// <summary>
        /// battleMode is not changed here, so isOnlineVs keeps its last value until another Load
        /// method sets a new mode.
        /// </summary>
        public void LoadTitleScene()
        {
            if (isOnlineVs)
            {
                Singleton<EOSManager>.Instance.LeaveLobby();
            }

            // Single-mode LoadScene replaces the loaded scenes; currentScene is updated as soon as
            // the load is requested.
            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.Title);
            currentScene = SceneIndex.Title;
        }
        public void LoadMatchMakingScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.MatchMakingUDP);
            currentScene = SceneIndex.MatchMakingUDP;
        }
        public void LoadOnlineLobbyScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.OnlineLobby);
            currentScene = SceneIndex.OnlineLobby;
        }

        /// <summary>
        /// Each battle entry point sets battleMode before LoadBattleScene, so the battle scene can
        /// read the mode when it starts.
        /// </summary>
        public void LoadLocalVsPlayerScene()
        {
            battleMode = BattleMode.LocalVsPlayer;
            LoadBattleScene();
        }

        public void LoadOnlineVsScene(BattleMode mode)
        {
            battleMode = mode;
            LoadBattleScene();
        }
        /// <summary>
        /// Host and join store both endpoints before the battle loads; they differ only in the mode
        /// they set.
        /// </summary>
        public void LoadOnlineVsHostScene(Net.IPEndPoint myLocal, Net.IPEndPoint opponentIP)
        {
            MyLocalIPEndPoint = myLocal;
            OpponentIPEndPoint = opponentIP;

            battleMode = BattleMode.OnlineVsHost;
            LoadBattleScene();
        }
        public void LoadOnlineVsJoinScene(Net.IPEndPoint myLocal, Net.IPEndPoint opponentIP)
        {
            MyLocalIPEndPoint = myLocal;
            OpponentIPEndPoint = opponentIP;

            battleMode = BattleMode.OnlineVsJoin;
            LoadBattleScene();
        }
        /// <summary>
        /// A spectator stores the host's endpoint in OpponentIPEndPoint.
        /// </summary>
        public void LoadOnlineVsSpectatorScene(Net.IPEndPoint myLocal, Net.IPEndPoint hostIP)
        {
            MyLocalIPEndPoint = myLocal;
            OpponentIPEndPoint = hostIP;

            battleMode = BattleMode.OnlineVsSpectator;
            LoadBattleScene();
        }
        public void LoadVsCPUScene()
        {
            battleMode = BattleMode.LocalVsCPU;
            LoadBattleScene();
        }
        /// <summary>
        /// Turns a 1-based CPU number into a stage index: arcadeCPUIndex 3 gives index 2.
        /// </summary>
        public void LoadVsArcadeCPUScene(int arcadeCPUIndex)
        {
            // CPU after 5 as ARCADE CPU got their own mode: Index 0 is stage 1
            arcadeModeIndex = arcadeCPUIndex - 1;

            battleMode = BattleMode.LocalVsArcadeCPU;
            LoadBattleScene();
        }
        public void LoadVsFreeTrainingScene()
        {
            battleMode = BattleMode.LocalVsFreeTraining;
            LoadBattleScene();
        }
        public void LoadVsHitConfirmScene()
        {
            battleMode = BattleMode.LocalVsHitConfirm;
            LoadBattleScene();
        }
        public void LoadVsWhiffPunishScene()
        {
            battleMode = BattleMode.LocalVsWhiffPunish;
            LoadBattleScene();
        }
        public void LoadVsParryScene()
        {
            battleMode = BattleMode.LocalVsParry;
            LoadBattleScene();
        }
        public void LoadVsTutorialScene()
        {
            battleMode = BattleMode.LocalVsTutorial;
            LoadBattleScene();
        }
        public void LoadSurvival()
        {
            timeAttackTime = 0.0f;

            battleMode = BattleMode.Survival;
            LoadBattleScene();
        }
        /// <summary>
        /// Arcade survival starts at the first stage with a fresh timer.
        /// </summary>
        public void LoadArcadeSurvival()
        {
            timeAttackTime = 0.0f;
            arcadeModeIndex = 0;

            battleMode = BattleMode.ArcadeSurvival;
            LoadBattleScene();
        }
        /// <summary>
        /// Arcade opens with the intro scene rather than the battle, after resetting the timer, the
        /// loss count and the stage index.
        /// </summary>
        public void LoadArcadeMode()
        {
            timeAttackTime = 0.0f;
            arcadeLostCount = 0;
            arcadeModeIndex = 0;

            battleMode = BattleMode.Arcade;
            LoadBattleIntroScene(); // Intro -> End/Battle
        }
        /// <summary>
        /// Each call moves arcadeModeIndex on by one from 0. Results 1 to 5 load the next intro, 6
        /// records the clear and opens the end scene, and 7 or more just opens the end scene.
        /// </summary>
        public void AdvanceArcadeMode()
        {
            // Last index is after ArcadeCPU
            arcadeModeIndex++;
            if (arcadeModeIndex >= 7)
            {
                LoadArcadeEndScene(); // Game End
            }
            else if (arcadeModeIndex >= 6)
            {
                // Arcade Clear
                if (timeAttackBestTime < 0 || timeAttackTime < timeAttackBestTime)
                {
                    timeAttackBestTime = timeAttackTime;
                    PlayerPrefs.SetFloat(SAVE_TIMEATTACK_BEST, timeAttackBestTime);
                }
                // Each clear also raises currentMaxColorPallette by one.
                arcadeClearCount++;
                PlayerPrefs.SetInt(SAVE_ARCADE_CLEAR_COUNT, arcadeClearCount);
                UnlockAchievement(AchievementType.ACH_ARCADE_CLEAR);
                if (arcadeLostCount == 0)
                {
                    UnlockAchievement(AchievementType.ACH_ARCADE_PERFECT);
                }

                LoadArcadeEndScene(); // Game End
            }
            else
            {
                LoadBattleIntroScene(); // Next Battle
            }
        }
        /// <summary>
        /// Moves from the intro to the battle while keeping battleMode as Arcade.
        /// </summary>
        public void LoadArcadeModeBattle()
        {
            LoadBattleScene();
        }
        public void LoadBattleIntroScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.BattleIntro);
            currentScene = SceneIndex.BattleIntro;
        }
        public void LoadArcadeEndScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.ArcadeEnd);
            currentScene = SceneIndex.ArcadeEnd;
        }
        public void LoadCustomizeScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.Customize);
            currentScene = SceneIndex.Customize;
        }
        /// <summary>
        /// Clears both players' statistics and the round marker so the first round result of the
        /// new battle is accepted.
        /// </summary>
        void LoadBattleScene()
        {
            // clear battle stat
            statPlayer1.Reset();
            statPlayer2.Reset();
            lastResultRound = -1;

            UnityEngine.SceneManagement.SceneManager.LoadScene((int)SceneIndex.Battle);
            currentScene = SceneIndex.Battle;
        }
        public void LoadBattleEnd()
        {
            Singleton<GameManager>.Instance.LoadTitleScene();
        }
        #endregion

        #region Stats Tracking Methods
        /// <summary>
        /// Reports the winning side to EOSManager in every mode, and then updates the local online
        /// counters only for host and join.
        /// </summary>
        public void SendStatGameWonOnline(bool isPlayerOne)
        {
            Singleton<EOSManager>.Instance.AddGameWon(isPlayerOne);

            // Count online match wins: Player needs to be 'host and playerOne' or 'join and P2'
            if ((battleMode == BattleMode.OnlineVsHost && isPlayerOne) || (battleMode == BattleMode.OnlineVsJoin && !isPlayerOne))
            {
                onlineMatchWins++;
                UnlockAchievement(AchievementType.ACH_ONLINE_WARRIOR);

                if (Singleton<SteamManager>.Instance.isInitialized)
                {
                    SteamUserStats.AddStat(SteamManager.STAT_ONLINE_MATCH_WIN, 1);
                    // After adding to the Steam stat, the local count is replaced by Steam's
                    // stored total before it is saved.
                    onlineMatchWins = SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_WIN);
                }
                PlayerPrefs.SetInt(SAVE_ONLINE_MATCH_WINS, onlineMatchWins);
            }
            // Count online match: Player have to be either 'host' or 'join'
            if (battleMode == BattleMode.OnlineVsHost || battleMode == BattleMode.OnlineVsJoin)
            {
                onlineMatchNum++;

                if (Singleton<SteamManager>.Instance.isInitialized)
                {
                    SteamUserStats.AddStat(SteamManager.STAT_ONLINE_MATCH_NUM, 1);
                    // Reload Steam Stats value - This will be used in Steam Leaderboard calc
                    onlineMatchNum = SteamUserStats.GetStatInt(SteamManager.STAT_ONLINE_MATCH_NUM);
                }
                PlayerPrefs.SetInt(SAVE_ONLINE_MATCH_NUM, onlineMatchNum);

                // The leaderboard is updated after the reloaded match count is saved.
                if (Singleton<SteamManager>.Instance.isInitialized)
                {
                    Singleton<SteamManager>.Instance.UpdateLeaderBoard();
                }
            }
        }
        /// <summary>
        /// Records one round result per round and updates the mode's high score for player 1, or
        /// the arcade loss count for player 2.
        /// </summary>
        public void SendStatWinReason(bool isPlayerOne, BattleStat.WinReason reason, int hitConfirmFrame, uint p1RoundWon, uint p2RoundWon)
        {
            // Send round result once per round
            long roundCount = p1RoundWon + p2RoundWon;
            if (lastResultRound == roundCount) return;
            lastResultRound = (int)roundCount;

            if (isPlayerOne)
            {
                statPlayer1.roundWon++;
                statPlayer1.winReasonCount[(int)reason]++;
                // A game win is counted when this round brings player 1's total to
                // GameState.MAX_ROUND_WON.
                if (p1RoundWon == GameState.MAX_ROUND_WON) statPlayer1.gameWon++;
                if (reason == BattleStat.WinReason.Confirm)
                {
                    statPlayer1.cancelFrameList.Add(hitConfirmFrame);
                }

                // roundWon keeps adding across rounds of one battle scene, so with a best of 5,
                // reaching 6 rounds saves 6.
                if (isVsHitConfirmCPU)
                {
                    if (statPlayer1.roundWon > highScoreHitConfirm)
                    {
                        highScoreHitConfirm = statPlayer1.roundWon;
                        PlayerPrefs.SetInt(SAVE_HIGHSCORE_HITCONFIRM, highScoreHitConfirm);
                    }
                }
                else if (isVsWhiffPunishCPU)
                {
                    if (statPlayer1.roundWon > highScoreWhiffPunish)
                    {
                        highScoreWhiffPunish = statPlayer1.roundWon;
                        PlayerPrefs.SetInt(SAVE_HIGHSCORE_WHIFFPUNISH, highScoreWhiffPunish);
                    }
                }
                else if (isVsParryCPU)
                {
                    if (statPlayer1.roundWon > highScoreParry)
                    {
                        highScoreParry = statPlayer1.roundWon;
                        PlayerPrefs.SetInt(SAVE_HIGHSCORE_PARRY, highScoreParry);
                    }
                }
                else if (isSurvival)
                {
                    if (statPlayer1.roundWon > highScoreSurvival)
                    {
                        highScoreSurvival = statPlayer1.roundWon;
                        PlayerPrefs.SetInt(SAVE_HIGHSCORE_SURVIVAL, highScoreSurvival);
                    }
                }
                else if (isArcadeSurvival)
                {
                    // Each player 1 round win in arcade survival moves to the next stage, wrapping
                    // after index 4: a win at index 4 gives 5, which returns to 0.
                    arcadeModeIndex++;
                    if (arcadeModeIndex >= 5) arcadeModeIndex = 0; // loop from Stage 1
                    if (statPlayer1.roundWon > highScoreArcadeSurvival)
                    {
                        highScoreArcadeSurvival = statPlayer1.roundWon;
                        PlayerPrefs.SetInt(SAVE_HIGHSCORE_ARCADE_SURVIVAL, highScoreArcadeSurvival);
                    }
                }
            }
            else
            {
                statPlayer2.roundWon++;
                statPlayer2.winReasonCount[(int)reason]++;
                if (p2RoundWon == GameState.MAX_ROUND_WON)
                {
                    statPlayer2.gameWon++;
                    // Only a full game lost in Arcade mode counts against the perfect clear.
                    if (isArcadeMode)
                    {
                        arcadeLostCount++; // For arcade # of character not defeated when perfect clear
                    }
                }
                if (reason == BattleStat.WinReason.Confirm)
                {
                    statPlayer2.cancelFrameList.Add(hitConfirmFrame);
                }
            }
        }
        /// <summary>
        /// Adds one to the cancel-on-block count of the given player.
        /// </summary>
        public void SendStatCancelOnBlock(bool isPlayerOne)
        {
            if (isPlayerOne) statPlayer1.cancelOnBlockCount++; else statPlayer2.cancelOnBlockCount++;
        }
        /// <summary>
        /// Adds this frame's Time.deltaTime, so callers must call it once per frame while the timer
        /// should run.
        /// </summary>
        public void UpdateTimeAttackTime()
        {
            timeAttackTime += Time.deltaTime;
        }

        /// <summary>
        /// Does nothing when Steam is not initialized; the unlock is not held for later.
        /// </summary>
        public void UnlockAchievement(AchievementType targetAchievement)
        {
            if (Singleton<SteamManager>.Instance.isInitialized)
            {
                Singleton<SteamManager>.Instance.UnlockAchievement(targetAchievement);
            }
        }
        #endregion
    }
}
