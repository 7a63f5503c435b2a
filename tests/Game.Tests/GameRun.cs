using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// The game as the host starts it (backend stand-in, scenes, first scene), in a data folder of
    /// its own; commands are the host's.
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "dice-test-" + Guid.NewGuid().ToString("N"));
        public GameServer.BackendServer Server;

        public GameRun()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            Engine.Reset();
            ResetStatics();
            Server = Program.Start();
        }

        static readonly string[] s_engineNamespaces = { "UnityEngine", "UnityEngine.UI", "UnityEngine.SceneManagement", "UnityEngine.Networking", "UnityHost" };
        static Dictionary<FieldInfo, object> s_initialStatics;

        // The game's and the services' static state as a new process has it (the engine's is
        // Engine.Reset's): fields back to their first values, stores emptied.
        static void ResetStatics()
        {
            IEnumerable<FieldInfo> fields = new[] { typeof(GameStart).Assembly, typeof(GameServer.BackendServer).Assembly }
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.ContainsGenericParameters && !s_engineNamespaces.Contains(t.Namespace))
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsLiteral);
            if (s_initialStatics == null)
            {
                s_initialStatics = fields.Where(f => !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
            }
            foreach (FieldInfo field in fields)
            {
                object value = field.GetValue(null);
                if (!field.IsInitOnly) field.SetValue(null, s_initialStatics[field]);
                else if (value is Array) continue;
                else if (value is IList list) list.Clear();
                else if (value is IDictionary dictionary) dictionary.Clear();
                else value?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
            }
        }

        public void Run(params string[] lines)
        {
            foreach (string line in lines) Program.Run(line);
        }

        public string Show(string name = null) => Program.Show(name);

        // The backend answers in real time while test frames are fast: runs frames until it holds (10 s at most).
        public void WaitFor(Func<bool> done)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 10000) Run("wait 0.1");
        }

        // Closes the application and starts it again on the same device data and backend; in
        // between, whileClosed may change the backend's data as another device would.
        public void Restart(Action whileClosed = null)
        {
            Program.Close(Server);
            whileClosed?.Invoke();
            Engine.Reset();
            Server = Program.Start();
        }

        // The exceptions the game's code threw, as Unity would have logged them.
        public string Errors => string.Join("\n", Engine.Exceptions.Select(e => e.ToString()));

        public void Dispose()
        {
            Program.Close(Server);
            Engine.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
