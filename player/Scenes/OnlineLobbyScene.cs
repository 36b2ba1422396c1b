using System.Collections.Generic;
using System.Linq;
using Footsies;
using UnityEngine;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        // Build index 7 (OnlineLobby): the lobby info, ten member panels (as many as a lobby may
        // hold), the two standby panels, the chat and the three pop-ups (player control, ready
        // control, message box), which start inactive. A panel is a button with a TextParent
        // holding the texts OnlineLobbyController.MemberPanel looks up by name.
        static void OnlineLobby()
        {
            OnlineLobbyController lobby = Scene.Obj("OnlineLobby").AddComponent<OnlineLobbyController>();
            Button[] members = Enumerable.Range(1, 10).Select(i => LobbyPanel("Member" + i, lobby.transform)).ToArray();
            Button standby1 = LobbyPanel("Standby1Panel", lobby.transform);
            Button standby2 = LobbyPanel("Standby2Panel", lobby.transform);
            Scene.Set(lobby, "MemberPanelGameObjectList", members.Select(b => b.gameObject).ToList());
            Scene.Set(lobby, "Standby1Panel", standby1.gameObject);
            Scene.Set(lobby, "Standby2Panel", standby2.gameObject);

            OnlineLobbyPlayerControl playerControl = Scene.Add<OnlineLobbyPlayerControl>("PlayerControlMenu", null, false);
            LobbyButtons(playerControl, "MoveButton MoveText", "KickButton KickText", "CancelButton CancelText", "LeaveButton");
            OnlineLobbyReadyControl readyControl = Scene.Add<OnlineLobbyReadyControl>("ReadyControlMenu", null, false);
            LobbyButtons(readyControl, "ReadyButton ReadyText", "InputDelayButton InputDelayText", "MoveButton MoveText", "LeaveButton", "CancelButton CancelText");
            foreach (string side in new[] { "Left", "Right" })
            {
                Image arrow = Scene.Child<Image>(readyControl, "InputDelayUI" + side);
                arrow.gameObject.AddComponent<TouchDetector>();
                arrow.sprite = (Sprite)Scene.Get(readyControl, side + "Sprite");
            }
            Scene.Set(lobby, "SubMenuPlayerControl", playerControl);
            Scene.Set(lobby, "SubMenuReadyControl", readyControl);
            Scene.Set(lobby, "SubMenuMessage", Scene.Add<GeneralMessageSubMenu>("MessageMenu", null, false));
            Scene.Wire(lobby);

            InputField chat = Scene.Child<InputField>(lobby, "ChatInputField");
            chat.placeholder = Scene.Obj("Placeholder", chat.transform).AddComponent<Text>();
            foreach ((string field, string caption) in new[] { ("ChatSendButton", "SEND"), ("HideButton", "Hide"), ("CopyButton", "COPY") })
            {
                Scene.Obj("Label", Scene.Child<Button>(lobby, field).transform).AddComponent<Text>().text = caption;
            }
            // Member panels in a column, then the chat field and its send button.
            LobbyColumn(members.Cast<Selectable>().Append(chat).Append(Scene.Child<Button>(lobby, "ChatSendButton")).ToList());

            // A panel: a button whose TextParent holds the name, platform, ping and win texts.
            static Button LobbyPanel(string name, Transform parent)
            {
                GameObject panel = Scene.Obj(name, parent);
                panel.AddComponent<Image>();
                Transform texts = Scene.Obj("TextParent", panel.transform).transform;
                foreach (string text in new[] { "PlayerName", "HostMember", "PingLabel", "PingText", "WinLabel", "WinText" })
                {
                    Scene.Obj(text, texts).AddComponent<Text>();
                }
                texts.Find("WinLabel").GetComponent<Text>().text = "WIN: ";
                return panel.AddComponent<Button>();
            }

            // A pop-up's buttons in a column, each with its caption text (the menu's own Text
            // field when it has one, otherwise a label from the button's name).
            static void LobbyButtons(Component menu, params string[] rows)
            {
                List<Selectable> buttons = new List<Selectable>();
                foreach (string row in rows)
                {
                    string[] names = row.Split(' ');
                    Button button = (Button)Scene.Get(menu, names[0]);
                    if (names.Length > 1) Scene.Child<Text>(menu, names[1]).transform.SetParent(button.transform, false);
                    else Scene.Obj("Label", button.transform).AddComponent<Text>().text = names[0].Replace("Button", "").ToUpperInvariant();
                    buttons.Add(button);
                }
                LobbyColumn(buttons);
            }

            static void LobbyColumn(List<Selectable> column)
            {
                for (int i = 0; i < column.Count; i++)
                {
                    column[i].transform.localPosition = new Vector3(0, -i * 60, 0);
                    column[i].navigation = new Navigation
                    {
                        mode = Navigation.Mode.Explicit,
                        selectOnUp = i > 0 ? column[i - 1] : null,
                        selectOnDown = i + 1 < column.Count ? column[i + 1] : null,
                    };
                }
            }
        }
    }
}
