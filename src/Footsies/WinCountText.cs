/*
 * Displays a win counter as a row of digit sprites for the CPU, either player, or the hit-confirm
 * drill. Awake hides the object in modes where that counter does not apply and caches the Image
 * components. In online versus, Awake also reads both players' win counts once from the current
 * lobby. Start and every Update then rebuild the digits from the chosen count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies {
    public class WinCountText : MonoBehaviour
    {
        /// <summary>
        /// Selects which count is shown; CPU always displays zero because UpdateWinCount leaves
        /// winCount at its initial value for it.
        /// </summary>
        public enum Type
        {
            CPU,
            P1,
            P2,
            HitConfirm
        }

        [SerializeField]
        private Type type;
        [SerializeField]
        private GameObject _battleCoreGameObject;
        [SerializeField]
        private Sprite[] numberSprites;
        [SerializeField]
        private GameObject[] numberImageObjects;

        private BattleCore battleCore;
        private Image[] numberImages;
        
        
        /// <summary>
        /// Counts above 999 are shown as 999.
        /// </summary>
        uint maxWin = 999;

        /// <summary>
        /// Online counts are set only in Awake, so they stay fixed for the life of this object.
        /// </summary>
        private int onlineWinCount1;
        private int onlineWinCount2;

        private bool isTitleScreen
        {
            get
            {
                return GameManager.Instance.currentScene == GameManager.SceneIndex.Title;
            }
        }

        private void Awake()
        {
            // On the title screen the counter always stays visible; the mode checks below apply
            // only in other scenes.
            if (!isTitleScreen)
            {
                if (GameManager.Instance.isVsFreeTraining)
                {
                    gameObject.SetActive(false);
                }
                else if (GameManager.Instance.isArcadeMode || GameManager.Instance.isSurvival || GameManager.Instance.isArcadeSurvival)
                {
                    gameObject.SetActive(false);
                }
                else if (type == Type.HitConfirm)
                {
                    // The hit-confirm counter appears only in the hit-confirm, whiff-punish or
                    // parry drills, and the player counters are hidden in exactly those drills.
                    if (!GameManager.Instance.isVsHitConfirmCPU && !GameManager.Instance.isVsWhiffPunishCPU && !GameManager.Instance.isVsParryCPU)
                    {
                        gameObject.SetActive(false);
                    }
                }
                else if (type == Type.P1 || type == Type.P2)
                {
                    if (GameManager.Instance.isVsHitConfirmCPU || GameManager.Instance.isVsWhiffPunishCPU || GameManager.Instance.isVsParryCPU)
                    {
                        gameObject.SetActive(false);
                    }
                }
            }

            if (_battleCoreGameObject != null)
            {
                battleCore = _battleCoreGameObject.GetComponent<BattleCore>();
            }

            numberImages = new Image[numberImageObjects.Length];
            for (int i = 0; i < numberImageObjects.Length; i++)
            {
                numberImages[i] = numberImageObjects[i].GetComponent<Image>();
            }

            if (GameManager.Instance.isOnlineVs)
            {
                EOSManager.Instance.currentLobby.GetPlayersWinCount(out onlineWinCount1, out onlineWinCount2);
            }
        }

        private void Start()
        {
            UpdateWinCount();
        }

        private void Update()
        {
            UpdateWinCount();
        }

        private void UpdateWinCount()
        {
            uint winCount = 0;

            switch (type)
            {
                case Type.CPU:
                    break;
                case Type.P1:
                    if (GameManager.Instance.isOnlineVs)
                    {
                        winCount = (uint)onlineWinCount1;
                    }
                    else
                    {
                        winCount = (uint)GameManager.Instance.statPlayer1.gameWon;
                    }
                    break;
                case Type.P2:
                    if (GameManager.Instance.isOnlineVs)
                    {
                        winCount = (uint)onlineWinCount2;
                    }
                    else
                    {
                        winCount = (uint)GameManager.Instance.statPlayer2.gameWon;
                    }
                    break;
                case Type.HitConfirm:
                    // The hit-confirm counter shows player one's rounds won rather than games won.
                    winCount = (uint)GameManager.Instance.statPlayer1.roundWon;
                    break;
            }

            if (winCount > maxWin)
            {
                winCount = maxWin;
            }

            // Fills the images starting from the least significant digit, so numberImages[0]
            // receives the ones digit: with three images, 47 gives 7, 4, 0.
            for (int i = 0; i < numberImages.Length; i++)
            {
                uint digit = winCount % 10;
                numberImages[i].sprite = numberSprites[digit];
                winCount /= 10;
            }
        }
    }
}
