// The start: plays the engine's part. Builds the scenes in code, loads the first one, runs frames, takes the
// player's commands from standard input and prints what the screens show and what the code logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using RenPyParser.Screens;
using RenpyLauncher;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        public const float FrameTime = 1f / 60f;
        static bool s_Quit;
        static bool s_RealTime;

        public static int Main(string[] args)
        {
            s_RealTime = true;
            Scenes.Register();
            Application.quitting += () => s_Quit = true;
            Scenes.Start();
            Run(1f);
            string line;
            while (!s_Quit && (line = Console.ReadLine()) != null)
            {
                if (!Command(line.Trim()))
                    Console.WriteLine("commands: submit | cancel | up | down | left | right | click <object> [n] | drag <object> | press <input> | type <text> | wait <seconds> | suspend | controller plug|unplug | close | quit");
            }
            return 0;
        }

        /// <summary>Carries out one player command; false when it is not known.</summary>
        public static bool Command(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            string arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "": return true;
                case "quit": s_Quit = true; return true;
                case "close": Application.Quit(); break; // the window's close button: the game may ask first
                case "submit": Press("Submit", KeyCode.Return); break;
                case "cancel": Press("Cancel", KeyCode.Escape); break;
                case "press": Press(arg, KeyCode.None); break;
                case "up": Move("Vertical", 1f, KeyCode.UpArrow); break;
                case "down": Move("Vertical", -1f, KeyCode.DownArrow); break;
                case "left": Move("Horizontal", -1f, KeyCode.LeftArrow); break;
                case "right": Move("Horizontal", 1f, KeyCode.RightArrow); break;
                case "type": Input.SetInputString(arg); break;
                case "click": Click(arg); break;
                case "suspend": Suspend(); break;
                case "controller": Input.SetJoystickNames(arg == "plug" ? new[] { "Xbox Controller" } : new string[0]); break; // a pad, as the device names it
                case "resize": Resize(arg); break;
                case "drag": Drag(arg); break;
                case "wait":
                    Run(float.Parse(arg, CultureInfo.InvariantCulture));
                    return true;
                default: return false;
            }
            Run(0.5f);
            return true;
        }

        /// <summary>Runs frames for the given game time, printing what changed on screen.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds && !s_Quit; t += FrameTime)
            {
                Step();
                PrintScreen();
                PrintTexts();
            }
        }

        // The game's input settings name the keyboard's inputs after the device, as RenpyInputManager reads them; it
        // moves the selection and submits to it itself, so the plain axes and buttons stay still (else each move would
        // step twice and a toggle would flip back).
        const string KeyboardInputs = "Keyboard-StandaloneWindows-";
        // While a pad is plugged in (`controller plug`), the commands press its inputs, named the same way, instead of keys.
        static string Inputs => Input.GetJoystickNames().Length > 0 ? "Xbox-StandaloneWindows-" : KeyboardInputs;

        // One frame; the program paces its frames in real time (the code also waits on other threads), tests do not.
        static void Step()
        {
            EngineHost.Frame(FrameTime);
            if (s_RealTime)
                System.Threading.Thread.Sleep((int)(FrameTime * 1000f));
        }

        static void Press(string button, KeyCode key)
        {
            key = Inputs == KeyboardInputs ? key : KeyCode.None;
            Input.SetButton(Inputs + button, true);
            Input.SetKey(key, true);
            Step();
            Input.SetButton(Inputs + button, false);
            Input.SetKey(key, false);
        }

        static void Move(string axis, float value, KeyCode key)
        {
            key = Inputs == KeyboardInputs ? key : KeyCode.None;
            Input.SetAxis(Inputs + axis, value);
            Input.SetKey(key, true);
            Step();
            Input.SetAxis(Inputs + axis, 0f);
            Input.SetKey(key, false);
        }

        static void Click(string name) => Click(name, false);

        // "<name>": the last active object of that name; "<name> <n>": the n-th of them, counted from 1 in the order they
        // were made (e.g. the slots of the save and load screens).
        static bool Click(string name, bool hold)
        {
            int space = name.LastIndexOf(' ');
            int n = space > 0 && int.TryParse(name.Substring(space + 1), out int nth) ? nth : 0;
            if (n > 0)
                name = name.Substring(0, space);
            var found = new List<GameObject>();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == name && t.gameObject.activeInHierarchy)
                    found.Add(t.gameObject);
            GameObject target = found.Count == 0 || found.Count < n ? null : found[n > 0 ? n - 1 : found.Count - 1];
            if (target == null)
            {
                Console.WriteLine("(nothing active is called " + name + ")");
                return false;
            }
            EventSystem.current.pointerTarget = target;
            Input.SetMouseButton(0, true);
            Step();
            if (hold)
                return true;
            Input.SetMouseButton(0, false);
            Step();
            EventSystem.current.pointerTarget = null;
            return true;
        }

        // Presses the left button over the object, moves the mouse by (200, 100) pixels and releases it.
        static void Drag(string name)
        {
            if (!Click(name, true))
                return;
            Input.SetMousePosition(Input.mousePosition + new Vector3(200f, 100f));
            Step();
            Input.SetMouseButton(0, false);
            Step();
            EventSystem.current.pointerTarget = null;
        }

        // The player resizes the window to "<width> <height>" pixels.
        static void Resize(string size)
        {
            string[] wh = size.Split(' ');
            Screen.SetResolution(int.Parse(wh[0]), int.Parse(wh[1]), Screen.fullScreenMode);
        }

        // The platform sends the app to the background: a running game writes its lifecycle save, which the next start
        // resumes; in the launcher, the platform's low-memory warning makes it write which app is open, which the next start reopens.
        static void Suspend()
        {
            if (UnityEngine.Object.FindObjectOfType<RenpyMainBase>() != null)
                _ = Renpy.Saves.SaveLifecycleSaveFile();
            else
                EngineHost.LowMemory();
        }

        // The blank placeholder that the scene builders give every Image (the scene's own art, which never changes).
        const string BlankSprite = "m_Sprite";
        static readonly Dictionary<object, string> s_Drawn = new Dictionary<object, string>(); // what each text, picture, sound or screen last printed
        static readonly Dictionary<object, string> s_LastFrame = new Dictionary<object, string>(); // where an image was a frame ago

        // What the screen draws besides text and what the speakers play, as the engine would: the pictures of images and
        // sprites, the script's images and where they settle, the clips of audio sources, screens shown and hidden, the
        // black bars and the apps' new-content dots. One line a change.
        static void PrintScreen()
        {
            var main = UnityEngine.Object.FindObjectOfType<RenpyMainBase>();
            string barsNow = null; // the launcher's and the game's bars cover the same screen
            foreach (Component c in UnityEngine.Object.FindObjectsOfType<Component>(true))
            {
                string now, before;
                switch (c)
                {
                    case Image image:
                        Print(image, image.sprite != null && image.sprite.name != BlankSprite && image.color.a > 0f && Drawn(image) ? image.sprite.name : null);
                        break;
                    case RawImage raw:
                        Print(raw, raw.texture != null && raw.color.a > 0f && Drawn(raw) ? raw.texture.name : null);
                        break;
                    case SpriteRenderer sprite:
                        now = sprite.enabled && sprite.gameObject.activeInHierarchy && sprite.sprite != null && sprite.color.a > 0f ? sprite.sprite.name : null;
                        Print(sprite, now != null && sprite.color != Color.white ? now + " #" + ColorUtility.ToHtmlStringRGB(sprite.color) : now);
                        break;
                    case AudioSource audio:
                        now = audio.isActiveAndEnabled && audio.isPlaying ? audio.clip.name : null;
                        if (Changed(audio, now, out before))
                            Say(audio, now != null ? "plays " + now : "stops " + before);
                        break;
                    case RenpyScreenBehaviour screen:
                        Print(screen, Drawn(screen) ? "shown" : null, "hidden");
                        break;
                    case BlackBarController bars when Drawn(bars) && bars.TopBar.activeSelf:
                        barsNow = "top and bottom, " + Mathf.RoundToInt(((RectTransform)bars.TopBar.transform).sizeDelta.y) + " high";
                        break;
                    case BlackBarController bars when Drawn(bars) && bars.LeftBar.activeSelf:
                        barsNow = "left and right, " + Mathf.RoundToInt(((RectTransform)bars.LeftBar.transform).sizeDelta.x) + " wide";
                        break;
                    case LauncherApp app when app.notificationIcon != null:
                        Print(app, app.notificationIcon.activeInHierarchy ? "new-content dot shown" : null, "new-content dot hidden");
                        break;
                    case Transform t when main != null && t.parent != null && t.parent.CompareTag("Layer"):
                        PrintImage(t, main);
                        break;
                }
            }
            if (Changed("BlackBars", barsNow, out _))
                Say("BlackBars", barsNow ?? "none");
        }

        // An image of the script, on screen unless stashed (a transition draws the off-screen one); one that moves prints
        // where it settles, once the same two frames running.
        static void PrintImage(Transform t, RenpyMainBase main)
        {
            Transform hierarchy = t.parent.parent;
            bool onScreen = t.gameObject.activeInHierarchy && (hierarchy == main.OnScreenHierarchy.transform || hierarchy == main.OffScreenHierarchy.transform);
            string now = onScreen ? t.name + "\t" + Placed(t) : null;
            s_LastFrame.TryGetValue(t, out string last);
            s_LastFrame[t] = now;
            s_Drawn.TryGetValue(t, out string before);
            if ((now == null || before == null || now == last) && Changed(t, now, out before))
            {
                string[] was = before?.Split('\t'), image = now?.Split('\t');
                if (image == null)
                    Say(was[0], "hidden");
                else if (was == null || was[0] != image[0])
                    Say(image[0], "shown");
                else
                    Say(image[0], "moves from " + was[1] + " to " + image[1]);
            }
        }

        static string Placed(Transform t)
        {
            Vector3 p = t.position, s = t.localScale;
            string at = "(" + Mathf.RoundToInt(p.x) + ", " + Mathf.RoundToInt(p.y) + ")";
            return s == Vector3.one ? at : at + " scale " + s.x.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Drawn on screen: active, under no disabled canvas and no transparent canvas group.
        static bool Drawn(Component c)
        {
            if (!c.gameObject.activeInHierarchy)
                return false;
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (canvas != null && !canvas.enabled || group != null && group.enabled && group.alpha <= 0f)
                    return false;
            }
            return true;
        }

        static bool Changed(object key, string now, out string before)
        {
            s_Drawn.TryGetValue(key, out before);
            if (now == before)
                return false;
            s_Drawn[key] = now;
            return true;
        }

        // Prints what it now shows, or gone when it no longer shows anything.
        static void Print(Component c, string now, string gone = null)
        {
            if (Changed(c, now, out _) && (now ?? gone) != null)
                Say(c, now ?? gone);
        }

        static void Say(Component c, string what) => Say(c.name, what);

        static void Say(string name, string what) => Console.WriteLine("[" + name + "] " + what);

        static void PrintTexts()
        {
            foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>(true)) // hidden ones too, so that a text shown again prints again
            {
                string shown = text.isActiveAndEnabled ? Visible(text) : null;
                if (Changed(text, shown, out _) && !string.IsNullOrEmpty(shown))
                    Say(text, shown);
            }
        }

        // The whole text once the typewriter has revealed all of it, so that a line prints once.
        static string Visible(TMP_Text text)
        {
            string all = text.text;
            if (string.IsNullOrEmpty(all) || text.maxVisibleCharacters < text.textInfo.characterCount)
                return null;
            return all;
        }
    }
}
