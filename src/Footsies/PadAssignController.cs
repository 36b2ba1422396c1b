using System;
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    /// <summary>
    /// Asks for the pads a mode needs (one for a single player mode, two otherwise) and reports
    /// whether they were assigned; cancel gives up.
    /// </summary>
    public class PadAssignController : SubMenu
    {
        [SerializeField] private Text messageText;

        private int padCount;
        private Action<bool> onFinished;

        public void StartPadAssign(bool isSinglePlayer, Action<bool> onFinished)
        {
            padCount = isSinglePlayer ? 1 : 2;
            this.onFinished = onFinished;
            StartMenu();
        }

        public override void StartMenu()
        {
            this.gameObject.SetActive(true);
            messageText.text = padCount == 1 ? "CONNECT A CONTROLLER" : "CONNECT TWO CONTROLLERS";
        }

        private void Update()
        {
            InputManager input = Singleton<InputManager>.Instance;
            bool assigned = input.IsPadConnected(0) && (padCount == 1 || input.IsPadConnected(1));
            if (assigned || input.IsCancelPressed())
            {
                input.isPadAssigned = assigned;
                CloseMenu();
                onFinished?.Invoke(assigned);
            }
        }
    }
}
