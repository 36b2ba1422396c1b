/*
 * Shows one fighter's parry window and parry recovery frame counts as a text bar chart, rebuilt
 * each time the BattleCore raises updateFrameUIHandler. The text is empty while frame advantage
 * display is off, and is left untouched during the whiff-punish, hit-confirm and parry CPU modes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class ParryTextController : MonoBehaviour
    {
        [SerializeField] BattleCore battleCore;
        [SerializeField] bool isPlayerOne;

        private Text text;

        /// <summary>
        /// The text starts empty and the handler is subscribed here. OnDestroy unsubscribes it so
        /// the BattleCore stops calling into a destroyed controller.
        /// </summary>
        private void Awake()
        {
            text = gameObject.GetComponent<Text>();
            text.text = string.Empty;

            if (battleCore != null)
            {
                battleCore.updateFrameUIHandler += UpdateUI;
            }
        }

        private void OnDestroy()
        {
            if (battleCore != null)
            {
                battleCore.updateFrameUIHandler -= UpdateUI;
            }
        }

        private void UpdateUI()
        {
            // In these modes the method returns without writing, so the text keeps whatever it
            // last showed (empty if nothing was drawn yet).
            if(Singleton<GameManager>.Instance.isVsWhiffPunishCPU || Singleton<GameManager>.Instance.isVsHitConfirmCPU || Singleton<GameManager>.Instance.isVsParryCPU)
                return;
            
            if (Singleton<GameManager>.Instance.isEnableFrameAdv)
            {
                int parryOnFrame = isPlayerOne ? battleCore.fighter1.parryOnFrame : battleCore.fighter2.parryOnFrame;

                int parryForbidFrame = isPlayerOne ? battleCore.fighter1.parryForbidFrame : battleCore.fighter2.parryForbidFrame;

                string txt = string.Empty;
                if (isPlayerOne)
                {
                    // header
                    txt = "PARRY[";
                    // The parry bar draws one dash per frame, e.g. parryOnFrame 3 gives
                    // "PARRY[---]3".
                    for (int i = 0; i < parryOnFrame; i++)
                    {
                        txt += "-";

                    }
                    txt += "]" + parryOnFrame.ToString() + "\n";
                    txt += "RECOV[";
                    // The recovery bar draws one dash per three frames, rounding up. For example,
                    // parryForbidFrame 10 visits i = 0, 3, 6, 9, giving four dashes:
                    // "RECOV[----]10".
                    for (int i = 0; i < parryForbidFrame; i += 3)
                    {
                        txt += "-";
                    }
                    txt += "]" + parryForbidFrame.ToString();
                }
                else
                {
                    // header
                    txt = parryOnFrame.ToString() + "[";
                    // Player two mirrors the layout, with the count first and the label last, e.g.
                    // "3[---]PARRY".
                    for (int i = 0; i < parryOnFrame; i++)
                    {
                        txt += "-";
                    }
                    txt += "]PARRY\n";

                    txt += parryForbidFrame.ToString() + "[";
                    for (int i = 0; i < parryForbidFrame; i += 3)
                    {
                        txt += "-";
                    }
                    txt += "]RECOV";
                }

                text.text = txt;
            }
            else
            {
                text.text = string.Empty;
            }
        }
    }
}
