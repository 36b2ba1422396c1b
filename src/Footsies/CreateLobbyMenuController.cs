/*
 * Lets the player set up an online lobby (lobby type, member limit, first-to win count and chat
 * on/off) and then asks EOSManager to create it. Each frame Update keeps EventSystem focus on a
 * valid object and CheckUpdateInput reads cancel, submit and left/right input, which acts on the
 * focused row or on a touched arrow image. The delayInputTimer field is shared by input polling,
 * both button handlers and the message-menu close callback: it blocks input while it runs and puts
 * the arrow sprites back when it runs out. While MessageMenu is open, all input here is ignored.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class CreateLobbyMenuController : SubMenu
    {
        [SerializeField]
        private Image characterSpriteP1;
        [SerializeField]
        private Image characterSpriteP2;
        [SerializeField]
        UnityEngine.UI.Button LobbyTypeButton;
        [SerializeField]
        UnityEngine.UI.Image LobbyTypeLeft;
        [SerializeField]
        UnityEngine.UI.Image LobbyTypeRight;
        [SerializeField]
        UnityEngine.UI.Text LobbyTypeText;
        [SerializeField]
        UnityEngine.UI.Button MaxMembersButton;
        [SerializeField]
        UnityEngine.UI.Image MaxMembersLeft;
        [SerializeField]
        UnityEngine.UI.Image MaxMembersRight;
        [SerializeField]
        UnityEngine.UI.Text MaxMembersText;
        [SerializeField]
        UnityEngine.UI.Button RulesButton;
        [SerializeField]
        UnityEngine.UI.Image RulesLeft;
        [SerializeField]
        UnityEngine.UI.Image RulesRight;
        [SerializeField]
        UnityEngine.UI.Text RulesText;
        [SerializeField]
        UnityEngine.UI.Button ChatButton;
        [SerializeField]
        UnityEngine.UI.Image ChatLeft;
        [SerializeField]
        UnityEngine.UI.Image ChatRight;
        [SerializeField]
        UnityEngine.UI.Text ChatText;
        [SerializeField]
        UnityEngine.UI.Button CreateButton;
        [SerializeField]
        UnityEngine.UI.Button CloseButton;
        [SerializeField]
        UnityEngine.Sprite LeftSprite;
        [SerializeField]
        UnityEngine.Sprite LeftConfirmSprite;
        [SerializeField]
        UnityEngine.Sprite RightSprite;
        [SerializeField]
        UnityEngine.Sprite RightConfirmSprite;
        [SerializeField]
        GeneralMessageSubMenu MessageMenu;
        /// <summary>
        /// Cached in Awake from the arrow images; their isClicking flags let a touch on an arrow
        /// change its row even when a different row has focus.
        /// </summary>
        TouchDetector lobbyTypeTouchLeft;
        TouchDetector lobbyTypeTouchRight;
        TouchDetector maxMembersTouchLeft;
        TouchDetector maxMembersTouchRight;
        TouchDetector rulesTouchLeft;
        TouchDetector rulesTouchRight;
        TouchDetector chatTouchLeft;
        TouchDetector chatTouchRight;
        /// <summary>
        /// Last focused object, used to restore focus when the EventSystem loses its selection, and
        /// to decide which row left/right and submit act on.
        /// </summary>
        GameObject lastSelectedGameObject;
        /// <summary>
        /// Seconds left during which input is ignored; above zero means locked.
        /// </summary>
        float delayInputTimer;
        private void Awake()
        {
            lobbyTypeTouchLeft = LobbyTypeLeft.GetComponent<TouchDetector>();
            lobbyTypeTouchRight = LobbyTypeRight.GetComponent<TouchDetector>();
            maxMembersTouchLeft = MaxMembersLeft.GetComponent<TouchDetector>();
            maxMembersTouchRight = MaxMembersRight.GetComponent<TouchDetector>();
            rulesTouchLeft = RulesLeft.GetComponent<TouchDetector>();
            rulesTouchRight = RulesRight.GetComponent<TouchDetector>();
            chatTouchLeft = ChatLeft.GetComponent<TouchDetector>();
            chatTouchRight = ChatRight.GetComponent<TouchDetector>();

            CreateButton.onClick.AddListener(() => OnClickCreateButton());
            CloseButton.onClick.AddListener(() => OnClickCloseButton());

            // Gives a 0.25 s lockout after the message closes, so the input that closed it is not
            // also read by this menu.
            MessageMenu.OnCloseHandler += () => { delayInputTimer = 0.25f; };

            // Fills the labels from the field defaults: 2 members, enum value 0, NONE and ON.
            LobbyTypeText.text = lobbyType.ToString();
            MaxMembersText.text = maxMembers.ToString();
            UpdateRulesText();
            ChatText.text = isChatEnable ? "ON" : "OFF";
        }
        public override void StartMenu()
        {
            gameObject.SetActive(true);
            // Lockout on open keeps the input that opened this menu from acting on it at once.
            delayInputTimer = 0.25f;
            lastSelectedGameObject = LobbyTypeButton.gameObject;
            // Clearing the selection first means the next call reselects the lobby type row even
            // if it was already selected, because the EventSystem skips a set to the object it
            // already holds.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
        }
        private void Update()
        {
            // Focus can drop to null, for example when the pointer clicks empty space, and
            // keyboard or pad navigation would then have nothing to move from.
            if (null == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject)
            {
                // Lost focus
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                lastSelectedGameObject = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            }
            CheckUpdateInput();
        }

        private void CheckUpdateInput()
        {
            if (MessageMenu.isOpen)
            {
                return;
            }

            // When the timer runs out this frame, all arrows go back to normal sprites and input
            // is still read in the same frame. Only a frame with time left returns early.
            if (delayInputTimer > 0f)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer <= 0f)
                {
                    LobbyTypeLeft.sprite = LeftSprite;
                    LobbyTypeRight.sprite = RightSprite;
                    MaxMembersLeft.sprite = LeftSprite;
                    MaxMembersRight.sprite = RightSprite;
                    RulesLeft.sprite = LeftSprite;
                    RulesRight.sprite = RightSprite;
                    ChatLeft.sprite = LeftSprite;
                    ChatRight.sprite = RightSprite;
                }
                else
                {
                    return;
                }
            }

            // Cancel is checked first and closes the menu whatever is focused.
            bool isCancel = Singleton<InputManager>.Instance.IsCancelPressed();

            if (isCancel)
            {
                CloseMenu();
                return;
            }

            bool isSubmit = Singleton<InputManager>.Instance.IsSubmitPressed();
            bool isLeft = Singleton<InputManager>.Instance.IsUILeftPressed();
            bool isRight = Singleton<InputManager>.Instance.IsUIRightPressed();

            // Submit only acts on Close and Create; on the setting rows, only left and right do
            // anything.
            if (lastSelectedGameObject == CloseButton.gameObject && isSubmit)
            {
                CloseMenu();
                return;
            }

            if (lastSelectedGameObject == CreateButton.gameObject && isSubmit)
            {
                // Goes through onClick so keyboard and pointer presses share the guards in
                // OnClickCreateButton.
                CreateButton.onClick.Invoke();
                return;
            }

            // Only the first matching branch runs, so at most one setting changes per frame. Each
            // change shows the confirm sprite on that arrow and starts a 0.1 s lockout, which
            // limits changes to one per 0.1 s and resets the sprite when it ends.
            if ((lastSelectedGameObject == LobbyTypeButton.gameObject && isLeft) || lobbyTypeTouchLeft.isClicking)
            {
                ChangeLobbyType(false);
                LobbyTypeLeft.sprite = LeftConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            else if ((lastSelectedGameObject == LobbyTypeButton.gameObject && isRight) || lobbyTypeTouchRight.isClicking)
            {
                ChangeLobbyType(true);
                LobbyTypeRight.sprite = RightConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            if ((lastSelectedGameObject == MaxMembersButton.gameObject && isLeft) || maxMembersTouchLeft.isClicking)
            {
                ChangeMaxMembers(false);
                MaxMembersLeft.sprite = LeftConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            else if ((lastSelectedGameObject == MaxMembersButton.gameObject && isRight) || maxMembersTouchRight.isClicking)
            {
                ChangeMaxMembers(true);
                MaxMembersRight.sprite = RightConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            if ((lastSelectedGameObject == RulesButton.gameObject && isLeft) || rulesTouchLeft.isClicking)
            {
                ChangeRules(false);
                RulesLeft.sprite = LeftConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            else if ((lastSelectedGameObject == RulesButton.gameObject && isRight) || rulesTouchRight.isClicking)
            {
                ChangeRules(true);
                RulesRight.sprite = RightConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            // Both arrows of the chat row do the same toggle.
            if ((lastSelectedGameObject == ChatButton.gameObject && isLeft) || chatTouchLeft.isClicking)
            {
                ToggleChatEnable();
                ChatLeft.sprite = LeftConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
            else if ((lastSelectedGameObject == ChatButton.gameObject && isRight) || chatTouchRight.isClicking)
            {
                ToggleChatEnable();
                ChatRight.sprite = RightConfirmSprite;
                delayInputTimer = 0.1f;
                return;
            }
        }


        /// <summary>
        /// Shows a message when not logged in. Otherwise it shows a progress message, awaits
        /// creation with the four current settings, and replaces the message if the lobby is not
        /// valid afterwards. Because the method is async void, the caller does not wait for it.
        /// </summary>
        async void OnClickCreateButton()
        {
            // Both guards match CheckUpdateInput, so a pointer click is blocked under the same
            // conditions as pad input.
            if (MessageMenu.isOpen)
            {
                return;
            }
            if (delayInputTimer > 0f)
            {
                return;
            }

            if (!Singleton<NetworkService>.Instance.isLoggedIn)
            {
                MessageMenu.StartMenu();
                MessageMenu.SetText("Cannot creat lobby", 3f, 1f, false);
                return;
            }

            MessageMenu.StartMenu();
            MessageMenu.SetText("Creating lobby...", 5f, 5f, false);

            await Singleton<EOSManager>.Instance.CreateLobby(lobbyType, maxMembers, firstToNum, isChatEnable);
            // Success is read from EOSManager state after the await, not from a return value.
            if (!Singleton<EOSManager>.Instance.isLobbyValid)
            {
                MessageMenu.SetText("Cannot creat lobby", 3f, 1f, false);
                return;
            }
        }

        /// <summary>
        /// Same guards as the create button before closing.
        /// </summary>
        void OnClickCloseButton()
        {
            if (MessageMenu.isOpen)
            {
                return;
            }
            if (delayInputTimer > 0f)
            {
                return;
            }

            CloseMenu();
        }

        /// <summary>
        /// Cycles with wrap-around over the enum values 0 and 1. From 1, plus gives 2, which
        /// becomes 0; from 0, minus gives -1, which becomes 1.
        /// </summary>
        void ChangeLobbyType(bool isPlus)
        {
            int curType = (int)lobbyType;
            if (isPlus)
            {
                curType++;
                if (curType == 2)
                {
                    curType = 0;
                }
            }
            else
            {
                curType--;
                if (curType < 0)
                {
                    curType = 1;
                }
            }
            lobbyType = (LobbyType)curType;
            LobbyTypeText.text = lobbyType.ToString();
        }

        /// <summary>
        /// Steps by one and clamps to 2..10 with no wrap-around. At 10, right stays 10; at 2, left
        /// stays 2.
        /// </summary>
        void ChangeMaxMembers(bool isPlus)
        {
            if (isPlus)
            {
                maxMembers++;
            }
            else
            {
                maxMembers--;
            }

            maxMembers = Mathf.Clamp(maxMembers, 2, 10);
            MaxMembersText.text = maxMembers.ToString();
        }

        /// <summary>
        /// Moves through the fixed steps 0, 1, 2, 3, 5, 7, 10 by skipping the gaps. Plus from 3
        /// gives 4, then 5; from 7 gives 8, then 10. Minus from 10 gives 9, then 7; from 5 gives 4,
        /// then 3. The clamp stops the ends: 10 plus gives 11, which becomes 10, and 0 minus gives
        /// -1, which becomes 0.
        /// </summary>
        void ChangeRules(bool isPlus)
        {
            if (isPlus)
            {
                firstToNum++;
                if (firstToNum == 4)
                {
                    firstToNum = 5;
                }
                else if (firstToNum == 6)
                {
                    firstToNum = 7;
                }
                else if (firstToNum == 8)
                {
                    firstToNum = 10;
                }
            }
            else
            {
                firstToNum--;
                if (firstToNum == 9)
                {
                    firstToNum = 7;
                }
                else if (firstToNum == 6)
                {
                    firstToNum = 5;
                }
                else if (firstToNum == 4)
                {
                    firstToNum = 3;
                }
            }
            firstToNum = Mathf.Clamp(firstToNum, 0, 10);
            UpdateRulesText();
        }

        void ToggleChatEnable()
        {
            isChatEnable = !isChatEnable;
            ChatText.text = isChatEnable ? "ON" : "OFF";
        }

        /// <summary>
        /// Zero means no first-to rule and is shown as NONE; any other value is shown as FIRST TO
        /// n.
        /// </summary>
        void UpdateRulesText()
        {
            if (firstToNum == 0)
            {
                RulesText.text = "NONE";
            }
            else
            {
                RulesText.text = "FIRST TO " + firstToNum;
            }
        }

        /// <summary>
        /// Lobby settings passed to CreateLobby. They start at 2 members, enum value 0, first-to 0
        /// and chat on, and each Change method updates its label after changing its field.
        /// </summary>
        private int maxMembers = 2;
        private LobbyType lobbyType;
        private int firstToNum;
        private bool isChatEnable = true;
    }
} //namespace Footsies
