/*
 * Shows up to three pending lobby invitations from SteamManager on three join buttons, and adds a
 * clear button and a close button. StartMenu activates the menu, sets a 0.25 second input delay,
 * selects the first join button and fills the labels through UpdateData. Each frame, Update keeps
 * some object selected, and CheckUpdateInput turns cancel into closing the menu and submit into a
 * click on the selected button. Every handler is ignored while the message submenu is open or the
 * delay timer is still running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies
{
    public class InvitationMenuController : SubMenu
    {
        [SerializeField]
        private Text   TitleText;
        [SerializeField]
        private Button JoinLobby1Button;
        [SerializeField]
        private Text   JoinLobby1Text;
        [SerializeField]
        private Button JoinLobby2Button;
        [SerializeField]
        private Text   JoinLobby2Text;
        [SerializeField]
        private Button JoinLobby3Button;
        [SerializeField]
        private Text   JoinLobby3Text;
        [SerializeField]
        private Button ClearButton;
        [SerializeField]
        private Button CloseButton;
        [SerializeField]
        private GeneralMessageSubMenu MessageMenu;

        /// <summary>
        /// Replaced on each UpdateData call, and entry i belongs to join button i+1. OnJoinLobby
        /// therefore uses the invites captured at the last refresh.
        /// </summary>
        private List<SteamManager.InviteData> inviteDataList = new List<SteamManager.InviteData>();



        /// <summary>
        /// Update restores this object whenever the EventSystem has no selection. CheckUpdateInput
        /// compares against it to decide which action submit triggers.
        /// </summary>
        private GameObject lastSelectedGameObject;
        /// <summary>
        /// Seconds left during which input and button handlers are ignored. It is set to 0.25 on
        /// open, after a clear, and when the message submenu closes.
        /// </summary>
        private float delayInputTimer;


        private void Awake()
        {
            // Each join button passes its zero-based slot index to the shared handler.
            JoinLobby1Button.onClick.AddListener(() => {
                OnJoinLobby(0);
            });

            JoinLobby2Button.onClick.AddListener(() => {
                OnJoinLobby(1);
            });

            JoinLobby3Button.onClick.AddListener(() => {
                OnJoinLobby(2);
            });

            ClearButton.onClick.AddListener(() => {
                OnClickClearButton();
            });

            CloseButton.onClick.AddListener(() => {
                OnClickCloseButton();
            });

            // Restarts the delay so input is ignored for a short window after the message closes.
            MessageMenu.OnCloseHandler += () => { delayInputTimer = 0.25f; };
        }

        public override void StartMenu()
        {
            this.gameObject.SetActive(true);
            delayInputTimer     = 0.25f;
            lastSelectedGameObject = JoinLobby1Button.gameObject;

            // Clearing the selection first makes the button receive a fresh select, even if it was
            // already selected.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);

            UpdateData();
        }

        private void UpdateData()
        {
            // Labels are reset first so that slots past the current invite count do not keep names
            // from an earlier refresh.
            JoinLobby1Text.text = "---";
            JoinLobby2Text.text = "---";
            JoinLobby3Text.text = "---";

            inviteDataList = Singleton<SteamManager>.Instance.GetInviteDataList();

            // With two invites, slots 1 and 2 show "JOIN <name>", slot 3 stays "---", and the
            // title reads INVITATIONS[2]. Only the first three invites get a button, but the title
            // shows the full count.
            if (inviteDataList.Count > 0)
            {
                JoinLobby1Text.text = "JOIN " + inviteDataList[0].friend.Name;
            }
            if (inviteDataList.Count > 1)
            {
                JoinLobby2Text.text = "JOIN " + inviteDataList[1].friend.Name;
            }
            if (inviteDataList.Count > 2)
            {
                JoinLobby3Text.text = "JOIN " + inviteDataList[2].friend.Name;
            }

            TitleText.text = string.Format("INVITATIONS[{0}]", inviteDataList.Count);
        }

        void Update()
        {
            if (EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            CheckUpdateInput();
        }

        private void CheckUpdateInput()
        {
            // While the message is open, nothing is handled here and the delay timer does not
            // count down.
            if (MessageMenu.isOpen)
            {
                return;
            }

            // Counts down by frame time, and input resumes on the first frame the timer reaches
            // zero or below.
            if (delayInputTimer > 0)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer > 0)
                {
                    return;
                }
            }

            if (Singleton<InputManager>.Instance.IsCancelPressed())
            {
                CloseMenu();
                return;
            }

            bool submitPressed = Singleton<InputManager>.Instance.IsSubmitPressed();

            // Submit goes through the selected button's onClick, so keyboard and mouse reach the
            // same guarded handlers. Close calls CloseMenu directly.
            if (lastSelectedGameObject == CloseButton.gameObject && submitPressed)
            {
                CloseMenu();
                return;
            }

            if (lastSelectedGameObject == ClearButton.gameObject && submitPressed)
            {
                ClearButton.onClick.Invoke(); 
                return;
            }

            if (lastSelectedGameObject == JoinLobby1Button.gameObject && submitPressed)
            {
                JoinLobby1Button.onClick.Invoke();
                return;
            }

            if (lastSelectedGameObject == JoinLobby2Button.gameObject && submitPressed)
            {
                JoinLobby2Button.onClick.Invoke();
                return;
            }

            if (lastSelectedGameObject == JoinLobby3Button.gameObject && submitPressed)
            {
                JoinLobby3Button.onClick.Invoke();
                return;
            }
        }

        /// <summary>
        /// When num points past the list (an empty slot), nothing happens. Otherwise the message
        /// submenu opens, the join is awaited, and only a failure changes the message afterward.
        /// </summary>
        private async void OnJoinLobby(int num)
        {
            if (MessageMenu.isOpen)
            {
                return;
            }

            if (delayInputTimer > 0)
            {
                return;
            }

            if (inviteDataList.Count > num)
            {
                MessageMenu.StartMenu();
                MessageMenu.SetText("Joining lobby...", 5.0f, 5.0f, false);

                await Singleton<SteamManager>.Instance.JoinLobby(inviteDataList[num].lobby);
                
                // Success is judged by SteamManager.isLobbyValid after the await, not by a result
                // from JoinLobby.
                if (Singleton<SteamManager>.Instance.isLobbyValid == false)
                {
                    MessageMenu.SetText("Cannot join lobby", 3.0f, 1.0f, false);
                }
            }
        }

        private void OnClickClearButton()
        {
            if (MessageMenu.isOpen)
            {
                return;
            }

            if (delayInputTimer > 0)
            {
                return;
            }

            // Setting the delay before refreshing blocks a repeated submit on the following
            // frames.
            delayInputTimer = 0.25f;
            // Passes 3 to SteamManager and then refreshes the labels from the list it returns.
            Singleton<SteamManager>.Instance.RemoveInviteDataList(3);
            UpdateData();
        }

        private void OnClickCloseButton()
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
