/*
 * Shows up to three lobbies at a time from a list passed to SetupData, each as a join button
 * labeled with the host name, member count over capacity and an optional first-to tag. Next drops
 * the front three entries and redraws, so paging only moves forward through the list until it is
 * empty. Each frame, Update keeps a button selected and routes keyboard or pad submit and cancel
 * to the same handlers the mouse clicks use. A 0.25 second input delay after opening, after paging
 * and after the message menu closes blocks both paths, and so does an open message menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class FindLobbyMenuController : SubMenu
    {
        [SerializeField]
        Text TitleText;
        [SerializeField]
        Button JoinLobby1Button;
        [SerializeField]
        Text JoinLobby1Text;
        [SerializeField]
        Button JoinLobby2Button;
        [SerializeField]
        Text JoinLobby2Text;
        [SerializeField]
        Button JoinLobby3Button;
        [SerializeField]
        Text JoinLobby3Text;
        [SerializeField]
        Button NextButton;
        [SerializeField]
        Button CloseButton;

        [SerializeField]
        GeneralMessageSubMenu MessageMenu;

        /// <summary>
        /// SetupData stores the caller's list reference rather than a copy, so paging with RemoveAt
        /// and the Clear in CloseMenu change that same list.
        /// </summary>
        List<EOSManager.LobbyData> currentLobbyList = new List<EOSManager.LobbyData>();

        /// <summary>
        /// Restores focus when the event system loses its selection, and tells CheckUpdateInput
        /// which button a submit press belongs to.
        /// </summary>
        GameObject lastSelectedGameObject;
        /// <summary>
        /// Seconds left before input is accepted; it is counted down only in CheckUpdateInput, and
        /// the click handlers also refuse while it is above zero.
        /// </summary>
        float delayInputTimer = 0;

        void Awake()
        {
            // Each index is relative to the current page, because Next removes entries from the
            // front of the list.
            JoinLobby1Button.onClick.AddListener(() => OnJoinLobby(0));
            JoinLobby2Button.onClick.AddListener(() => OnJoinLobby(1));
            JoinLobby3Button.onClick.AddListener(() => OnJoinLobby(2));
            NextButton.onClick.AddListener(() => OnClickNextButton());
            CloseButton.onClick.AddListener(() => OnClickCloseButton());

            // Restart the input delay when the message menu closes, so this menu ignores input for
            // a quarter second afterwards.
            MessageMenu.OnCloseHandler += () =>
            {
                delayInputTimer = 0.25f;
            };
        }

        public override void StartMenu()
        {
            this.gameObject.SetActive(true);

            delayInputTimer = 0.25f;

            lastSelectedGameObject = JoinLobby1Button.gameObject;
            // Clearing the selection first makes the next call a real change even if the button
            // was already selected.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }
        public override void CloseMenu()
        {
            base.CloseMenu();

            // Because the list is the caller's reference, this empties the caller's list as well.
            currentLobbyList.Clear();
        }

        public void SetupData(List<EOSManager.LobbyData> lobbyList)
        {
            currentLobbyList = lobbyList;

            UpdateData();
        }

        void UpdateData()
        {
            // Slots beyond the list's count keep this placeholder; with two lobbies, the third
            // slot shows "---".
            JoinLobby1Text.text = "---";
            JoinLobby2Text.text = "---";
            JoinLobby3Text.text = "---";

            if (currentLobbyList.Count > 0)
            {
                string hostName = currentLobbyList[0].GetData(LobbyDefine.DATA_HOST_NAME);
                {
                    // For example, host "Host" with 1 of 2 members and first-to "3" gives "JOIN
                    // Host (1/2) [FT3]"; with no tag the label ends in a space.
                    JoinLobby1Text.text = string.Format("JOIN {0} ({1}/{2}) ", hostName, currentLobbyList[0].Members.Count, currentLobbyList[0].MaxMembers) + GetFirstToNum(currentLobbyList[0]);
                }
            }
            if (currentLobbyList.Count > 1)
            {
                string hostName = currentLobbyList[1].GetData(LobbyDefine.DATA_HOST_NAME);
                {
                    JoinLobby2Text.text = string.Format("JOIN {0} ({1}/{2}) ", hostName, currentLobbyList[1].Members.Count, currentLobbyList[1].MaxMembers) + GetFirstToNum(currentLobbyList[1]);
                }
            }
            if (currentLobbyList.Count > 2)
            {
                string hostName = currentLobbyList[2].GetData(LobbyDefine.DATA_HOST_NAME);
                {
                    JoinLobby3Text.text = string.Format("JOIN {0} ({1}/{2}) ", hostName, currentLobbyList[2].Members.Count, currentLobbyList[2].MaxMembers) + GetFirstToNum(currentLobbyList[2]);
                }
            }

            // Counts every remaining entry, not just the three shown; after each Next it drops by
            // up to three.
            TitleText.text = string.Format("AVAILABLE LOBBY[{0}]", currentLobbyList.Count);
        }
        /// <summary>
        /// Returns "[FTn]" only when the lobby's first-to value parses to a non-zero int. Missing,
        /// non-numeric or zero values give an empty string, and "-2" gives "[FT-2]".
        /// </summary>
        string GetFirstToNum(EOSManager.LobbyData lobby)
        {
            int firstTo = 0;
            string firstToStr = lobby.GetData(LobbyDefine.DATA_FIRST_TO);
            if (firstToStr != string.Empty)
            {
                int num = 0;
                if(int.TryParse(firstToStr, out num))
                {
                    firstTo = num;
                }
            }
            if (firstTo == 0)
            {
                return string.Empty;
            }
            else
            {
                return "[FT" + firstTo.ToString() + "]";
            }
        }
        void Update()
        {
            // Re-selects the remembered object when selection is lost, otherwise remembers the
            // current one.
            if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                lastSelectedGameObject = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            }

            CheckUpdateInput();
        }

        void CheckUpdateInput()
        {
            if (MessageMenu.isOpen)
            {
                return;
            }

            // Input resumes only once the timer reaches zero or below within this frame.
            if (delayInputTimer > 0)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer > 0)
                {
                    return;
                }
            }

            // Cancel closes the menu whatever is selected.
            if (InputManager.Instance.IsCancelPressed())
            {
                CloseMenu();
                return;
            }

            bool isSubmit = InputManager.Instance.IsSubmitPressed();

            // Close calls CloseMenu directly, while the other buttons go through onClick, whose
            // handlers repeat the open-menu and delay checks.
            if (lastSelectedGameObject == CloseButton.gameObject && isSubmit)
            {
                CloseMenu();
                return;
            }
            if (lastSelectedGameObject == NextButton.gameObject && isSubmit)
            {
                NextButton.onClick.Invoke();
                return;
            }

            if (lastSelectedGameObject == JoinLobby1Button.gameObject && isSubmit)
            {
                JoinLobby1Button.onClick.Invoke();
                return;
            }
            if (lastSelectedGameObject == JoinLobby2Button.gameObject && isSubmit)
            {
                JoinLobby2Button.onClick.Invoke();
                return;
            }
            if (lastSelectedGameObject == JoinLobby3Button.gameObject && isSubmit)
            {
                JoinLobby3Button.onClick.Invoke();
                return;
            }
        }

        /// <summary>
        /// Async void, so the caller does not wait for the join. A failed join replaces the
        /// "Joining" text, and a successful one leaves it unchanged.
        /// </summary>
        async void OnJoinLobby(int num)
        {
            if (MessageMenu.isOpen)
            {
                return;
            }
            if (delayInputTimer > 0)
            {
                return;
            }

            // An index past the list, such as a "---" slot, does nothing.
            if (currentLobbyList.Count > num)
            {
                MessageMenu.StartMenu();
                MessageMenu.SetText("Joining lobby...", 5.0f, 5.0f, false);

                string lobbyID = currentLobbyList[num].GetData(LobbyDefine.DATA_LOBBY_ID);
                await EOSManager.Instance.JoinLobby(lobbyID);

                if(EOSManager.Instance.isLobbyValid == false)
                {
                    MessageMenu.SetText("Cannot join lobby", 3.0f, 1.0f, false);
                }
            }
        }

        void OnClickNextButton()
        {
            if (MessageMenu.isOpen)
            {
                return;
            }
            if (delayInputTimer > 0)
            {
                return;
            }

            // Restart the delay so paging moves at most one step per quarter second.
            delayInputTimer = 0.25f;

            // Removes up to three entries from the front: 7 becomes 4, then 1, then 0. On an empty
            // list nothing happens, and the redraw shows all placeholders and a count of 0.
            for(int num = 3; currentLobbyList.Count > 0 && num > 0; num--)
            {
                currentLobbyList.RemoveAt(0);
            }
            UpdateData();
        }
        void OnClickCloseButton()
        {
            if (MessageMenu.isOpen)
            {
                return;
            }
            if (delayInputTimer > 0)
            {
                return;
            }

            CloseMenu();
        }
    }
}
