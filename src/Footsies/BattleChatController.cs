/*
 * Shows the current lobby's chat log in a Text component and sends typed lines to the lobby, both
 * through the EOSManager singleton. Start disables input when the lobby data marks chat as off.
 * Update redraws the log on every frame and sends on Enter. The log is cut to what fits in
 * MaxLineNum lines of MaxCharPerLine width units each, using GetTotalTextLength to measure width.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace Footsies
{
    public class BattleChatController : MonoBehaviour
    {
        [SerializeField]
        private Text ChatText = null;
        [SerializeField]
        private InputField ChatInputField = null;
        [SerializeField]
        private Button ChatSendButton = null;

        /// <summary>
        /// Cleared in Start when the lobby disables chat; OnClickChatSendButton refuses to send
        /// while it is false.
        /// </summary>
        private bool isChatEnable = true;

        private List<OnlineLobbyController.ChatEntry> ChatEntryList = new List<OnlineLobbyController.ChatEntry>();

        public static readonly int MaxCharPerLine = 38;
        public static readonly int MaxLineNum = 25;

        private void Start()
        {
            ChatSendButton.onClick.AddListener(() => { OnClickChatSendButton(); });

            isChatEnable = true;

            if (Singleton<EOSManager>.Instance.isLobbyValid)
            {
                // Only checked once, in Start, so a later change to this lobby value does not
                // re-enable or disable the field here.
                if (Singleton<EOSManager>.Instance.currentLobby.GetData(LobbyDefine.DATA_CHAT_ENABLE) == LobbyDefine.DATA_FALSE)
                {
                    ChatInputField.interactable = false;
                    ChatInputField.text = string.Empty;

                    Text _inputFieldPlaceholderText = ChatInputField.placeholder.GetComponent<Text>();
                    if (_inputFieldPlaceholderText != null)
                    {
                        _inputFieldPlaceholderText.text = "DISABLED";
                    }

                    isChatEnable = false;
                }
            }
        }

        private void Update()
        {
            UpdateChatText();

            // Either the main Enter key or the numpad Enter key sends, and only when the field
            // holds text.
            if (ChatInputField.text != string.Empty || ChatInputField.isFocused)
            {
                if (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
                {
                    if (ChatInputField.text != string.Empty)
                    {
                        // IME入力中は何もしない
                        if (Input.compositionString != string.Empty)
                        {
                            return;
                        }

                        OnClickChatSendButton();
                    }
                }
            }
        }

        private void UpdateChatText()
        {
            if (!Singleton<EOSManager>.Instance.isLobbyValid)
            {
                return;
            }

            // The list is re-read from the lobby on every frame, so the display follows it without
            // any separate notification.
            ChatEntryList = Singleton<EOSManager>.Instance.currentLobby.ChatEntryList;

            int _listOpeningIndex = 0;
            int sumLineNum = 0;
            List<string> _chatStringList = new List<string>();

            // Entries are read from index 0 onward, and each is inserted at the front, so the
            // display shows them in reverse list order with index 0 on the last line. Reading
            // stops at the first entry that would exceed MaxLineNum, even if later entries are
            // shorter.
            for (int i = _listOpeningIndex; i < ChatEntryList.Count; i++)
            {
                OnlineLobbyController.ChatEntry _chatEntry = ChatEntryList[i];

                // Line count is estimated by display width: 37 narrow characters = 1 line, 38 → 2
                // lines.
                int _chatEntryLineNum = GetTotalTextLength(_chatEntry.fullMessage) / MaxCharPerLine + 1;

                if ((sumLineNum + _chatEntryLineNum) > MaxLineNum)
                {
                    break;
                }

                string _formattedMessage = _chatEntry.fullMessage;
                // Spaces become non-breaking spaces, so wrapping cannot split a line at them.
                _formattedMessage = _formattedMessage.Replace(' ', '\u00A0');

                _chatStringList.Insert(0, _formattedMessage);

                sumLineNum += _chatEntryLineNum;
            }

            string displayString = string.Empty;

            for (int i = 0; i < _chatStringList.Count; i++)
            {
                displayString += _chatStringList[i];

                if (i < (_chatStringList.Count - 1))
                {
                    displayString += "\n";
                }
            }

            if (ChatText != null)
            {
                ChatText.text = displayString;
            }
        }

        /// <summary>
        /// Characters in the listed ranges add 1, and every other UTF-16 code unit adds 2, so a
        /// character stored as a surrogate pair adds 4.
        /// </summary>
        private int GetTotalTextLength(string message)
        {
            int toReturn = 0;

            foreach (char c in message)
            {
                if ((c >= '\x0000' && c < '\x0081') || // 半角
                    (c == '\xF8F0') || // 半角
                    (c >= '\xFF61' && c < '\xFFA0') || // 半角
                    (c >= '\xF8F1' && c < '\xF8F4')) // 半角
                {
                    // 1文字として加算
                    toReturn += 1;
                }
                else
                {
                    // 2文字として加算
                    toReturn += 2;
                }
            }

            return toReturn;
        }

        private void OnClickChatSendButton()
        {
            if (!Singleton<EOSManager>.Instance.isLobbyValid)
            {
                return;
            }

            if (!isChatEnable)
            {
                return;
            }

            if (ChatInputField != null)
            {
                string _message = ChatInputField.text;
                // Line breaks and tabs are stripped before the banned-word filter runs, so a sent
                // message contains none of them.
                _message = _message.Replace("\n", string.Empty);
                _message = _message.Replace("\r", string.Empty);
                _message = _message.Replace("\t", string.Empty);

                _message = NetworkService.replaceBannedWords(_message);

                // Only a non-empty result is sent, prefixed with the player name in brackets. The
                // field is cleared and reselected either way, so typing can continue.
                if (_message != string.Empty)
                {
                    Singleton<EOSManager>.Instance.SendChatString("[" + Singleton<NetworkService>.Instance.onlinePlayerName + "]" + _message);
                }

                ChatInputField.text = string.Empty;
                EventSystem.current.SetSelectedGameObject(ChatInputField.gameObject);
            }
        }
    }
}
