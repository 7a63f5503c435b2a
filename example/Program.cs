using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityHost;

namespace Example
{
    /// <summary>
    /// Unity's part of running the game: starts the backend stand-in, loads the first scene, runs
    /// frames at 30 per second and plays the commands typed on standard input.
    /// </summary>
    public static class Program
    {
        const float FrameTime = 1f / 30f;

        public static bool RealTime;
        static int s_nativeCalls;
        static readonly Dictionary<UIAnimator, string> s_animatorStates = new Dictionary<UIAnimator, string>();

        public static int Main(string[] args)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")))
            {
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "dice-example"));
            }
            RealTime = true;
            GameServer.BackendServer server = Start();
            Console.WriteLine("The game is running (backend at " + server.Url + "). Type 'help' for the commands.");

            bool echo = Console.IsInputRedirected;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (echo) Console.WriteLine("> " + line);
                if (line.StartsWith("//")) continue;
                try
                {
                    if (!Run(line)) break;
                    // What a device would show outside the game: native calls made.
                    for (; s_nativeCalls < Engine.AndroidCalls.Count; s_nativeCalls++) Console.WriteLine("[native] " + Engine.AndroidCalls[s_nativeCalls]);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }

            Close(server);
            return 0;
        }

        // Starts the backend stand-in and the game in the data folder UNITY_PERSISTENT_DATA_PATH names.
        public static GameServer.BackendServer Start()
        {
            string dataPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            Directory.CreateDirectory(dataPath);

            // The backend keeps its players beside the device's data, so the next run finds this one.
            GameServer.BackendServer server = new GameServer.BackendServer { DataFile = Path.Combine(dataPath, "backend.json") };
            server.Start(0);
            Environment.SetEnvironmentVariable("EVRARIO_SERVER_URL", server.Url);

            Engine.SetScreenSize(Scenes.Width, Scenes.Height);
            Scenes.Register();
            SceneManager.LoadScene(Scenes.FirstScene);
            Frames(30);
            return server;
        }

        // The application closes as Unity's does: the quit message, then every object is destroyed.
        public static void Close(GameServer.BackendServer server)
        {
            Engine.SendApplicationQuit();
            foreach (GameObject root in Engine.Roots) UnityEngine.Object.Destroy(root);
            Engine.Frame(0);
            PlayerPrefs.Save();
            server.Stop();
        }

        public static bool Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "tap": Tap(words); Frames(1); break;
                case "drag": Drag(words); break;
                case "click": Drag(new[] { "drag", words[1], words[2], words[1], words[2], "0" }); break;
                case "back": Engine.PressKey(KeyCode.Escape); Frames(1); break;
                case "wait": Frames((int)Math.Round(Number(words, 1, 1) * 30)); break;
                case "pause": Engine.SendApplicationPause(true); Frames(1); break;
                case "resume": Engine.SendApplicationPause(false); Frames(1); break;
                case "quit": return false;
                case "network":
                    Engine.SetReachability(words.Length > 1 && words[1] == "off" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork);
                    Frames(1);
                    break;
                case "native":
                    string message = words.Length > 3 ? line.Substring(line.IndexOf(words[3], line.IndexOf(words[2]) + words[2].Length)) : null;
                    GameObject target = GameObject.Find(words[1]);
                    if (target == null) throw new ArgumentException("no live object named " + words[1]);
                    target.SendMessage(words[2], message);
                    Frames(1);
                    break;
                case "scene": SceneManager.LoadScene(words[1]); Frames(2); break;
                case "show": Console.Write(Show(words.Length > 1 ? words[1] : null)); break;
                case "exit": return false;
                case "help": Console.WriteLine(Help); break;
                default: Console.WriteLine("unknown command: " + words[0] + " (type 'help')"); break;
            }
            return true;
        }

        const string Help =
            "tap Type.Method [@name|#n] [arg]   call a public method of a live component (of the object, an ancestor or a text named so)\n" +
            "tap CloseButton.OnClick @popup     press the close button a scene wires to a popup (ReleaseNotesPopup, NoConnectionPopup)\n" +
            "drag x1 y1 x2 y2 [frames]          press at a screen point, move to another over the frames (10), release\n" +
            "click x y                          press and release at a screen point\n" +
            "back                               press the back key\n" +
            "wait seconds                       run frames at 30 per second\n" +
            "pause | resume                     the application's pause and resume messages\n" +
            "network off|on                     switch the internet reachability\n" +
            "native object method [text]        send a native message to an object by name\n" +
            "scene name                         load a scene (Platform, Main, TestLevel)\n" +
            "show [name]                        print the active objects (under name) with positions, texts and animator states\n" +
            "quit | exit                        close the application (its quit message) and stop";

        // Runs frames, in step with the clock when RealTime is set (the game also reads the wall
        // clock, as on a device); after each, the animation clips switch the popups their states show.
        public static void Frames(int count)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < count; i++)
            {
                Engine.Frame(FrameTime);
                ApplyClips();
                int ahead = RealTime ? (int)((i + 1) * FrameTime * 1000 - clock.ElapsedMilliseconds) : 1;
                if (ahead > 0) System.Threading.Thread.Sleep(ahead);
            }
        }

        static void ApplyClips()
        {
            foreach (UIAnimator animator in UnityEngine.Object.FindObjectsOfType<UIAnimator>())
            {
                string state = animator.GetCurrentAnim();
                s_animatorStates.TryGetValue(animator, out string last);
                if (state == last) continue;
                s_animatorStates[animator] = state;
                if (state == null || !Scenes.Clips.TryGetValue(state, out string clip)) continue;
                foreach (string change in clip.Split(' '))
                {
                    Find(animator.transform, change.Substring(1))?.gameObject.SetActive(change[0] == '+');
                }
            }
        }

        static void Tap(string[] words)
        {
            string[] typeAndMethod = words[1].Split('.');
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == typeAndMethod[0] && typeof(Component).IsAssignableFrom(t));
            if (type == null) throw new ArgumentException("no component type " + typeAndMethod[0]);

            List<Component> live = UnityEngine.Object.FindObjectsOfType<Component>().Where(type.IsInstanceOfType).ToList();
            int next = 2;
            if (words.Length > next && words[next].StartsWith("@"))
            {
                string name = words[next++].Substring(1);
                live = live.Where(c => Named(c.transform, name)).ToList();
            }
            else if (words.Length > next && words[next].StartsWith("#"))
            {
                int index = int.Parse(words[next++].Substring(1));
                live = live.OrderBy(c => PathOf(c.transform)).Skip(index).Take(1).ToList();
            }
            if (live.Count == 0) throw new ArgumentException("no live " + type.Name + " matches");

            string argument = words.Length > next ? string.Join(" ", words.Skip(next)) : null;
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == typeAndMethod[1] && m.GetParameters().Length == (argument == null ? 0 : 1));
            if (method == null) throw new ArgumentException("no public " + type.Name + "." + typeAndMethod[1] + (argument == null ? "()" : "(arg)"));

            Component component = live[0];
            object[] parameters = argument == null ? new object[0] : new[] { Convert(argument, method.GetParameters()[0].ParameterType) };
            // A button that is not interactable does not fire its onClick.
            Button button = component.GetComponent<Button>();
            if (button != null && !button.interactable)
            {
                Console.WriteLine("not tapped: the button of " + PathOf(component.transform) + " is off");
                return;
            }
            Console.WriteLine("tapped " + type.Name + "." + method.Name + " on " + PathOf(component.transform));
            method.Invoke(component, parameters);
        }

        static object Convert(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // An object matches a name by its own name, an ancestor's, or a text shown in it.
        static bool Named(Transform transform, string name)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.name == name) return true;
            }
            return transform.GetComponentsInChildren<Text>().Any(text => text.text == name);
        }

        static void Drag(string[] words)
        {
            Vector3 from = new Vector3(Number(words, 1, 0), Number(words, 2, 0), 0);
            Vector3 to = new Vector3(Number(words, 3, 0), Number(words, 4, 0), 0);
            int steps = (int)Number(words, 5, 10);

            Engine.SetPointer(from, true);
            Frames(1);
            for (int i = 1; i <= steps; i++)
            {
                Engine.SetPointer(Vector3.Lerp(from, to, i / (float)steps), true);
                Frames(1);
                // The event system's drag events, for the components that take them.
                foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                {
                    behaviour.GetType().GetMethod("OnDrag", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
                }
            }
            Engine.SetPointer(to, false);
            Frames(1);
        }

        static float Number(string[] words, int index, float fallback)
        {
            return words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;
        }

        // ---------------------------------------------------------------- the screen as text

        public static string Show(string under)
        {
            StringBuilder text = new StringBuilder();
            // The singletons' bare objects are left out.
            IEnumerable<Transform> roots = Engine.Roots.Select(g => g.transform).Where(t => t.childCount > 0);
            if (under != null)
            {
                roots = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == under).Take(1);
            }
            foreach (Transform root in roots)
            {
                Describe(root, 0, text);
            }
            return text.ToString();
        }

        // Writes the object and its active children, leaving out empty texts, images and animators.
        static bool Describe(Transform t, int depth, StringBuilder text)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            string details = Details(t.gameObject);
            StringBuilder children = new StringBuilder();
            bool anyChild = false;
            for (int i = 0; i < t.childCount; i++)
            {
                anyChild |= Describe(t.GetChild(i), depth + 1, children);
            }
            if (details.Length == 0 && !anyChild && t.GetComponents<Component>().Length > 1) return false;

            Vector3 p = t.position;
            text.Append(' ', depth * 2).Append(t.name).Append(" (").Append(Mathf.RoundToInt(p.x)).Append(',')
                .Append(Mathf.RoundToInt(p.y)).Append(')').AppendLine(details);
            text.Append(children);
            return true;
        }

        static string Details(GameObject o)
        {
            StringBuilder d = new StringBuilder();
            foreach (Component c in o.GetComponents<Component>())
            {
                switch (c)
                {
                    case Text label when !string.IsNullOrEmpty(label.text): d.Append(" \"").Append(label.text.Replace("\n", " / ")).Append('"'); break;
                    case UIAnimator animator when !string.IsNullOrEmpty(animator.GetCurrentAnim()): d.Append(" [").Append(animator.GetCurrentAnim()).Append(']'); break;
                    case Button button: d.Append(button.interactable ? " <button>" : " <button off>"); break;
                    case Animator plain when c.GetComponent<UIAnimator>() == null && !string.IsNullOrEmpty(Engine.GetAnimatorState(plain)): d.Append(" [").Append(Engine.GetAnimatorState(plain)).Append(']'); break;
                    case Camera camera: d.Append(" <camera ").Append(camera.pixelRect).Append('>'); break;
                    case Toggle toggle: d.Append(toggle.isOn ? " <on>" : " <off>"); break;
                    case Image image when image.sprite != null: d.Append(" {").Append(image.sprite.name).Append('}'); break;
                    case RawImage raw when raw.texture != null: d.Append(" {image ").Append(raw.texture.width).Append('x').Append(raw.texture.height).Append('}'); break;
                    case MonoBehaviour behaviour when !(behaviour is UIAnimator) && behaviour.GetType().Assembly != typeof(Component).Assembly: d.Append(" ").Append(behaviour.GetType().Name); break;
                }
            }
            return d.ToString();
        }

        static Transform Find(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        static string PathOf(Transform t)
        {
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }
    }
}
