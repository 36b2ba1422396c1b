using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    /// <summary>
    /// A message box: shows a text, closes by itself after a time (-1 = only by code) or on
    /// submit/cancel once the input delay has passed.
    /// </summary>
    public class GeneralMessageSubMenu : SubMenu
    {
        [SerializeField] private Text messageText;

        private string text = string.Empty;
        private float autoCloseTime = -1f;
        private float inputDelay;
        private float timer;

        /// <summary>
        /// The battle halts while this message is open. It follows forcePauseBattleAfterMessageEnded,
        /// which every battle caller sets after SetText: the drills' rules and the tutorial's pausing
        /// messages halt it, while the tutorial's prompts (SetText's last argument true, no auto close)
        /// must leave it running for the demos and the player's try.
        /// </summary>
        public bool isPauseBattle { get { return forcePauseBattleAfterMessageEnded; } }
        public bool forcePauseBattleAfterMessageEnded { get; set; }

        public void SetText(string text, float autoCloseTime, float inputDelay, bool isPauseBattle)
        {
            this.text = text;
            this.autoCloseTime = autoCloseTime;
            this.inputDelay = inputDelay;
            timer = 0f;
            messageText.text = text;
        }

        public override void StartMenu()
        {
            this.gameObject.SetActive(true);
            timer = 0f;
            messageText.text = text;
        }

        private void Update()
        {
            timer += Time.deltaTime;
            if (autoCloseTime >= 0 && timer >= autoCloseTime)
            {
                CloseMenu();
            }
            else if (autoCloseTime >= 0 && timer >= inputDelay
                && (Singleton<InputManager>.Instance.IsSubmitPressed() || Singleton<InputManager>.Instance.IsCancelPressed()))
            {
                CloseMenu();
            }
        }
    }
}
