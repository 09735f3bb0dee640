// Plain stand-in for Unity's player loop and, in place of its UI event system, a console on a text
// stream. A frame: one console command, Start for new behaviours, Update, then the coroutines that
// are due. Real time runs at about 60 frames a second; the fast mode that tests use steps game and
// real time by 1/60 s a frame without sleeping, after the web requests in flight have answered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Player
    {
        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<Coroutine> routines = new List<Coroutine>();
        internal static HashSet<string> keysDown = new HashSet<string>();
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static readonly Stopwatch clock = new Stopwatch();
        static double lastTick;
        static bool popupShown;
        static string popupPrinted;

        public static int frame { get; private set; }
        public static double gameTime { get; private set; }
        public static double realTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static bool fast;
        public static bool ended { get; private set; }
        public static TextWriter Out = Console.Out;
        /// <summary>The popup window: its text is printed when it opens or changes, and its closing.</summary>
        public static GameObject popup;

        /// <summary>Empties the scene and the clocks; the next scene starts as a new run would.</summary>
        public static void Reset()
        {
            objects = new List<GameObject>();
            behaviours = new List<MonoBehaviour>();
            routines = new List<Coroutine>();
            keysDown.Clear();
            commands.Clear();
            frame = 0;
            gameTime = realTime = lastTick = 0;
            ended = false;
            popup = null;
            popupShown = false;
            popupPrinted = null;
            Time.timeScale = 1f;
            PlayerPrefs.Reload();
            Debug.Close();
            Networking.UnityWebRequest.redirectBase = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");
            clock.Restart();
        }

        public static void Enqueue(string command) => commands.Enqueue(command);

        public static void Frame()
        {
            if (ended) return;
            double dt;
            if (fast)
            {
                Networking.UnityWebRequest.WaitForPending();
                dt = 1.0 / 60;
            }
            else
            {
                double now = clock.Elapsed.TotalSeconds;
                // Each step is capped at 0.25 s, and realTime adds up these capped steps, so after
                // a stall both clocks fall behind the wall clock. Unity caps only the game-time
                // step, by Time.maximumDeltaTime (1/3 s by default), and its realtimeSinceStartup
                // keeps the full elapsed time.
                dt = Math.Min(now - lastTick, 0.25);
                lastTick = now;
            }
            frame++;
            realTime += dt;
            deltaTime = (float)dt * Time.timeScale;
            gameTime += deltaTime;
            keysDown.Clear();
            if (commands.TryDequeue(out var line)) Command(line);
            foreach (var b in behaviours.ToList())
            {
                if (ended) return;
                if (!b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started)
                {
                    b.started = true;
                    b.Call("Start");
                }
            }
            foreach (var b in behaviours.ToList())
                if (!ended && b.enabled && b.gameObject.activeInHierarchy) b.Call("Update");
            foreach (var c in routines.ToList())
                if (!c.finished && Ready(c)) Step(c);
            routines.RemoveAll(c => c.finished);
            ShowPopup();
        }

        /// <summary>Runs frames in real time, with the console read from input, until the player ends.</summary>
        public static void Run(TextReader input)
        {
            var reader = new System.Threading.Thread(() =>
            {
                string l;
                while ((l = input.ReadLine()) != null) commands.Enqueue(l);
            }) { IsBackground = true };
            reader.Start();
            clock.Restart();
            lastTick = 0;
            while (!ended)
            {
                double start = clock.Elapsed.TotalSeconds;
                Frame();
                double left = 1.0 / 60 - (clock.Elapsed.TotalSeconds - start);
                if (left > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        /// <summary>Runs frames until the condition holds or the game seconds run out; says whether it held.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            double end = gameTime + seconds;
            while (!ended && gameTime < end)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        public static void RunFor(double seconds) => RunUntil(() => false, seconds);

        internal static void Step(Coroutine c)
        {
            if (c.finished) return;
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Fail(c);
                return;
            }
            if (c.finished) return;
            if (!more)
            {
                c.finished = true;
                return;
            }
            c.wait = c.routine.Current;
            c.frame = frame;
            if (c.wait is WaitForSeconds w) c.until = gameTime + w.seconds;
            else if (c.wait is WaitForSecondsRealtime r) c.until = realTime + r.seconds;
        }

        static void Fail(Coroutine c)
        {
            c.finished = c.failed = true;
            foreach (var waiter in routines.Where(r => !r.finished && r.wait == c).ToList()) Fail(waiter);
        }

        static bool Ready(Coroutine c)
        {
            switch (c.wait)
            {
                case WaitForSeconds _: return gameTime >= c.until;
                case WaitForSecondsRealtime _: return realTime >= c.until;
                case Coroutine other:
                    if (other.failed) Fail(c);
                    return !c.failed && other.finished && frame > c.frame;
                case AsyncOperation op: return op.isDone && frame > c.frame;
                default: return frame > c.frame;
            }
        }

        internal static void Print(string text) => Out.WriteLine(text);

        internal static void TextChanged(Text t, string before, string after)
        {
            if (popup != null && t.transform.parent == popup.transform) return;
            before = before ?? "";
            after = after ?? "";
            if (before.StartsWith(after)) return;
            string added = after.EndsWith(before) ? after.Substring(0, after.Length - before.Length)
                : after.StartsWith(before) ? after.Substring(before.Length) : after;
            foreach (var l in added.Split('\n'))
                if (l.Trim() != "") Print(t.name + ": " + l);
        }

        static void ShowPopup()
        {
            if (popup == null) return;
            bool open = popup.activeInHierarchy;
            string text = popup.transform.GetChild(0).GetComponent<Text>()?.text;
            if (open && (!popupShown || text != popupPrinted))
            {
                foreach (var l in (text ?? "").Split('\n')) Print("POPUP: " + l);
                popupPrinted = text;
            }
            else if (!open && popupShown)
            {
                Print("POPUP closed");
                popupPrinted = null;
            }
            popupShown = open;
        }

        /// <summary>Quits as Unity does: OnApplicationQuit on every behaviour, then the player ends.</summary>
        internal static void Quit()
        {
            if (ended) return;
            foreach (var b in behaviours.ToList()) b.Call("OnApplicationQuit");
            PlayerPrefs.Save();
            ended = true;
        }

        // The object named at the start of the rest of a line, longest name first (names hold spaces).
        static GameObject Named(string rest, out string tail)
        {
            foreach (var o in objects.Where(o => o.activeInHierarchy).OrderByDescending(o => o.name.Length))
            {
                if (rest == o.name || rest.StartsWith(o.name + " "))
                {
                    tail = rest.Substring(o.name.Length).Trim();
                    return o;
                }
            }
            tail = "";
            return null;
        }

        /// <summary>One console line: set, toggle, select, click, key, show or quit.</summary>
        public static void Command(string line)
        {
            line = (line ?? "").Trim();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "":
                        return;
                    case "quit":
                        Application.Quit();
                        return;
                    case "key":
                        keysDown.Add(rest);
                        return;
                    case "click":
                        Click(rest);
                        return;
                }
                var target = Named(rest, out string value);
                if (target == null)
                {
                    Print("no active object named in: " + line);
                    return;
                }
                switch (verb)
                {
                    case "set":
                        target.GetComponent<InputField>().text = value;
                        return;
                    case "toggle":
                        target.GetComponent<Toggle>().isOn = value == "on";
                        return;
                    case "select":
                        target.GetComponent<Dropdown>().value = int.Parse(value);
                        return;
                    case "show":
                        Print(target.name + " = " + Describe(target));
                        return;
                }
                Print("commands: set OBJECT text | toggle OBJECT on|off | select OBJECT n | click Component.Method | key k | show OBJECT | quit");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Print("error: " + e.Message);
            }
        }

        static string Describe(GameObject o)
        {
            if (o.GetComponent<InputField>() is InputField f) return f.text;
            if (o.GetComponent<Toggle>() is Toggle t) return t.isOn ? "on" : "off";
            if (o.GetComponent<Dropdown>() is Dropdown d) return d.value + " (" + d.options[d.value].text + ")";
            if (o.GetComponent<Text>() is Text x) return x.text;
            return o.activeSelf ? "active" : "inactive";
        }

        static void Click(string target)
        {
            int dot = target.LastIndexOf('.');
            string type = dot < 0 ? "" : target.Substring(0, dot), method = target.Substring(dot + 1);
            var b = behaviours.FirstOrDefault(x => x.GetType().Name == type && x.gameObject.activeInHierarchy);
            var m = b?.GetType().GetMethod(method, Type.EmptyTypes);
            if (m == null || !m.IsPublic)
            {
                Print("no button calls " + target);
                return;
            }
            try
            {
                m.Invoke(b, null);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                Print("error: " + e.InnerException.Message);
            }
        }
    }
}
