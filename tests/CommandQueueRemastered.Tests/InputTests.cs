/*
 * Checks how the scoreboard's queue view blocks gameplay input under each BlockGameplayInput
 * setting. Reach holds W and Space for a frame and reads the body's input bank before releasing
 * them. A game built by TestGame starts with the scoreboard open on the queue view. The tests also
 * check that a button held across closing the scoreboard does not leak into gameplay, that the
 * pause menu keeps blocking, and the pure MenuInputPolicy rules.
 */
using CommandQueueRemastered.Core;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace CommandQueueRemastered.Tests
{
    public class InputTests
    {
        /// <summary>Holds W and Space for a frame and reports whether movement and the jump reached the body.</summary>
        private static (bool moved, bool jumped) Reach(TestGame game)
        {
            Host.Hold(KeyCode.W);
            Host.Hold(KeyCode.Space);
            Host.Frames(1);
            var bank = game.Player.cachedBody.inputBank;
            // Read while the keys are still held. A positive moveVector.z means forward movement
            // reached the body.
            var reached = (bank.moveVector.z > 0, bank.jump.down);
            Host.Release(KeyCode.W);
            Host.Release(KeyCode.Space);
            // The extra frame after release keeps one Reach call from carrying into the next.
            Host.Frames(1);
            return reached;
        }

        [Fact]
        public void OnBlocksBothViewsAndHeldButtonsStayUpUntilReleased()
        {
            using var game = new TestGame();
            Assert.Equal((false, false), Reach(game));
            // Under the default On setting the player counts as UI-focused and no UI passthrough
            // is set.
            Assert.True(game.Player.isUIFocused);
            Assert.Null(game.Player.GetUIPassthrough());
            // On also blocks the Players view, not only the queue view.
            game.Click("Views/Players");
            Assert.Equal((false, false), Reach(game));

            // Space is pressed while the scoreboard blocks input and is still held when the
            // scoreboard closes. Two frames later, the jump has still not reached the body.
            Host.Hold(KeyCode.Space);
            Host.Frames(1);
            Host.HoldScoreboard(game.Player, false);
            Host.Frames(2);
            Assert.False(game.Player.cachedBody.inputBank.jump.down);
            Host.Release(KeyCode.Space);
            Host.Frames(1);
            // Once Space is released, a fresh press of both keys gets through again.
            Assert.Equal((true, true), Reach(game));
        }

        [Fact]
        public void CommandQueueOnlyBlocksOnlyTheQueueView()
        {
            using var game = new TestGame();
            game.Plugin.BlockGameplayInput.Value = GameplayInputBlocking.CommandQueueOnly;
            Assert.Equal((false, false), Reach(game));
            game.Click("Views/Players");
            // CommandQueueOnly lets input through as soon as the Players view is shown.
            Assert.Equal((true, true), Reach(game));
        }

        [Fact]
        public void OffPassesInputAndReleasesHeldButtonsAtOnce()
        {
            using var game = new TestGame(player: false);
            game.Plugin.BlockGameplayInput.Value = GameplayInputBlocking.Off;
            // The player is added after the run starts, with Off already set, and only then is the
            // scoreboard opened.
            Host.StartRun();
            var player = Host.AddLocalPlayer();
            Host.Hold(KeyCode.Space);
            Host.Frames(1);
            Host.HoldScoreboard(player, true);
            Host.Frames(2);
            // With Off, a jump held before the scoreboard opened is still down while it is open.
            Assert.True(player.cachedBody.inputBank.jump.down);
            Host.Release(KeyCode.Space);
        }

        [Fact]
        public void PauseMenuAndClosedScoreboardKeepTheGameHandling()
        {
            using var game = new TestGame();
            game.Plugin.BlockGameplayInput.Value = GameplayInputBlocking.Off;
            Assert.Equal((true, true), Reach(game));
            Host.Press(KeyCode.Escape);
            Host.Frames(1);
            Assert.NotNull(game.Player.pauseScreenController);
            // Even with Off, an open pause menu blocks movement and jump.
            Assert.Equal((false, false), Reach(game));
            Host.Press(KeyCode.Escape);
            Host.Frames(1);
            Assert.Null(game.Player.pauseScreenController);

            game.Plugin.BlockGameplayInput.Value = GameplayInputBlocking.On;
            Assert.Equal((false, false), Reach(game));
            // With On but the scoreboard closed, input passes.
            Host.HoldScoreboard(game.Player, false);
            Host.Frames(1);
            Assert.Equal((true, true), Reach(game));
        }

        [Fact]
        public void PolicyTreatsUnknownSettingsAsBlocking()
        {
            // An undefined enum value such as 7 counts as blocking.
            Assert.True(MenuInputPolicy.BlocksView((GameplayInputBlocking)7, false));
            Assert.Equal(MenuInputMode.KeepNative, MenuInputPolicy.Resolve(true, GameplayInputBlocking.On, true, true));
            Assert.Equal(MenuInputMode.Allow, MenuInputPolicy.Resolve(true, GameplayInputBlocking.CommandQueueOnly, false, false));
            // KeepNative leaves the game's UI focus value as it was, while Allow clears it to
            // false.
            Assert.True(MenuInputPolicy.GameplayUiFocused(true, MenuInputMode.KeepNative));
            Assert.False(MenuInputPolicy.GameplayUiFocused(true, MenuInputMode.Allow));
        }
    }
}
