/*
 * Builds the battle scene's object graph in code. Battle creates BattleCore, asks helper builders
 * for the pause menus, command list, training options, result screens, chat window and touch
 * buttons, and then hands each result to a BattleCore field by name through Scene.Set. After that
 * it builds the HUD under MainBattleWindow, with each HUD piece pointed back at BattleCore or its
 * GameObject. Most helpers rely on Scene.Add or Scene.Wire having already created child objects
 * for empty UI fields; they fetch those with Scene.Get to place and label them. The loaded fighter
 * data is cached in a static field shared with the boot scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Footsies;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using PauseAction = Footsies.PauseUIEventAction.Action;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        /// <summary>
        /// Null until the first FighterDataList call, then kept for every later scene build.
        /// </summary>
        static FighterData fighterData;

        // The fighter asset from src/Data/fighter.json, loaded once; GameManager (boot) and
        // BattleCore share it.
        static List<FighterData> FighterDataList()
        {
            // The data is loaded once, but each call returns a new one-element list around the
            // same FighterData. If loading yields null, the list holds null, and CommandList
            // handles a null entry.
            fighterData ??= FighterDataLoader.LoadDefault();
            return new List<FighterData> { fighterData };
        }

        // Build index 2: BattleCore with its pause menus (normal and training), command list,
        // training options, result screens, message box, chat window and touch controls, and the
        // HUD under MainBattleWindow. Menus and panels that open on demand start inactive.
        static void Battle()
        {
            GameObject core = Scene.Obj("BattleCore");
            // BattleCore is not passed through Scene.Wire, so only the fields set explicitly below
            // get values.
            BattleCore battleCore = core.AddComponent<BattleCore>();
            Transform window = Scene.Obj("MainBattleWindow").transform;

            // One command list serves both pause menus.
            CommandListController commandList = CommandList(FighterDataList().FirstOrDefault());
            TrainingModeOptionController trainingOptions = TrainingOptions();
            // The normal pause has no training options (null); the training pause adds a
            // TrainingOptions row after CommandList, and the argument order sets the row order.
            PauseController pause = PauseMenu("PauseMenu", commandList, null,
                PauseAction.Resume, PauseAction.CommandList, PauseAction.Hitbox, PauseAction.FrameAdv, PauseAction.Input, PauseAction.Exit);
            PauseController trainingPause = PauseMenu("TrainingPauseMenu", commandList, trainingOptions,
                PauseAction.Resume, PauseAction.CommandList, PauseAction.TrainingOptions, PauseAction.Hitbox, PauseAction.FrameAdv, PauseAction.Input, PauseAction.Exit);

            // Starts inactive; its Text is a child, so it hides together with the screen.
            GameObject connection = Scene.Obj("ConnectionStatus", null, false);
            GameObject chatButton = Scene.Obj("ChatButton");
            chatButton.AddComponent<Image>();

            TouchButtonsController touchP1 = TouchButtons("TouchButtonsP1");
            TouchButtonsController touchP2 = TouchButtons("TouchButtonsP2");
            // Every name must match a BattleCore field; otherwise Scene.Set throws
            // MissingFieldException and the scene build stops there.
            Scene.Set(battleCore, "touchButtonsControllerP1", touchP1);
            Scene.Set(battleCore, "touchButtonsControllerP2", touchP2);
            Scene.Set(battleCore, "touchPause", Scene.Add<TouchPauseController>("TouchPause"));
            Scene.Set(battleCore, "pauseController", pause);
            Scene.Set(battleCore, "pauseControllerTraining", trainingPause);
            // The two result screens are separate objects, each built with its own Rematch and
            // Title buttons.
            Scene.Set(battleCore, "resultController", Result("ResultP1"));
            Scene.Set(battleCore, "resultController2", Result("ResultP2"));
            Scene.Set(battleCore, "connectionStatusScreen", connection);
            Scene.Set(battleCore, "connectionStatusText", Scene.Obj("ConnectionStatusText", connection.transform).AddComponent<Text>());
            Scene.Set(battleCore, "trainingText", Scene.Obj("TrainingText", window).AddComponent<Text>());
            Scene.Set(battleCore, "messageSubMenu", Scene.Add<GeneralMessageSubMenu>("MessageBox", null, false));
            Scene.Set(battleCore, "mainBattleWindow", window.gameObject);
            Scene.Set(battleCore, "chatWindow", ChatWindow().gameObject);
            Scene.Set(battleCore, "chatButton", chatButton.AddComponent<TouchDetector>());
            // A new list, but holding the same FighterData that the command list read its frame
            // data from.
            Scene.Set(battleCore, "fighterDataList", FighterDataList());

            // HUD
            Sprite[] digits = Enumerable.Range(0, 10).Select(i => new Sprite(i.ToString())).ToArray();
            // All three counters share the digit sprites; sprite i is named after digit i, so "0"
            // through "9".
            WinCount("WinCountP1", WinCountText.Type.P1, core, digits, window);
            WinCount("WinCountP2", WinCountText.Type.P2, core, digits, window);
            WinCount("WinCountHitConfirm", WinCountText.Type.HitConfirm, core, digits, window);
            // Builds the P1 side first (true), then P2, with names suffixed to match.
            foreach (bool p1 in new[] { true, false })
            {
                string side = p1 ? "P1" : "P2";
                GameObject frameAdv = Scene.Obj("FrameAdv" + side, window);
                frameAdv.AddComponent<Text>();
                // Added after its Text on the same object, next to the Text it displays.
                FrameAdvantageController adv = frameAdv.AddComponent<FrameAdvantageController>();
                Scene.Set(adv, "battleCore", battleCore);
                Scene.Set(adv, "isPlayerOne", p1);

                GameObject parryText = Scene.Obj("ParryText" + side, window);
                parryText.AddComponent<Text>();
                ParryTextController parry = parryText.AddComponent<ParryTextController>();
                Scene.Set(parry, "battleCore", battleCore);
                Scene.Set(parry, "isPlayerOne", p1);

                ControlButtonDisplay buttons = Scene.Obj("ControlButtons" + side, window).AddComponent<ControlButtonDisplay>();
                Scene.Set(buttons, "player", p1 ? ControlButtonDisplay.PlayerNo.One : ControlButtonDisplay.PlayerNo.Two);
                Scene.Set(buttons, "_battleCoreGameObject", core);
                // Each button name becomes a child and a field, e.g. "attack" becomes the child
                // "Attack" in the field "attackButtonObject".
                foreach (string button in new[] { "left", "right", "attack" })
                {
                    GameObject image = Scene.Obj(char.ToUpper(button[0]) + button.Substring(1), buttons.transform);
                    image.AddComponent<Image>();
                    Scene.Set(buttons, button + "ButtonObject", image);
                }
                // Wire runs after the explicit Sets and skips fields that already hold a value, so
                // the three images built above are kept.
                Scene.Wire(buttons);

                // The emblem is drawn into its Image's texture: 16 x 8 cells of 10 x 10 texels.
                GameObject emblem = Scene.Obj("Emblem" + side, window);
                Texture2D texture = new Texture2D(160, 80) { name = "Emblem" + side };
                // The sprite covers the whole 160 x 80 texture, with its pivot at the bottom-left
                // corner.
                emblem.AddComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, 160, 80), Vector2.zero);
                // Wire returns the component, so isPlayer1 is set on the same display that was
                // just wired.
                Scene.Set(Scene.Wire(emblem.AddComponent<PlayerCustomizeDisplay>()), "isPlayer1", p1);
            }
            // The hit info panel starts inactive; it is wired and then handed to BattleCore.
            GameObject hitInfo = Scene.Obj("HitInfo", window, false);
            hitInfo.AddComponent<Image>();
            Scene.Set(battleCore, "hitInfoController", Scene.Wire(hitInfo.AddComponent<HitInfoController>()));
            GameObject time = Scene.Obj("TimeAttackTime", window);
            time.AddComponent<Text>();
            // This clock's isBestTime is never set, so it keeps the component's own default.
            time.AddComponent<TimeAttackTimeController>();
            window.gameObject.AddComponent<UIMask>();

            BattleScreenSizeController screenSize = Scene.Obj("BattleScreenSize").AddComponent<BattleScreenSizeController>();
            // Both touch panels are handed to the screen-size controller as one list.
            screenSize.TouchButtonPanelList = new List<GameObject> { touchP1.gameObject, touchP2.gameObject };
        }

        // A menu entry: a Button (with its Image) at row index, labelled by a child Text.
        static Button Row(string name, string label, Transform parent, int index)
        {
            GameObject row = Scene.Obj(name, parent);
            // Rows step 60 units downward, e.g. index 2 sits at y = -120.
            row.transform.localPosition = new Vector3(0f, -60f * index, 0f);
            row.AddComponent<Image>();
            // The caption lives on a child named "Label", so Show prints it under a path ending in
            // "/Label".
            Scene.Obj("Label", row.transform).AddComponent<Text>().text = label;
            return row.AddComponent<Button>();
        }

        // The pause root holds a panel (the first Image below it, hidden while a sub-menu is
        // open) with one PauseUIEventAction entry per action; the entry's Button click invokes it.
        static PauseController PauseMenu(string name, CommandListController commandList, TrainingModeOptionController options, params PauseAction[] actions)
        {
            // The whole menu starts inactive.
            GameObject root = Scene.Obj(name, null, false);
            Transform panel = Scene.Obj("Panel", root.transform).AddComponent<Image>().transform;
            PauseController pause = root.AddComponent<PauseController>();
            int index = 0;
            foreach (PauseAction action in actions)
            {
                // The toggle and exit labels are rewritten by the entry itself.
                string label = action == PauseAction.CommandList ? "COMMAND LIST" : action == PauseAction.TrainingOptions ? "TRAINING OPTIONS" : action.ToString().ToUpper();
                // Labels come from the enum name upper-cased, e.g. FrameAdv gives "FRAMEADV", and
                // the button is named after the action, e.g. "ResumeButton".
                Button button = Row(action + "Button", label, panel, index++);
                PauseUIEventAction entry = button.gameObject.AddComponent<PauseUIEventAction>();
                entry.action = action;
                // Player's click command reaches this through Button's pointer-click handler,
                // which raises onClick.
                button.onClick.AddListener(entry.InvokeAction);
                // The index has already been incremented, so 1 marks the first action, which gets
                // the first selection.
                if (index == 1) Scene.Set(pause, "firstSelectedObject", button.gameObject);
            }
            Scene.Set(pause, "commandListObject", commandList);
            // Null for the normal pause menu.
            Scene.Set(pause, "trainingOptionController", options);
            return pause;
        }

        // The move list: one entry per attack with its frame data from the fighter's action and
        // attack data (first active frame, active frames, recovery, and the advantage of a hit,
        // block or guard break on the first active frame), plus a demo clip named after the move.
        static CommandListController CommandList(FighterData data)
        {
            // Scene.Add wires the controller, which gives its empty UI fields, closeButton among
            // them, child objects that are read back below.
            CommandListController commandList = Scene.Add<CommandListController>("CommandList", null, false);
            Transform moves = Scene.Obj("Moves", commandList.transform).transform;
            var list = new List<CommandData>();
            (string name, string label, int actionID)[] entries = { ("Kick", "KICK", 100), ("Knee", "KNEE", 105), ("BackKick", "BACK KICK", 110), ("Uppercut", "UPPERCUT", 115) };
            foreach (var (name, label, actionID) in entries)
            {
                CommandData command = new CommandData { uiObject = Row(name, label, moves, list.Count).gameObject, demoClip = new VideoClip(name) };
                // With no data or no action for the ID, the entry keeps only its row and demo
                // clip.
                ActionData action = data != null && data.actions.TryGetValue(actionID, out ActionData a) ? a : null;
                // Only the first hitbox is used.
                HitboxData hit = action?.hitboxes.FirstOrDefault();
                if (hit != null && data.attackData.TryGetValue(hit.attackID, out AttackData attack))
                {
                    // Example: frameCount 20 and startEndFrame (4, 6) give startup 5, active 3 and
                    // recovery 13. Then left = 15, so hit stun 18 gives "+3" and guard stun 12
                    // gives "-3"; zero prints as "0".
                    int first = hit.startEndFrame.x, last = hit.startEndFrame.y;
                    int left = action.frameCount - first - 1;
                    Func<int, string> signed = v => v > 0 ? "+" + v : v.ToString();
                    command.startup = (first + 1).ToString();
                    command.active = (last - first + 1).ToString();
                    command.recovery = (action.frameCount - last - 1).ToString();
                    command.onHit = signed(attack.hitStunFrame - left);
                    command.onBlock = signed(attack.guardStunFrame - left);
                    command.onGuardBreak = signed(attack.guardBreakStunFrame - left);
                }
                list.Add(command);
            }
            Scene.Set(commandList, "commandList", list);
            Button close = (Button)Scene.Get(commandList, "closeButton");
            // Close sits one row below the last move; with four entries, that is y = -240.
            close.transform.localPosition = new Vector3(0f, -60f * list.Count, 0f);
            Scene.Obj("Label", close.transform).AddComponent<Text>().text = "CLOSE";
            return commandList;
        }

        // Training options: a row per option (Button, left/right arrows with TouchDetectors, value
        // Text), then Close.
        static TrainingModeOptionController TrainingOptions()
        {
            GameObject root = Scene.Obj("TrainingOptions", null, false);
            TrainingModeOptionController options = root.AddComponent<TrainingModeOptionController>();
            (string name, string label)[] rows = { ("P2Control", "P2 CONTROL"), ("Shields", "P1 SHIELDS"), ("Shields2", "P2 SHIELDS"), ("AutoBlock", "AUTO BLOCK"), ("RecoveryAction", "RECOVERY ACTION") };
            for (int i = 0; i < rows.Length; i++)
            {
                Button row = Row(rows[i].name + "Button", rows[i].label, root.transform, i);
                // The option name sets every field name, e.g. "P2Control" fills P2ControlButton,
                // P2ControlLeft, P2ControlRight and P2ControlText.
                Scene.Set(options, rows[i].name + "Button", row);
                foreach (string arrow in new[] { "Left", "Right" })
                {
                    GameObject image = Scene.Obj(rows[i].name + arrow, row.transform);
                    Scene.Set(options, rows[i].name + arrow, image.AddComponent<Image>());
                    image.AddComponent<TouchDetector>();
                }
                Scene.Set(options, rows[i].name + "Text", Scene.Obj(rows[i].name + "Text", row.transform).AddComponent<Text>());
            }
            // Close takes the row after the last option, index 5.
            Scene.Set(options, "CloseButton", Row("CloseButton", "CLOSE", root.transform, rows.Length));
            // Wire runs last, so only fields that are still empty get generated children.
            return Scene.Wire(options);
        }

        static ResultController Result(string name)
        {
            ResultController result = Scene.Add<ResultController>(name, null, false);
            // Both buttons exist because Scene.Add wired them; they are placed side by side at x =
            // -100 and x = 100.
            Button rematch = (Button)Scene.Get(result, "rematchButton");
            Button title = (Button)Scene.Get(result, "titleButton");
            rematch.transform.localPosition = new Vector3(-100f, -60f, 0f);
            title.transform.localPosition = new Vector3(100f, -60f, 0f);
            Scene.Obj("Label", rematch.transform).AddComponent<Text>().text = "REMATCH";
            Scene.Obj("Label", title.transform).AddComponent<Text>().text = "TITLE";
            return result;
        }

        static BattleChatController ChatWindow()
        {
            BattleChatController chat = Scene.Add<BattleChatController>("ChatWindow", null, false);
            InputField input = (InputField)Scene.Get(chat, "ChatInputField");
            // The placeholder is a child Text of the wired input field.
            input.placeholder = Scene.Obj("Placeholder", input.transform).AddComponent<Text>();
            Button send = (Button)Scene.Get(chat, "ChatSendButton");
            send.transform.localPosition = new Vector3(200f, 0f, 0f);
            Scene.Obj("Label", send.transform).AddComponent<Text>().text = "SEND";
            return chat;
        }

        // On-screen left/right/attack: Images with TouchDetectors (no art, so nothing to show).
        static TouchButtonsController TouchButtons(string name)
        {
            // Not wired; the three button fields are assigned directly below.
            TouchButtonsController touch = Scene.Obj(name).AddComponent<TouchButtonsController>();
            // Each button is a child with an Image and a TouchDetector, named as given.
            GameObject Button(string buttonName)
            {
                GameObject go = Scene.Obj(buttonName, touch.transform);
                go.AddComponent<Image>();
                go.AddComponent<TouchDetector>();
                return go;
            }
            touch.leftButtonObject = Button("LeftButton");
            touch.rightButtonObject = Button("RightButton");
            touch.attackButtonObject = Button("AttackButton");
            return touch;
        }

        // A win counter: three digit Images, ones first.
        static void WinCount(string name, WinCountText.Type type, GameObject core, Sprite[] digits, Transform parent)
        {
            // Counters are not wired; every field is set by name, and each one receives the same
            // shared digit sprite array.
            WinCountText count = Scene.Obj(name, parent).AddComponent<WinCountText>();
            Scene.Set(count, "type", type);
            Scene.Set(count, "_battleCoreGameObject", core);
            Scene.Set(count, "numberSprites", digits);
            // The digit images are children named Ones, Tens and Hundreds, in that array order.
            Scene.Set(count, "numberImageObjects", new[] { "Ones", "Tens", "Hundreds" }.Select(n =>
            {
                GameObject digit = Scene.Obj(n, count.transform);
                digit.AddComponent<Image>();
                return digit;
            }).ToArray());
        }
    }
}
