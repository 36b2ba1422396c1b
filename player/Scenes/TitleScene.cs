/*
 * Title builds the main menu controller, the logo and every sub-menu, then hands each controller
 * its sub-menus by field name. Each sub-menu is built before the controller that holds it, and
 * mainMenu is filled and wired last. Menu<T> makes an inactive sub-menu, gives its arrow images a
 * TouchDetector and a sprite, and passes its button rows to Navigate. Navigate lays the named
 * selectables on a grid, gives Buttons a caption through Label and sets explicit navigation.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Footsies;
using UnityEngine;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        // Build index 1: the main menu carousel and every sub-menu it opens. Sub-menus start
        // inactive (their isOpen is isActiveAndEnabled) and sit beside the main menu as roots.
        static void Title()
        {
            MainMenuController mainMenu = Scene.Obj("MainMenu").AddComponent<MainMenuController>();

            // The title logo: turbo first, a click switches it.
            GameObject logo = Scene.Obj("Logo", null, false);
            logo.AddComponent<Image>();
            Scene.Set(Scene.Wire(logo.AddComponent<LogoChanger>()), "isTurboToggleOnClick", true);
            // Unity defers Awake and OnEnable on an inactive object until it is activated, so the
            // LogoChanger only starts after it is wired and its flag is set.
            logo.SetActive(true);

            // Options and its sub-menus.
            OptionMenuVideo video = Menu<OptionMenuVideo>("OptionMenuVideo",
                "ResolutionButton", "FullScreenButton", "VsyncButton", "DarkThemeButton", "ExitButton");
            OptionMenuAudio audio = Menu<OptionMenuAudio>("OptionMenuAudio",
                "MusicButton", "SEButton", "SoundTestButton", "ExitButton");
            // One entry per SoundTestType except the _MAX sentinel, each with a clip named
            // "SoundTest" plus the type name.
            Scene.Set(audio, "SoundTestList", System.Enum.GetValues<OptionMenuAudio.SoundTestType>()
                .Where(t => t != OptionMenuAudio.SoundTestType._MAX)
                .Select(t => new OptionMenuAudio.SoundTestData { Type = t, Clip = new AudioClip("SoundTest" + t) }).ToArray());
            OptionMenuGame game = Menu<OptionMenuGame>("OptionMenuGame",
                "HitConfirmUIButton", "BackgroundTextButton", "ButtonCheckButton", "HitEffectButton", "ExitButton");
            // Each two-name row puts the P1 button left of the P2 button, so left and right switch
            // players while up and down change the key.
            KeyConfigController keyConfig = Menu<KeyConfigController>("KeyConfig",
                "P1LeftButton P2LeftButton", "P1RightButton P2RightButton", "P1AttackButton P2AttackButton", "ResetDefaultButton", "ExitButton");
            TouchButtonConfigController touchConfig = Menu<TouchButtonConfigController>("TouchButtonConfig",
                "ConfigLeftButton ConfigRightButton ConfigAttackButton", "OffsetXButton", "OffsetYButton", "SizeButton", "ResetDefaultButton", "ExitButton");
            // The touch button canvas starts hidden inside the already inactive menu.
            Scene.Child<Canvas>(touchConfig, "TouchButtonCanvas").gameObject.SetActive(false);
            // The local function captures video, audio, game, keyConfig and touchConfig, so the
            // desktop and mobile OptionControllers share the same five sub-menu instances.
            OptionController Options(string name)
            {
                OptionController o = Scene.Obj(name, null, false).AddComponent<OptionController>();
                Scene.Set(o, "OptionVideoController", video);
                Scene.Set(o, "OptionAudioController", audio);
                Scene.Set(o, "OptionGameController", game);
                Scene.Set(o, "KeyConfigController", keyConfig);
                Scene.Set(o, "TouchButtonConfigController", touchConfig);
                Scene.Wire(o);
                Navigate(o, "OptionGameButton", "OptionVideoButton", "OptionAudioButton", "KeyConfigButton", "DiscordButton", "ExitButton");
                return o;
            }
            OptionController options = Options("OptionController");
            OptionController optionsMobile = Options("OptionControllerMobile");

            // Button check with the two pads drawn from raw input (no BattleCore).
            ButtonCheckController buttonCheck = Scene.Obj("ButtonCheck", null, false).AddComponent<ButtonCheckController>();
            // Both pads are children of the button check object, and each is told its player
            // number.
            Scene.Set(buttonCheck, "controlButtonP1", ControlButtons("ControlButtonP1", buttonCheck.transform, ControlButtonDisplay.PlayerNo.One));
            Scene.Set(buttonCheck, "controlButtonP2", ControlButtons("ControlButtonP2", buttonCheck.transform, ControlButtonDisplay.PlayerNo.Two));
            Scene.Wire(buttonCheck);

            TrainingMenuController training = Menu<TrainingMenuController>("TrainingMenu",
                "FreeTrainingButton", "HitConfirmButton", "WhiffPunishButton", "ParryButton", "TutorialButton", "ExitButton");
            // The tutorial video link beside the TUTORIAL row, for the pointer only.
            Scene.Obj("TutorialVideoButton", training.transform).AddComponent<TutorialButton>();
            VersusCPUMenuController versusCPU = Menu<VersusCPUMenuController>("VersusCPUMenu",
                "VersusCPUButton", "VersusArcadeButton", "SurvivalButton", "ArcadeSurvivalButton", "ExitButton");
            // The arcade row opens on the first opponent (versusArcadeIndex starts at 1).
            Scene.Child<Text>(versusCPU, "VersusArcadeText").text = ((ArcadePlayer)1).ToString();

            // Online menu; its three sub-menus share one message box.
            GeneralMessageSubMenu message = Menu<GeneralMessageSubMenu>("MessageMenu");
            CreateLobbyMenuController createLobby = Menu<CreateLobbyMenuController>("CreateLobbyMenu",
                "LobbyTypeButton", "MaxMembersButton", "RulesButton", "ChatButton", "CreateButton CloseButton");
            FindLobbyMenuController findLobby = Menu<FindLobbyMenuController>("FindLobbyMenu",
                "JoinLobby1Button", "JoinLobby2Button", "JoinLobby3Button", "NextButton CloseButton");
            InvitationMenuController invitation = Menu<InvitationMenuController>("InvitationMenu",
                "JoinLobby1Button", "JoinLobby2Button", "JoinLobby3Button", "ClearButton CloseButton");
            foreach (SubMenu menu in new SubMenu[] { createLobby, findLobby, invitation })
            {
                Scene.Set(menu, "MessageMenu", message);
            }
            // The online menu is made directly rather than through Menu<T>, so its fields are not
            // scanned for arrow images.
            OnlineMenuController online = Scene.Obj("OnlineMenu", null, false).AddComponent<OnlineMenuController>();
            Scene.Set(online, "CreateLobbyMenu", createLobby);
            Scene.Set(online, "FindLobbyMenu", findLobby);
            Scene.Set(online, "InvitationMenu", invitation);
            Scene.Set(online, "MessageMenu", message);
            Scene.Wire(online);
            // Only Buttons get a Label, so the input fields beside JoinLobby and PlayerNameButton
            // stay uncaptioned while left and right reach them.
            Navigate(online, "QuickMatchButton", "CreateLobby", "FindLobbyButton", "JoinLobby JoinLobbyInputField",
                "PlayerNameButton PlayerNameInputField", "ExitButton");

            // With no rows, Navigate gets an empty grid and sets nothing.
            PadAssignController padAssign = Menu<PadAssignController>("PadAssign");

            Scene.Set(mainMenu, "optionController", options);
            Scene.Set(mainMenu, "optionControllerMobile", optionsMobile);
            Scene.Set(mainMenu, "buttonCheckController", buttonCheck);
            Scene.Set(mainMenu, "trainingMenuController", training);
            Scene.Set(mainMenu, "onlineMenuController", online);
            Scene.Set(mainMenu, "versusCPUController", versusCPU);
            Scene.Set(mainMenu, "padAssignController", padAssign);
            // The list holds Controller1P then Controller2P, both children of the main menu with
            // the same "controller" sprite.
            Scene.Set(mainMenu, "controllerImageList", Enumerable.Range(1, 2).Select(p =>
            {
                Image pad = Scene.Obj("Controller" + p + "P", mainMenu.transform).AddComponent<Image>();
                pad.sprite = new Sprite("controller");
                return pad;
            }).ToList());
            Scene.Wire(mainMenu);
            foreach (string field in new[] { "menuLeftImage", "menuRightImage", "menuSpriteImage" })
            {
                Scene.Child<Image>(mainMenu, field).gameObject.AddComponent<TouchDetector>();
            }
            Scene.Child<Image>(mainMenu, "menuSpriteImageAnimation").transform.localPosition = new Vector3(400, 0, 0);

            // An inactive sub-menu: wired, each arrow image (a field named ...Left/...Right) touchable
            // and showing its arrow sprite, and its buttons navigable row by row (a row lists the
            // buttons from left to right).
            static T Menu<T>(string name, params string[] rows) where T : SubMenu
            {
                T menu = Scene.Add<T>(name, null, false);
                // DeclaredOnly limits the scan to fields declared on T itself, so arrow images on
                // base classes get no detector or sprite.
                foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The suffix picks the sprite: a field ending in Left takes the menu's
                    // LeftSprite and one ending in Right takes RightSprite.
                    string side = field.Name.EndsWith("Left") ? "Left" : field.Name.EndsWith("Right") ? "Right" : null;
                    if (field.FieldType != typeof(Image) || side == null) continue;
                    // Each Image field with such a suffix is expected to hold an Image by this
                    // point.
                    Image arrow = (Image)field.GetValue(menu);
                    arrow.gameObject.AddComponent<TouchDetector>();
                    arrow.sprite = (Sprite)Scene.Get(menu, side + "Sprite");
                }
                Navigate(menu, rows);
                return menu;
            }

            // Explicit navigation: up/down between rows (to a row's first entry), left/right in a row.
            static void Navigate(Component menu, params string[] rows)
            {
                // A row string is split on spaces and each name read through Scene.Get, so every
                // named field must hold a Selectable or the cast throws.
                Selectable[][] grid = rows.Select(r => r.Split(' ').Select(n => (Selectable)Scene.Get(menu, n)).ToArray()).ToArray();
                for (int r = 0; r < grid.Length; r++)
                {
                    for (int c = 0; c < grid[r].Length; c++)
                    {
                        // Columns are 200 apart and rows 60 apart: row 2, column 1 sits at (200,
                        // -120, 0).
                        grid[r][c].transform.localPosition = new Vector3(c * 200, -r * 60, 0);
                        if (grid[r][c] is Button) Label(grid[r][c].transform);
                        // Up and down always land on a row's first entry. In KeyConfig, down from
                        // P2LeftButton (row 0, column 1) goes to P1RightButton, not P2RightButton.
                        grid[r][c].navigation = new Navigation
                        {
                            mode = Navigation.Mode.Explicit,
                            selectOnUp = r > 0 ? grid[r - 1][0] : null,
                            selectOnDown = r + 1 < grid.Length ? grid[r + 1][0] : null,
                            selectOnLeft = c > 0 ? grid[r][c - 1] : null,
                            selectOnRight = c + 1 < grid[r].Length ? grid[r][c + 1] : null,
                        };
                    }
                }
            }

            // A button's caption, from its name: OptionGameButton shows "OPTION GAME".
            static void Label(Transform button)
            {
                // A trailing "Button" is dropped, then a space goes between a lowercase letter and
                // a following capital or digit: "JoinLobby1Button" gives "JOIN LOBBY 1", but
                // "P1LeftButton" gives "P1LEFT" because the 1 is not lowercase.
                string caption = Regex.Replace(Regex.Replace(button.name, "Button$", ""), "(?<=[a-z])(?=[A-Z0-9])", " ").ToUpperInvariant();
                Scene.Obj("Label", button).AddComponent<Text>().text = caption;
            }

            // Left, right and attack button images for one player, drawn from raw input.
            static ControlButtonDisplay ControlButtons(string name, Transform parent, ControlButtonDisplay.PlayerNo player)
            {
                ControlButtonDisplay display = Scene.Obj(name, parent).AddComponent<ControlButtonDisplay>();
                Scene.Set(display, "player", player);
                foreach (string button in new[] { "Left", "Right", "Attack" })
                {
                    // The field names follow the button: "Left" sets leftButtonObject to a new
                    // child Image's object, plus spriteLeftReleased and spriteLeftPressed.
                    Scene.Set(display, button.ToLowerInvariant() + "ButtonObject", Scene.Obj(button, display.transform).AddComponent<Image>().gameObject);
                    Scene.Set(display, "sprite" + button + "Released", new Sprite(button + "Released"));
                    Scene.Set(display, "sprite" + button + "Pressed", new Sprite(button + "Pressed"));
                }
                return display;
            }
        }
    }
}
