/*
 * Drives the game from text commands in place of a live player. Boot resets the engine host,
 * registers the scenes, loads scene 0 and optionally moves on to a start scene. Each Execute call
 * then takes one line and turns it into frame stepping, held keys or pad controls, typing into the
 * focused input field, a synthetic click on a named object, or a text dump of the visible UI. The
 * isQuit flag is shared state: once Quit sets it, Frames stops stepping and later Quit calls do
 * nothing. Boot must run before any Execute call.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    /// <summary>
    /// Does the engine host's part: registers the scenes, loads build index 0 and runs frames, and
    /// takes the device input and look-ups from the commands on standard input.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// Receives the error messages and the Show dump; only Show flushes it.
        /// </summary>
        readonly TextWriter output;

        /// <summary>
        /// Set only by Quit; Frames checks it before every frame, so a quit in the middle of a wait
        /// drops the frames still to run.
        /// </summary>
        public bool isQuit { get; private set; }

        public Player(TextWriter output)
        {
            this.output = output;
        }

        // Loads the boot scene; a start scene, as the editor plays an open scene, loads after it.
        public void Boot(int startScene = -1)
        {
            EngineHost.Reset();
            Scenes.Register();
            UnityEngine.SceneManagement.SceneManager.LoadScene(0);
            // A frame is run after the load request so scene 0 is running before any command is
            // read.
            EngineHost.RunFrame();
            // Both the default of -1 and 0 skip this branch, since 0 is the boot scene that is
            // already loaded.
            if (startScene > 0)
            {
                // GameManager's start-up ends on the title; the start scene replaces it.
                while (EngineHost.activeSceneIndex == 0) EngineHost.RunFrame();
                UnityEngine.SceneManagement.SceneManager.LoadScene(startScene);
                // One more frame so the start scene is in place when Boot returns.
                EngineHost.RunFrame();
            }
        }

        public void Frames(int count)
        {
            // A count of zero or less runs no frames; e.g. "wait 60" with a quit requested on
            // frame 10 runs 10 frames and stops.
            for (int i = 0; i < count && !isQuit; i++)
            {
                EngineHost.RunFrame();
                // The host's quit request is checked after each frame and turned into a full Quit,
                // which ends both this loop and Main's read loop.
                if (EngineHost.quitRequested) Quit();
            }
        }

        public void Quit()
        {
            // Main calls Quit again after its loop ends, so a second call must return without
            // shutting the host down again.
            if (isQuit) return;
            isQuit = true;
            EngineHost.Shutdown();
        }

        public void Execute(string line)
        {
            // The split stops at two pieces, so the remainder keeps its inner spaces, e.g. "type
            // hello world" gives "type" and "hello world".
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines that start with # are skipped as comments.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            string rest = words.Length > 1 ? words[1] : string.Empty;
            switch (words[0])
            {
                case "wait":
                    // int.Parse throws on a missing or non-numeric count, and Execute does not
                    // catch it.
                    Frames(int.Parse(rest));
                    break;
                case "key":
                    string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Pad controls are recognised by the "pad" prefix together with a slash, e.g.
                    // "key pad2/CONTROL 5"; every other first word is read as a key name.
                    if (parts[0].StartsWith("pad", StringComparison.OrdinalIgnoreCase) && parts[0].Contains('/'))
                    {
                        PadControl(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1);
                        break;
                    }
                    // Key names match the Key enum case-insensitively, and None is excluded, e.g.
                    // "key SPACE 3" holds Key.Space for 3 frames.
                    string keyName = Enum.GetNames<Key>().FirstOrDefault(n => n != nameof(Key.None) && n.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
                    if (keyName == null)
                    {
                        output.WriteLine("no key " + parts[0]);
                        break;
                    }
                    Key key = Enum.Parse<Key>(keyName);
                    Keyboard.current.SetKey(key, true);
                    Frames(parts.Length > 1 ? int.Parse(parts[1]) : 1);
                    // The key is released even if a quit cut the frames short.
                    Keyboard.current.SetKey(key, false);
                    break;
                case "pads":
                    Gamepad.SetConnectedCount(int.Parse(rest));
                    break;
                case "type":
                    Type(rest);
                    break;
                case "click":
                    Click(rest);
                    break;
                case "show":
                    Show();
                    break;
                case "quit":
                    Quit();
                    break;
                default:
                    output.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        // padN/CONTROL: holds the control at that path of the N-th connected pad, as key does a key.
        void PadControl(string name, int frames)
        {
            string[] parts = name.Split('/', 2);
            // Removes "pad" and converts the 1-based number to an index, so "pad1" selects
            // Gamepad.all[0].
            int index = int.Parse(parts[0].Substring(3)) - 1;
            if (index < 0 || index >= Gamepad.all.Count)
            {
                output.WriteLine("no pad " + parts[0].Substring(3) + " is connected");
                return;
            }
            Gamepad pad = Gamepad.all[index];
            // An ArgumentException from SetControl is reported as an unknown control, and nothing
            // is held or stepped.
            try
            {
                pad.SetControl(parts[1], true);
            }
            catch (ArgumentException)
            {
                output.WriteLine("no pad control " + parts[1]);
                return;
            }
            Frames(frames);
            pad.SetControl(parts[1], false);
        }

        void Type(string text)
        {
            // Only the EventSystem's selected object counts; with no EventSystem or no selection,
            // nothing is typed.
            GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            InputField field = selected == null ? null : selected.GetComponent<InputField>();
            if (field == null)
            {
                output.WriteLine("no input field has the focus");
                return;
            }
            // The field is activated first when it does not have focus, and then the text is
            // appended.
            if (!field.isFocused) field.ActivateInputField();
            field.Append(text);
        }

        void Click(string name)
        {
            // Names must match exactly; when several active objects share a name, the first one in
            // AllObjects wins.
            GameObject target = EngineHost.AllObjects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
            if (target == null)
            {
                output.WriteLine("no active object named " + name);
                return;
            }
            // The pointer data carries no position; down, up and click go in that order to
            // handlers on the object itself only.
            PointerEventData data = new PointerEventData(EventSystem.current);
            foreach (IPointerDownHandler h in target.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            foreach (IPointerUpHandler h in target.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
            foreach (IPointerClickHandler h in target.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
        }

        // The scene index, then every shown Text, InputField and sprite with its object path.
        public void Show()
        {
            output.WriteLine("scene " + EngineHost.activeSceneIndex);
            // Inactive objects are left out, and disabled Behaviours are skipped below.
            foreach (GameObject go in EngineHost.AllObjects.Where(g => g.activeInHierarchy))
            {
                string path = Scene.PathOf(go.transform);
                foreach (Component c in go.GetComponents<Component>())
                {
                    if (c is Behaviour b && !b.enabled) continue;
                    // Newlines are escaped so that each Text stays on one output line; empty Texts
                    // are skipped, while input fields print even when empty.
                    if (c is Text text && !string.IsNullOrEmpty(text.text)) output.WriteLine(path + ": \"" + text.text.Replace("\n", "\\n") + "\"");
                    else if (c is InputField input) output.WriteLine(path + " [input" + (input.isFocused ? ", focused" : "") + "]: \"" + input.text + "\"");
                    else if (c is Image image && image.sprite != null) output.WriteLine(path + " <" + image.sprite.name + ">");
                }
            }
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
            {
                // Printed last, after all components, as a separate line.
                output.WriteLine("selected: " + Scene.PathOf(EventSystem.current.currentSelectedGameObject.transform));
            }
            output.Flush();
        }
    }
}
