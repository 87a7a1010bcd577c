using System;
using System.IO;
using System.Linq;
using CommandQueueRemastered;
using CommandQueueRemastered.Game;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommandQueueRemastered.Tests
{
    /// <summary>
    /// Starts the stand-in host in a fresh config folder and loads the plug-in as the loader
    /// does; with a player, its scoreboard is held open on the Command Queue view.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "commandqueue-tests", Guid.NewGuid().ToString("N"));
        public RemasteredPlugin Plugin { get; private set; }
        public LocalUser Player { get; private set; }

        public TestGame(bool player = true, Action<string> beforeLoad = null)
        {
            Directory.CreateDirectory(ConfigFolder);
            Start(player, beforeLoad);
        }

        /// <summary>Closes the game and starts it again on the same config folder.</summary>
        public void Start(bool player = true, Action<string> beforeLoad = null)
        {
            Host.Start(ConfigFolder);
            beforeLoad?.Invoke(ConfigFolder);
            Plugin = Host.LoadPlugin<RemasteredPlugin>();
            if (!player) return;
            Host.StartRun();
            Player = Host.AddLocalPlayer();
            Host.HoldScoreboard(Player, true);
            Host.Frames(2);
            Click("Views/Command Queue");
        }

        public GameObject Scoreboard => Player.hud.scoreboardPanel.GetComponentInChildren<ScoreboardController>(true).gameObject;
        public ScoreboardQueueUI View => Scoreboard.GetComponent<ScoreboardQueueUI>();
        public GameObject Tab => Host.Find(Scoreboard, "CommandQueueRemastered");
        public GameObject Find(string path) => Host.Find(Tab, path);
        public string Log => string.Join("\n", BepInEx.Logging.Logger.Messages);

        /// <summary>Clicks the tab's object at path and lets the tab refresh.</summary>
        public void Click(string path, UnityEngine.EventSystems.PointerEventData.InputButton button = UnityEngine.EventSystems.PointerEventData.InputButton.Left)
        {
            Host.Click(Find(path), button);
            Host.Wait(.3f);
        }

        public GameObject[] Tiles(string grid) => Find(grid + "/Viewport/Content").transform.Cast<Transform>()
            .Where(child => child.gameObject.activeSelf && child.name.StartsWith("Item ")).Select(child => child.gameObject).ToArray();

        public GameObject Tile(string grid, string item) => Tiles(grid).Single(tile => tile.name == "Item " + item);

        public string Label(string path) => Find(path).GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text;

        /// <summary>The queue as "Item*count" stacks.</summary>
        public string Queue => string.Join(",", Plugin.Queue.Entries.Select(entry => entry.Pickup.Replace("ItemIndex.", "") + "*" + entry.Count));

        public void Enqueue(string item, int count = 1) => Plugin.Queue.Enqueue("ItemIndex." + item, count);

        public void Dispose()
        {
            Host.Shutdown();
            try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
        }
    }
}
