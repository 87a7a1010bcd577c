/*
 * Tests the command essence auto-pick through a TestGame and the Host helpers, and the selection
 * rules directly. Most game tests follow the same order: enqueue pickups, drop and open an
 * essence, let one frame pass, then check whether the game's picker menu opened, which item counts
 * changed and how the queue string reads. game.Queue lists entries in order as "pickup*count"
 * joined by commas. The last two tests build QueueState, CommandSelection and SpecialPickupPolicy
 * by hand, so their rules can be checked without a running game.
 */
using System;
using System.Linq;
using CommandQueueRemastered.Core;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace CommandQueueRemastered.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Reads the permanent count by default. The effective count lets a test see an item
        /// granted from a temporary pickup, which leaves the permanent count at zero.
        /// </summary>
        private static int Count(TestGame game, string item, bool effective = false) => effective
            ? game.Player.cachedMaster.inventory.GetItemCountEffective(ItemCatalog.Find(item).itemIndex)
            : game.Player.cachedMaster.inventory.GetItemCountPermanent(ItemCatalog.Find(item).itemIndex);

        /// <summary>Drops an essence of the item, opens it and lets a frame pass; true when the game's menu opened.</summary>
        private static bool Open(TestGame game, string item, bool temporary = false, bool ethereal = false, Action<PickupPickerController> between = null)
        {
            var picker = Host.DropEssence(item, temporary, ethereal);
            Host.OpenEssence(picker, game.Player);
            // The callback runs after the essence is opened but before the frame in which the
            // queued pick is applied. That window lets a test change state just before the pick
            // happens.
            between?.Invoke(picker);
            Host.Frames(1);
            // Unity's object-to-bool conversion makes this true only when a panel instance exists,
            // which means the menu was shown.
            return picker.panelInstance;
        }

        [Fact]
        public void QueuedPicksFollowTheHeadRepeatAndRotation()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 2);
            game.Enqueue("WhiteItem2");
            var picker = Host.DropEssence("WhiteItem5");
            Host.OpenEssence(picker, game.Player);
            // Opening alone neither shows the menu nor grants the item. The pick lands after the
            // next frame, when the head WhiteItem1 drops from 2 to 1.
            Assert.False(picker.panelInstance);
            Host.Frames(1);
            Assert.Equal(1, Count(game, "WhiteItem1"));
            Assert.Equal("WhiteItem1*1,WhiteItem2*1", game.Queue);

            // With Tier1 repeated and rotation on, consuming the last WhiteItem1 re-adds it behind
            // WhiteItem2 instead of removing it.
            game.Plugin.Queue.ToggleRepeat("Tier1");
            Assert.False(Open(game, "WhiteItem5"));
            Assert.Equal("WhiteItem2*1,WhiteItem1*1", game.Queue);

            game.Plugin.RotateRepeatedItems.Value = false;
            // Increase(0) raises the head to WhiteItem2*2. With rotation off, the picks run
            // through that stack in place: W2, W2, then W1, then back to W2. The queue ends
            // exactly where it started.
            game.Plugin.Queue.Increase(0);
            foreach (var expected in new[] { "WhiteItem2", "WhiteItem2", "WhiteItem1", "WhiteItem2" })
            {
                var before = Count(game, expected);
                Assert.False(Open(game, "WhiteItem5"));
                Assert.Equal(before + 1, Count(game, expected));
            }
            Assert.Equal("WhiteItem2*2,WhiteItem1*1", game.Queue);

            // Nothing green is queued, so a green essence still shows the menu.
            Assert.True(Open(game, "GreenItem1"));
            // Pausing the White group, and separately disabling its group option, each send a
            // white essence back to the menu.
            game.Plugin.Queue.TogglePause("White");
            Assert.True(Open(game, "WhiteItem5"));
            game.Plugin.Queue.TogglePause("White");
            game.Plugin.GroupOptions["White"].Value = false;
            Assert.True(Open(game, "WhiteItem5"));
        }

        [Fact]
        public void ChangesBeforeTheNextFrameFallBackToTheMenu()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 5);
            // Each change made in the window before the frame passes sends the pick back to the
            // menu. The changes are clearing the queue, making the option unavailable, pausing
            // White and disabling White.
            Assert.True(Open(game, "WhiteItem5", between: _ => game.Plugin.Queue.Clear()));
            game.Enqueue("WhiteItem1", 5);
            Assert.True(Open(game, "WhiteItem5", between: picker => picker.options[0].available = false));
            Assert.True(Open(game, "WhiteItem5", between: _ => game.Plugin.Queue.TogglePause("White")));
            game.Plugin.Queue.TogglePause("White");
            Assert.True(Open(game, "WhiteItem5", between: _ => game.Plugin.GroupOptions["White"].Value = false));
            game.Plugin.GroupOptions["White"].Value = true;
            // When the essence is left before the frame, no menu opens, nothing is granted and
            // WhiteItem1*5 stays queued.
            Assert.False(Open(game, "WhiteItem5", between: Host.LeaveEssence));
            Assert.Equal(0, Count(game, "WhiteItem1"));
            Assert.Equal("WhiteItem1*5", game.Queue);
        }

        [Fact]
        public void TemporaryAndEtherealPickupsFollowTheirSettings()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 5);
            // By default, both temporary and ethereal essences show the menu.
            Assert.True(Open(game, "WhiteItem5", temporary: true));
            Assert.True(Open(game, "WhiteItem5", ethereal: true));
            game.Plugin.TemporaryItemBehavior.Value = SpecialPickupBehavior.UseQueueWithoutConsuming;
            // UseQueueWithoutConsuming grants WhiteItem1 as an effective-only item (permanent 0,
            // effective 1) and leaves the queue at 5.
            Assert.False(Open(game, "WhiteItem5", temporary: true));
            Assert.Equal((0, 1), (Count(game, "WhiteItem1"), Count(game, "WhiteItem1", effective: true)));
            Assert.Equal("WhiteItem1*5", game.Queue);
            game.Plugin.EtherealItemBehavior.Value = SpecialPickupBehavior.UseQueueNormally;
            // UseQueueNormally for ethereal pickups consumes one, taking 5 down to 4.
            Assert.False(Open(game, "WhiteItem5", ethereal: true));
            Assert.Equal("WhiteItem1*4", game.Queue);
            // When a pickup is both temporary and ethereal, the temporary UseQueueWithoutConsuming
            // setting wins over the ethereal UseQueueNormally, so the count stays at 4. Resolve
            // checks the same case below.
            Assert.False(Open(game, "WhiteItem5", temporary: true, ethereal: true));
            Assert.Equal("WhiteItem1*4", game.Queue);
        }

        [Fact]
        public void ExclusiveEssencesPickWhenQueuedAnywhereOrAutomatically()
        {
            using var game = new TestGame();
            game.Enqueue("BossItem1");
            // TitanGoldDuringTP is not queued and BossItem1 is the head, so the menu opens.
            Assert.True(Open(game, "TitanGoldDuringTP"));
            game.Enqueue("TitanGoldDuringTP", 2);
            // Once queued, the exclusive pickup is picked even though BossItem1 is still ahead of
            // it. One of its two entries is consumed.
            Assert.False(Open(game, "TitanGoldDuringTP"));
            Assert.Equal("BossItem1*1,TitanGoldDuringTP*1", game.Queue);
            Assert.True(Open(game, "MasterCore"));
            // In Automatic mode, an unqueued MasterCore is granted without touching the queue.
            game.Plugin.ExclusiveItemSelection.Value = ExclusiveItemBehavior.Automatic;
            Assert.False(Open(game, "MasterCore"));
            Assert.Equal(1, Count(game, "MasterCore"));
            Assert.Equal("BossItem1*1,TitanGoldDuringTP*1", game.Queue);
        }

        [Fact]
        public void OtherPickersDelusionsRebirthsOpenTheMenuAndVoidEssencesAreLogged()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 5);
            game.Enqueue("VoidWhiteItem1");
            // A scrapper-style panel prefab, a delusion choice and a rebirth choice each force the
            // menu, even with white items queued.
            foreach (Action<PickupPickerController> change in new Action<PickupPickerController>[] {
                picker => picker.panelPrefab = new GameObject("ScrapperPanel"), picker => picker.isDelusionChoice = true, picker => picker.isRebirthChoice = true })
            {
                var picker = Host.DropEssence("WhiteItem5");
                change(picker);
                Host.OpenEssence(picker, game.Player);
                Assert.True(picker.panelInstance);
            }
            // The void essence takes VoidWhiteItem1 from the queue and logs its source, option and
            // queue tiers. WhiteItem1*5 is left alone.
            Assert.False(Open(game, "VoidWhiteItem2"));
            Assert.Contains("Void command essence: source tier=VoidTier1; option tiers=VoidTier1; queue choice=ItemIndex.VoidWhiteItem1 (VoidTier1).", game.Log);
            Assert.Equal("WhiteItem1*5", game.Queue);
        }

        [Fact]
        public void RunStartAndEndResetTheQueue()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 5);
            game.Plugin.Queue.ToggleRepeat("Tier1");
            game.Plugin.Queue.TogglePause("White");
            // Ending the run clears the entries as well as the repeat and pause flags.
            Host.EndRun();
            Assert.Equal("", game.Queue);
            Assert.False(game.Plugin.Queue.IsRepeated("Tier1") || game.Plugin.Queue.IsGroupPaused("White"));
            // Entries added between runs are also dropped when the next run starts.
            game.Enqueue("WhiteItem1", 5);
            Host.StartRun();
            Assert.Equal("", game.Queue);
        }

        [Fact]
        public void SelectionRules()
        {
            // The function maps each pickup to its group, so pickups starting with W are White and
            // all others are Green.
            var queue = new QueueState(pickup => pickup[0] == 'W' ? "White" : "Green");
            string Tier(string pickup) => pickup[0] == 'W' ? "Tier1" : "Tier2";
            CommandOption[] Options(params string[] pickups) => pickups.Select(pickup => new CommandOption(pickup, pickup == null ? null : Tier(pickup), true)).ToArray();
            queue.Enqueue("W2");
            queue.Enqueue("G1");
            // Without a source tier the options must share one tier; unknown pickups are ignored.
            Assert.Equal(1, CommandSelection.FindOption(queue, Options("W1", "W2", null), null, Tier));
            Assert.Equal(-1, CommandSelection.FindOption(queue, Options("W2", "G1"), null, Tier));
            Assert.Equal(-1, CommandSelection.FindOption(queue, Options("W1", "W3"), "Tier1", Tier));
            // A paused head blocks the pick, and an unavailable option is never chosen.
            queue.TogglePause("White");
            Assert.Equal(-1, CommandSelection.FindOption(queue, Options("W2"), "Tier1", Tier));
            queue.TogglePause("White");
            Assert.Equal(-1, CommandSelection.FindOption(queue, new[] { new CommandOption("W2", "Tier1", false) }, "Tier1", Tier));

            // Exclusive pickups are heads only among the current options.
            queue.Enqueue("WX", 1, true);
            Func<string, bool> exclusive = pickup => pickup == "WX";
            // WX is not among the options, so it does not count as a head and W2 at index 0 is
            // chosen.
            Assert.Equal(0, CommandSelection.FindOption(queue, Options("W2"), "Tier1", Tier, exclusive));
            // When WX is offered twice, the first match, index 0, wins.
            Assert.Equal(0, CommandSelection.FindOption(queue, Options("WX", "WX"), "Tier1", Tier, exclusive));
            Assert.False(CommandSelection.IsExclusiveEssence(Options(), exclusive));

            // Resolve's arguments here are temporary flag, ethereal flag, temporary setting and
            // ethereal setting. A pickup that is neither temporary nor ethereal ignores both
            // settings.
            Assert.Equal(SpecialPickupBehavior.UseQueueNormally, SpecialPickupPolicy.Resolve(false, false, SpecialPickupBehavior.ManualMenu, SpecialPickupBehavior.ManualMenu));
            // Here ManualMenu, the ethereal setting, wins over UseQueueNormally when both flags
            // are set.
            Assert.Equal(SpecialPickupBehavior.ManualMenu, SpecialPickupPolicy.Resolve(true, true, SpecialPickupBehavior.UseQueueNormally, SpecialPickupBehavior.ManualMenu));
            Assert.Equal(SpecialPickupBehavior.UseQueueWithoutConsuming, SpecialPickupPolicy.Resolve(true, true, SpecialPickupBehavior.UseQueueWithoutConsuming, SpecialPickupBehavior.UseQueueNormally));
        }

        [Fact]
        public void RepeatedTiersWithoutRotationCycleInPlace()
        {
            var queue = new QueueState(_ => "White") { RotateRepeatedItems = false };
            queue.Enqueue("A", 2);
            queue.Enqueue("B");
            queue.ToggleRepeat("Tier1");
            // Select is lazy, so FindHead and Consume run only when Assert.Equal enumerates picks.
            // Enumerating it a second time would consume four more.
            var picks = Enumerable.Range(0, 4).Select(_ =>
            {
                var head = queue.FindHead("Tier1", _ => "Tier1");
                queue.Consume(head, "Tier1");
                return queue.Entries[head].Pickup;
            });
            Assert.Equal(new[] { "A", "A", "B", "A" }, picks);
            // After the in-place cycle, A*2 is back at index 0.
            Assert.Equal(0, queue.FindPickup("A", "Tier1"));
            queue.RotateRepeatedItems = true;
            // With rotation on, consuming from A*2 leaves A*1 at the front and puts one A behind
            // B.
            queue.Consume(0, "Tier1");
            Assert.Equal(new[] { "A*1", "B*1", "A*1" }, queue.Entries.Select(entry => entry.Pickup + "*" + entry.Count));
        }
    }
}
