using System;
using System.IO;
using System.Linq;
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
            PurchasingHost.Store.Reset();
            Server = Program.Start();
        }

        public void Run(params string[] lines)
        {
            foreach (string line in lines) Program.Run(line);
        }

        public string Show(string name = null) => Program.Show(name);

        // Closes the application and starts it again on the same device data and backend.
        public void Restart()
        {
            Program.Close(Server);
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
