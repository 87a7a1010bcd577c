/*
 * Checks plugin loading. The config file is written with default entries, OnDisplayBegin on
 * PickupPickerController is patched under the plugin's GUID, missing optional mods are logged, and
 * each local player's scoreboard gets exactly one ScoreboardQueueUI. A second test registers a
 * known incompatible plugin before load and checks that nothing is patched or attached.
 */
using System.IO;
using System.Linq;
using CommandQueueRemastered.Game;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using StandIn;
using Xunit;

namespace CommandQueueRemastered.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// GetPatchInfo yields null for an unpatched method, so the null-conditional chain compared
        /// with true reads false rather than throwing.
        /// </summary>
        private static bool Patched => Harmony.GetPatchInfo(AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin"))?.Owners.Contains(RemasteredPlugin.Guid) == true;

        [Fact]
        public void LoadBindsSettingsPatchesAndAttachesOneViewPerScoreboard()
        {
            using var game = new TestGame(player: false);
            var config = File.ReadAllText(Path.Combine(game.ConfigFolder, RemasteredPlugin.Guid + ".cfg"));
            Assert.Contains("White = True", config);
            Assert.Contains("BlockGameplayInput = On", config);
            Assert.True(Patched);
            Assert.Contains("RiskOfOptions not installed", game.Log);
            Assert.Contains("ProperSave not installed", game.Log);
            Assert.Contains("CommandQueue Remastered 0.3.4 initialized", game.Log);

            Host.StartRun();
            var first = Host.AddLocalPlayer();
            var second = Host.AddLocalPlayer();
            // Waiting 1.5 seconds gives both scoreboards time to get their queue view.
            Host.Wait(1.5f);
            foreach (var player in new[] { first, second })
                Assert.Single(player.hud.scoreboardPanel.GetComponentsInChildren<ScoreboardQueueUI>(true));
            Assert.Equal(2, game.Log.Split('\n').Count(line => line.Contains("Native queue UI attached to scoreboard")));
        }

        [Fact]
        public void IncompatiblePluginKeepsItDisabled()
        {
            // The plugin is registered before load, so the incompatibility is seen during
            // initialization.
            using var game = new TestGame(player: false, beforeLoad: _ => Host.RegisterPlugin("local.commandqueue.iconfix", "IconFix"));
            Assert.False(game.Plugin.enabled);
            Assert.Contains("Remastered initialization stopped", game.Log);
            Assert.False(Patched);
            Host.StartRun();
            var player = Host.AddLocalPlayer();
            Host.Wait(1);
            Assert.Empty(player.hud.scoreboardPanel.GetComponentsInChildren<ScoreboardQueueUI>(true));
        }
    }
}
