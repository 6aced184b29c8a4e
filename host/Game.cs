/*
 * The player's side of the engine: starts a run with a save folder, steps frames of 1/60 s game
 * time and carries out one input command at a time (wait, key, click, hold, type, screen, quit),
 * returning what it prints. Tests call Start, Run and Frames directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MMO.Host
{
    /// <summary>Start a run, step frames and run input commands.</summary>
    public static class Game
    {
        /// <summary>True once the game has quit (the quit command, the game's own Quit, or end of input).</summary>
        public static bool Quitted { get; private set; }

        /// <summary>Clears the engine, keeps saves and PlayerPrefs in dataDir, loads "Demo" and runs it until booted.</summary>
        public static void Start(string dataDir)
        {
            EngineLoop.Reset();
            Quitted = false;
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            Application.SetPersistentDataPath(dataDir);
            // The game's server is reached on this machine (the stand-in's default port), never at the address in the code.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ROS_SERVER_URL")))
                Environment.SetEnvironmentVariable("ROS_SERVER_URL", "http://127.0.0.1:5080");
            Scenes.Register();
            EngineLoop.LoadFirstScene(ZoneDirectory.Village);
            // Boot waits on the online check, which takes wall time: until it has decided (at most
            // 15 s), frames run in real time as in Unity.
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!Booted && !EngineLoop.QuitRequested && DateTime.UtcNow < until) { Frames(1); System.Threading.Thread.Sleep(16); }
        }

        /// <summary>True once the game shows character creation or the character is in play.</summary>
        public static bool Booted => GameManager.Instance != null && (GameManager.Instance.InCreation || GameManager.Instance.Playing);

        /// <summary>Runs n frames, stopping early when the game quits.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n && !EngineLoop.QuitRequested; i++) EngineLoop.Step();
        }

        /// <summary>Runs one command line and returns what it prints, starting with the echoed command.</summary>
        public static string Run(string line)
        {
            var o = new StringBuilder("> " + line + "\n");
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string cmd = line.StartsWith("#") ? "#" : (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            try
            {
                if (Quitted) throw new InvalidOperationException("the game has quit");
                switch (cmd)
                {
                    case "": case "#": break;
                    case "wait": Frames(Ticks(arg)); break;
                    case "key":
                    {
                        var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (a.Length == 0) throw new ArgumentException("key needs a name");
                        int n = a.Length > 1 ? Math.Max(1, Ticks(a[1])) : 1;
                        Action<bool> press = a[0].ToLowerInvariant() switch
                        {
                            "mouse" or "mouse0" => d => HostInput.MouseButton(0, d),
                            "mouse1" => d => HostInput.MouseButton(1, d),
                            _ => d => HostInput.Key(a[0], d),
                        };
                        press(true); Frames(n); press(false); Frames(1);
                        break;
                    }
                    case "click": Press(arg, 1); break;
                    case "hold":
                    {
                        int cut = arg.LastIndexOf(' ');
                        if (cut < 0) throw new ArgumentException("hold needs a label and seconds");
                        Press(arg.Substring(0, cut).Trim(), Math.Max(1, Ticks(arg.Substring(cut + 1))));
                        break;
                    }
                    case "type":
                        if (!HostUI.Type(arg)) throw new InvalidOperationException("no input field on screen");
                        Frames(1);
                        break;
                    case "screen": o.Append(Screen()); break;
                    case "quit": Application.Quit(); break;
                    default: throw new ArgumentException("unknown command '" + cmd + "' (wait, key, click, hold, type, screen, quit)");
                }
            }
            catch (Exception e) { o.Append("error: " + e.Message + "\n"); }
            if (EngineLoop.QuitRequested && !Quitted)
            {
                Quitted = true;
                EngineLoop.Quit();
                o.Append("(quit)\n");
            }
            return o.ToString();
        }

        static int Ticks(string seconds)
        {
            if (!float.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) || s < 0 || s > 3600)
                throw new ArgumentException("bad seconds '" + seconds + "'");
            return Mathf.RoundToInt(s * 60f);
        }

        /// <summary>Presses a UI element found by label or name for n frames; else the left mouse on a world object in view.</summary>
        static void Press(string text, int frames)
        {
            if (text.Length == 0) throw new ArgumentException("nothing to click");
            var ui = HostUI.Find(text);
            if (ui != null)
            {
                HostUI.Press(ui);
                Frames(frames);
                HostUI.Release();
                Frames(1);
                return;
            }
            var target = InView().FirstOrDefault(t => t.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (target == null) throw new ArgumentException("nothing on screen called '" + text + "'");
            HostInput.MouseMove(Camera.main.WorldToScreenPoint(target.position + Vector3.up));
            HostInput.MouseButton(0, true);
            Frames(frames);
            HostInput.MouseButton(0, false);
            Frames(1);
        }

        /// <summary>Root objects a player would see: in front of the camera and on screen, with a body, a use or a camp.</summary>
        static Transform[] InView()
        {
            var cam = Camera.main;
            if (cam == null) return new Transform[0];
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.parent == null && !(t is RectTransform) && t.gameObject.layer != GameLayers.GroundLayer
                            && !t.name.StartsWith("Spawn_") && t.GetComponent<Camera>() == null
                            && (t.GetComponent<Collider>() != null || t.GetComponent<IInteractable>() != null
                                || t.GetComponent<Health>() != null || t.GetComponent<EnemySpawner>() != null))
                .Where(t =>
                {
                    var p = cam.WorldToScreenPoint(t.position);
                    return p.z > 0 && p.x >= 0 && p.y >= 0 && p.x <= UnityEngine.Screen.width && p.y <= UnityEngine.Screen.height;
                })
                .OrderBy(t => (t.position - cam.transform.position).sqrMagnitude).ToArray();
        }

        /// <summary>The visible texts, buttons and inputs of the active canvases, then the named objects in view.</summary>
        public static string Screen()
        {
            var o = new StringBuilder();
            foreach (var it in HostUI.Visible())
            {
                string text = it.text.Replace("\n", " | ");
                o.Append(it.kind == "text" ? "  " + text : "  [" + it.kind + (it.clickable ? "" : ", off") + "] " + (text.Length > 0 ? text : it.gameObject.name)).Append('\n');
            }
            o.Append("  -- in view:\n");
            foreach (var t in InView())
            {
                var p = t.position;
                o.Append(string.Format(CultureInfo.InvariantCulture, "  {0} ({1:0.0}, {2:0.0}, {3:0.0})", t.name, p.x, p.y, p.z));
                var h = t.GetComponent<Health>();
                if (h != null) o.Append(string.Format(CultureInfo.InvariantCulture, " hp {0:0}/{1:0}", h.current, h.maxHealth));
                o.Append('\n');
            }
            return o.ToString();
        }
    }
}
