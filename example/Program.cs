// The start: plays the engine's part. Builds the scenes in code, loads the first one, runs frames, takes the
// player's commands from standard input and prints what the screens show and what the code logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    public static class Program
    {
        public const float FrameTime = 1f / 60f;
        static readonly Dictionary<TMP_Text, string> s_Shown = new Dictionary<TMP_Text, string>();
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
                    Console.WriteLine("commands: submit | cancel | up | down | left | right | click <object> | drag <object> | press <input> | type <text> | wait <seconds> | suspend | close | quit");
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
                PrintTexts();
            }
        }

        // The game's input settings name the keyboard's inputs after the device, as RenpyInputManager reads them; it
        // moves the selection and submits to it itself, so the plain axes and buttons stay still (else each move would
        // step twice and a toggle would flip back).
        const string KeyboardInputs = "Keyboard-StandaloneWindows-";

        // One frame; the program paces its frames in real time (the code also waits on other threads), tests do not.
        static void Step()
        {
            EngineHost.Frame(FrameTime);
            if (s_RealTime)
                System.Threading.Thread.Sleep((int)(FrameTime * 1000f));
        }

        static void Press(string button, KeyCode key)
        {
            Input.SetButton(KeyboardInputs + button, true);
            Input.SetKey(key, true);
            Step();
            Input.SetButton(KeyboardInputs + button, false);
            Input.SetKey(key, false);
        }

        static void Move(string axis, float value, KeyCode key)
        {
            Input.SetAxis(KeyboardInputs + axis, value);
            Input.SetKey(key, true);
            Step();
            Input.SetAxis(KeyboardInputs + axis, 0f);
            Input.SetKey(key, false);
        }

        static void Click(string name) => Click(name, false);

        static bool Click(string name, bool hold)
        {
            GameObject target = null;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == name && t.gameObject.activeInHierarchy)
                    target = t.gameObject;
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

        // The platform sends the app to the background: a running game writes its lifecycle save, which the next start resumes.
        static void Suspend()
        {
            if (UnityEngine.Object.FindObjectOfType<RenpyMainBase>() != null)
                _ = Renpy.Saves.SaveLifecycleSaveFile();
        }

        static void PrintTexts()
        {
            foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>(true)) // hidden ones too, so that a text shown again prints again
            {
                string shown = text.isActiveAndEnabled ? Visible(text) : null;
                s_Shown.TryGetValue(text, out string before);
                if (shown == before)
                    continue;
                s_Shown[text] = shown;
                if (!string.IsNullOrEmpty(shown))
                    Console.WriteLine("[" + text.name + "] " + shown);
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
