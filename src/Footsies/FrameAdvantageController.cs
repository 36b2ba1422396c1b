/*
 * Shows one player's frame advantage in the attached Text, refreshed whenever battleCore raises
 * its frame UI event. Awake subscribes and OnDestroy unsubscribes as a pair.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class FrameAdvantageController : MonoBehaviour
    {
        [SerializeField]
        BattleCore battleCore;
        [SerializeField]
        bool isPlayerOne;

        Text text;

        void Awake()
        {
            text = this.gameObject.GetComponent<Text>();
            text.text = string.Empty;

            // With no battleCore set, the text stays empty and never updates.
            if(battleCore != null)
            {
                battleCore.updateFrameUIHandler += UpdateUI;
            }
        }
        void OnDestroy()
        {
            if (battleCore != null)
            {
                battleCore.updateFrameUIHandler -= UpdateUI;
            }
        }
        void UpdateUI()
        {
            var mgr = GameManager.Instance;
            // While the display is disabled, the text keeps its last value instead of being
            // cleared.
            if (mgr.isEnableFrameAdv)
            {
                int frameAdv = battleCore.GetFrameAdvantage(isPlayerOne);
                // Zero shows nothing and positives get an explicit plus: 3 becomes "+3", while -2
                // prints as "-2".
                if (frameAdv == 0)
                {
                    text.text = string.Empty;
                }
                else if (frameAdv > 0)
                {
                    text.text = "+" + frameAdv.ToString();
                }
                else
                {
                    text.text = frameAdv.ToString();
                }
            }
        }
    }
}
