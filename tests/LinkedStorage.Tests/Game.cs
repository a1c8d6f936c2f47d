using System;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkedStorage.Tests
{
    /// <summary>Harmony patches once a process: the first world loads the plugin, as the host does, and keeps its log.</summary>
    public sealed class GameFixture
    {
        public readonly string StartLog;
        /// <summary>
        /// The fixture's world is the first to load, so this log holds the plugin's start lines
        /// that StartTests checks.
        /// </summary>
        public GameFixture() { StartLog = new Game("zone farm").Log.ToString(); }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>A test's own world in the host's session, with the plugin's log and the host's output.</summary>
    public sealed class Game
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Session Session;
        public Game(params string[] world)
        {
            // The host's console output goes into the same writer, so it interleaves in order with
            // the plugin's log.
            Console.SetOut(Log);
            Session = Session.Start(world, Log);
            // Plugin.Instance is null until the first world loads the plugin; later worlds reuse
            // that instance.
            if (Plugin.Instance != null) Forget(HarmonyLib.Traverse.Create(Plugin.Instance).Field("controllerFocus").GetValue<ControllerFocusMemory>());
        }

        /// <summary>Each test's player starts with no remembered sidebar control, as in a fresh game.</summary>
        static void Forget(ControllerFocusMemory memory) { memory.Key = memory.Parent = memory.BeforeHide = null; memory.Sidebar = false; }
        public string Do(params string[] lines)
        {
            // Do returns only what these lines wrote; the log's length beforehand marks where to
            // cut.
            int from = Log.GetStringBuilder().Length;
            foreach (string line in lines) Session.Do(line);
            return Log.ToString().Substring(from);
        }
        public string Screen() { return Session.Screen(); }
        public string Contents(string uid) { return GameUI.Describe(Session.Object(uid).Inventory.Data); }
    }
}
