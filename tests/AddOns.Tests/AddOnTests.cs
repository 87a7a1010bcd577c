using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandQueueRemastered.Core;
using ProperSave;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using StandIn;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("CommandQueueRemastered.Tests.ByName", "AddOns.Tests")]

namespace CommandQueueRemastered.Tests
{
    /// <summary>Runs the tests by name, so the one that loads the add-ons after the plug-in comes first.</summary>
    public sealed class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Sorting by method name puts AddOnsLoaded… ahead of CommandMenu…, SavesKeep… and
        /// SettingsMenu….
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(test => test.TestMethod.Method.Name);
    }

    public class AddOnTests
    {
        [Fact]
        public void AddOnsLoadedAfterThePluginGiveDescriptions()
        {
            using var game = new TestGame();
            var text = game.Find("Queue panel/Description/Viewport/Content/Text").GetComponent<TMPro.TextMeshProUGUI>();
            Host.PointAt(game.Tile("Queue panel/Available items", "WhiteItem1"));
            // Before the add-ons are loaded, the hovered tile's description has no stats line.
            Assert.DoesNotContain("Stats for", text.text);
            Host.LoadAddOns();
            // Two stacks in the inventory should give the "Stats for 2 stacks." line once the
            // 5.5-second wait has passed.
            game.Player.cachedMaster.inventory.GiveItem(ItemCatalog.Find("WhiteItem1").itemIndex, 2);
            Host.Wait(5.5f);
            Assert.Equal("<b>WhiteItem1</b>\n<style=cIsUtility>WhiteItem1</style> does its work (+1 per stack).\nStats for 2 stacks.", text.text);
        }

        [Fact]
        public void CommandMenuHookPassesQueuedAndManualPicks()
        {
            Host.LoadAddOns();
            using var game = new TestGame();
            Assert.Contains("LookingGlass Command panel compatibility registered", game.Log);
            game.Enqueue("WhiteItem1");
            var queued = Host.DropEssence("WhiteItem5");
            // The first essence is opened while WhiteItem1 is queued, so one frame later the
            // player holds one WhiteItem1 from the queue.
            Host.OpenEssence(queued, game.Player);
            Host.Frames(1);
            Assert.Equal(1, game.Player.cachedMaster.inventory.GetItemCountPermanent(ItemCatalog.Find("WhiteItem1").itemIndex));
            var manual = Host.DropEssence("WhiteItem5");
            // The queue is empty by now, so this essence is left to a manual pick; its panel's
            // Blur image is expected to be disabled and no exception to be logged.
            Host.OpenEssence(manual, game.Player);
            Host.Frames(1);
            Assert.False(Host.Find(manual.panelInstance, "Blur").GetComponent<Image>().enabled);
            Assert.DoesNotContain("Exception", game.Log);
        }

        [Fact]
        public void SavesKeepAndRestoreTheQueue()
        {
            Host.LoadAddOns();
            using var game = new TestGame(player: false);
            var save = Path.Combine(game.ConfigFolder, "run.save");
            Host.StartRun();
            game.Enqueue("WhiteItem1", 3);
            game.Enqueue("RemovedItem", 2);
            game.Plugin.Queue.ToggleRepeat("Tier1");
            SaveFile.Write(save);
            // Three WhiteItem1 plus two RemovedItem make the five captured items.
            Assert.Contains("ProperSave captured 5 queued items.", game.Log);

            Host.EndRun();
            Host.StartRun();
            Loading.Load(save);
            // With no local player the restore gives up, and a 31-second wait reaches its timeout
            // message.
            Host.Wait(31);
            Assert.Contains("ProperSave queue restore timed out waiting for a local player.", game.Log);
            Loading.Load(save);
            // A restore started and then cut off by the run ending leaves the next run's queue
            // empty, even with a player present.
            Host.EndRun();
            Host.StartRun();
            var player = Host.AddLocalPlayer();
            Host.Wait(1);
            Assert.Equal("", game.Queue);

            Loading.Load(save);
            // With a player, the queue is still empty after half a second and restored after a
            // full second; the two RemovedItem entries are skipped and the Tier1 repeat comes
            // back.
            Host.Wait(.5f);
            Assert.Equal("", game.Queue);
            Host.Wait(.5f);
            Assert.Equal("WhiteItem1*3", game.Queue);
            Assert.True(game.Plugin.Queue.IsRepeated("Tier1"));
            Assert.Contains("ProperSave restored 3 queued items; skipped 2 unavailable items.", game.Log);

            // An empty JSON object holds no queue, and that is logged.
            File.WriteAllText(save, "{}");
            Loading.Load(save);
            Assert.Contains("ProperSave file contains no Remastered queue.", game.Log);
        }

        [Fact]
        public void SettingsMenuListsAndChangesEverySetting()
        {
            Host.LoadAddOns();
            ModSettingsManager.Options.Clear();
            using var game = new TestGame();
            // The dictionary is keyed by config name, so two settings sharing a name would make
            // ToDictionary throw.
            var options = ModSettingsManager.Options.Where(option => option.modGuid == RemasteredPlugin.Guid && option.modName == RemasteredPlugin.Name)
                .ToDictionary(option => option.option.Config.name, option => option.option);
            Assert.Equal(10, options.Values.OfType<CheckBoxOption>().Count());
            Assert.Equal(new[] { "BlockGameplayInput", "TemporaryItemBehavior", "EtherealItemBehavior", "ExclusiveItemSelection" },
                options.Values.OfType<ChoiceOption>().Select(option => option.Config.name));
            Assert.All(options.Values, option => Assert.False(option.Config.restartRequired));
            Assert.NotNull(ModSettingsManager.Icons[RemasteredPlugin.Guid]);

            var slider = (SliderOption)options["MenuScale"];
            slider.Change(1.25f);
            Assert.Equal("1.25x", slider.Shown);
            // A value of 3 ends up stored as 2 after a frame, and the tab's scale is then checked
            // to three decimal places.
            slider.Change(3f);
            Host.Frames(1);
            Assert.Equal(2f, game.Plugin.MenuScale.Value);
            Assert.Equal(1060f / 720, game.Tab.transform.localScale.x, 3);
            options["BlockGameplayInput"].Change(GameplayInputBlocking.Off);
            options["Green"].Change(false);
            Assert.Equal(GameplayInputBlocking.Off, game.Plugin.BlockGameplayInput.Value);
            Assert.False(game.Plugin.GroupEnabled("Green"));
        }
    }
}
