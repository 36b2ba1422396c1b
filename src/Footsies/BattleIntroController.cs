/*
 * Shows the pre-fight card for the current arcade round. Awake builds a table of names and
 * portraits, reads GameManager's arcade mode index once, shows the opponent for that round, labels
 * the round and starts the fight-start music. Update then counts a seven-second timer down. It
 * asks GameManager to load the battle when the timer runs out or when submit is pressed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class BattleIntroController : MonoBehaviour
    {
        [SerializeField] private Image imageP1;
        [SerializeField] private Image imageP2;
        [SerializeField] private Text textP1;
        [SerializeField] private Text textP2;
        [SerializeField] private Text textRound;
        [SerializeField] private Text textTimeNow;
        [SerializeField] private Text textTimeBest;
        [SerializeField] private Sprite spritePlayer;
        [SerializeField] private Sprite spriteSpammer;
        [SerializeField] private Sprite spriteBlocker;
        [SerializeField] private Sprite spriteGambler;
        [SerializeField] private Sprite spriteWhiffPunisher;
        [SerializeField] private Sprite spriteOrdinary;
        [SerializeField] private Sprite spriteRollbacker;
        [SerializeField] private Sprite spriteParryGod;

        /// <summary>
        /// Seconds left before the battle loads; Awake also resets it to 7.
        /// </summary>
        float Timer = 7f;
        /// <summary>
        /// Entry 0 is the human player and later entries are opponents in round order, so round
        /// index i shows entry i + 1.
        /// </summary>
        private List<PlayerInfo> playerInfoList = new List<PlayerInfo>();
        public class PlayerInfo
        {
            public ArcadePlayer name;
            public Sprite sprite;
        }
        private void Awake()
        {
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.PLAYER, sprite = spritePlayer });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.SPAMMER, sprite = spriteSpammer });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.BLOCKER, sprite = spriteBlocker });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.ORDINARYGUY, sprite = spriteOrdinary });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.WHIFFPUNISHER, sprite = spriteWhiffPunisher });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.ONEHITMAN, sprite = spriteGambler });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.ROLLBACKER, sprite = spriteRollbacker });
            playerInfoList.Add(new PlayerInfo() { name = ArcadePlayer.PARRYGOD, sprite = spriteParryGod });

            int index = GameManager.Instance.arcadeModeIndex;
            // When index + 1 runs past the eight entries, for example index 7 or higher, the P2
            // name and portrait keep whatever the scene set.
            if (index + 1 < playerInfoList.Count)
            {
                PlayerInfo player = playerInfoList[index+1]; 
                textP2.text = player.name.ToString();
                imageP2.sprite = player.sprite;
            }

            textRound.text = "ROUND " + (index+1).ToString();
            // This compares with the enum's integer value of PARRYGOD, not its list position, and
            // that round also hides both time texts.
            if (index+1 == (int)ArcadePlayer.PARRYGOD) {
                textRound.text = "ROUND ?";
                textTimeNow.gameObject.SetActive(false);
                textTimeBest.gameObject.SetActive(false);
            }

            SoundManager.Instance.playBGM(BGMType.FightStart);
            Timer = 7f;
        }

        private void Update()
        {
            Timer -= Time.deltaTime;
            // Submit only counts once Timer is at or below 5, so the first two seconds can't be
            // skipped. With no input the battle loads after seven seconds.
            if (Timer <= 0 || (Timer <= 5 && InputManager.Instance.IsSubmitPressed()))
            {
                GameManager.Instance.LoadArcadeModeBattle();
            }
        }
    }
}
