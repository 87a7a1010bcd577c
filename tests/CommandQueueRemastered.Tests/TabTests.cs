/*
 * Drives the scoreboard's queue tab through Host pointer and key helpers. It covers switching
 * between the Players and Command Queue views, the available-items grid per group with owned
 * counts, click and drag editing with Shift and Control modifiers, Repeat, Pause and the clear
 * actions, descriptions on hover and on the wheel, and live menu and item scaling. game.Find,
 * game.Tile and game.Tiles locate panel objects by path, and each action is followed by a wait or
 * a frame before the queue string or layout is checked.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Button = UnityEngine.EventSystems.PointerEventData.InputButton;

namespace CommandQueueRemastered.Tests
{
    public class TabTests
    {
        [Fact]
        public void ViewsSwitchBetweenPlayersAndQueueAndRestoreOnRelease()
        {
            using var game = new TestGame();
            var rows = Host.Find(game.Scoreboard, "PlayerStrip1").GetComponent<Image>();
            var blur = Host.Find(game.Scoreboard, "BlurPanel").GetComponent<Image>();
            Assert.True(game.Find("Queue panel").activeSelf);
            // The queue view hides the player strip images but keeps the blur, and opens one
            // cursor.
            Assert.False(rows.enabled);
            Assert.True(blur.enabled);
            Assert.Equal(1, game.Player.eventSystem.cursorOpenerCount);

            game.Click("Views/Players");
            Assert.False(game.Find("Queue panel").activeSelf);
            Assert.True(rows.enabled);
            game.Click("Views/Command Queue");
            Assert.False(rows.enabled);

            // Releasing the scoreboard restores the player rows and drops the cursor opener count
            // back to 0 within two frames.
            Host.HoldScoreboard(game.Player, false);
            Host.Frames(2);
            Assert.True(rows.enabled);
            Assert.Equal(0, game.Player.eventSystem.cursorOpenerCount);
        }

        [Fact]
        public void GroupsListTheirAvailableItemsWithCountsAndIcons()
        {
            using var game = new TestGame();
            game.Player.cachedMaster.inventory.GiveItem(RoR2.ItemCatalog.Find("WhiteItem2").itemIndex, 2);
            Host.Wait(.5f);
            var tiles = game.Tiles("Queue panel/Available items");
            // Nineteen of twenty white items are in the run; the hidden one never shows.
            Assert.Equal(19, tiles.Length);
            Assert.DoesNotContain(tiles, tile => tile.name is "Item WhiteItem20" or "Item HiddenItem");
            Assert.All(tiles, tile => Assert.NotNull(Host.Find(tile, "Icon").GetComponent<Image>().sprite));
            var owned = game.Tile("Queue panel/Available items", "WhiteItem2").GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            var none = game.Tile("Queue panel/Available items", "WhiteItem1").GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            // The owned count shows in white. An item not owned shows ×0 in gray.
            Assert.Equal(("×2", Color.white), (owned.text, owned.color));
            Assert.Equal(("×0", Color.gray), (none.text, none.color));

            game.Click("Queue panel/Groups/Void");
            Assert.Equal(new[] { "Item VoidWhiteItem1", "Item VoidWhiteItem2", "Item VoidGreenItem1", "Item VoidRedItem1", "Item VoidMegaCrabItem" },
                game.Tiles("Queue panel/Available items").Select(tile => tile.name));

            // With White disabled, the panel shows the Green group's items, and the disabled Void
            // tab is hidden.
            game.Plugin.GroupOptions["Void"].Value = false;
            game.Plugin.GroupOptions["White"].Value = false;
            Host.Wait(.5f);
            Assert.False(game.Find("Queue panel/Groups/Void").activeSelf);
            Assert.True(game.Find("Queue panel/Groups/Green").activeSelf);
            Assert.Equal(new[] { "Item GreenItem1", "Item GreenItem2", "Item GreenItem3" }, game.Tiles("Queue panel/Available items").Select(tile => tile.name));
        }

        [Fact]
        public void ClicksQueueAddAndRemoveWithModifiers()
        {
            using var game = new TestGame();
            const string available = "Queue panel/Available items", queued = "Queue panel/Queued items";
            void Click(string grid, string item, Button button = Button.Left, KeyCode modifier = KeyCode.None)
            {
                Host.Hold(modifier);
                Host.Click(game.Tile(grid, item), button);
                Host.Release(modifier);
                Host.Wait(.3f);
            }
            // Plain left click appends one. Shift appends a stack of 10. Control puts one at the
            // front, so WhiteItem3*1 comes first.
            Click(available, "WhiteItem1");
            Click(available, "WhiteItem2", modifier: KeyCode.LeftShift);
            Click(available, "WhiteItem3", modifier: KeyCode.LeftControl);
            Assert.Equal("WhiteItem3*1,WhiteItem1*1,WhiteItem2*10", game.Queue);
            // On queued tiles, left adds 1 to 2 and Shift adds 10 to 12. Control on WhiteItem2
            // puts a new WhiteItem2*1 at the front.
            Click(queued, "WhiteItem1");
            Click(queued, "WhiteItem1", modifier: KeyCode.RightShift);
            Click(queued, "WhiteItem2", modifier: KeyCode.RightControl);
            Assert.Equal("WhiteItem2*1,WhiteItem3*1,WhiteItem1*12,WhiteItem2*10", game.Queue);
            // Right click removes one, which removes WhiteItem3 entirely. Right with Shift removes
            // 10, taking 12 down to 2.
            Click(queued, "WhiteItem3", Button.Right);
            Click(queued, "WhiteItem1", Button.Right, KeyCode.LeftShift);
            Assert.Equal("WhiteItem2*1,WhiteItem1*2,WhiteItem2*10", game.Queue);
            // A right press that moves a little before release is still a right click, not a drag.
            var tile = Host.ScreenPoint(game.Tile(queued, "WhiteItem1"));
            Host.PressPointer(tile, Button.Right);
            Host.PointAt(tile + new Vector2(12, 0));
            Host.ReleasePointer();
            Host.Wait(.3f);
            Assert.Equal("WhiteItem2*1,WhiteItem1*1,WhiteItem2*10", game.Queue);
            // Right with Control removes the whole WhiteItem1 stack. The two WhiteItem2 stacks it
            // separated then merge into 11.
            Click(queued, "WhiteItem1", Button.Right, KeyCode.LeftControl);
            Assert.Equal("WhiteItem2*11", game.Queue);

            // 11 + 985 = 996. Each Shift click would add 10 and reach 1006, above 999, which is
            // the count the legacy import capped an entry at. Both clicks fail, each failure is
            // logged, and the queue keeps 996.
            game.Plugin.Queue.Increase(0, 985);
            Host.Wait(.3f);
            Click(queued, "WhiteItem2", modifier: KeyCode.LeftShift);
            Click(available, "WhiteItem2", modifier: KeyCode.LeftShift);
            Assert.Equal("WhiteItem2*996", game.Queue);
            Assert.Equal(2, game.Log.Split('\n').Count(line => line.Contains("Scoreboard queue action failed")));
        }

        [Fact]
        public void DragMovesStacksToTheGapUnderThePointer()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 4);
            game.Enqueue("GreenItem1");
            game.Enqueue("WhiteItem2");
            game.Enqueue("WhiteItem3");
            Host.Wait(.3f);
            const string queued = "Queue panel/Queued items";
            // A side of +1 or -1 points a quarter of the tile's width right or left of its centre,
            // so the drop lands in the gap after or before that tile.
            Vector2 Edge(string item, float side)
            {
                var rect = (RectTransform)game.Tile(queued, item).transform;
                var center = Host.ScreenPoint(rect.gameObject);
                return new Vector2(center.x + side * rect.rect.width / 4, center.y);
            }
            void Drag(string item, Vector2 to, KeyCode modifier = KeyCode.None)
            {
                Host.Hold(modifier);
                Host.Drag(Host.ScreenPoint(game.Tile(queued, item)), to);
                Host.Release(modifier);
                Host.Wait(.3f);
            }
            // A Shift drag moves two of the four WhiteItem1 to the gap after WhiteItem3. The rest
            // stay at the front, and GreenItem1 ends up last.
            Drag("WhiteItem1", Edge("WhiteItem3", 1), KeyCode.LeftShift);
            Assert.Equal("WhiteItem1*2,WhiteItem2*1,WhiteItem3*1,WhiteItem1*2,GreenItem1*1", game.Queue);
            Drag("WhiteItem3", Edge("WhiteItem2", -1));
            Assert.Equal("WhiteItem1*2,WhiteItem3*1,WhiteItem2*1,WhiteItem1*2,GreenItem1*1", game.Queue);
            // A Control drag of the single WhiteItem2 to the gap before WhiteItem3 restores W2
            // ahead of W3.
            Drag("WhiteItem2", Edge("WhiteItem3", -1), KeyCode.LeftControl);
            Assert.Equal("WhiteItem1*2,WhiteItem2*1,WhiteItem3*1,WhiteItem1*2,GreenItem1*1", game.Queue);

            // Dropping outside the queued grid, or pressing Escape during a drag, leaves the order
            // unchanged. Escape here opens no pause menu.
            Drag("WhiteItem3", Host.ScreenPoint(game.Find("Queue panel/Description")));
            Host.PressPointer(Host.ScreenPoint(game.Tile(queued, "WhiteItem3")));
            Host.PointAt(Edge("WhiteItem2", -1));
            Host.Press(KeyCode.Escape);
            Host.Frames(1);
            Host.ReleasePointer();
            Assert.Equal("WhiteItem1*2,WhiteItem2*1,WhiteItem3*1,WhiteItem1*2,GreenItem1*1", game.Queue);
            Assert.Null(game.Player.pauseScreenController);
        }

        [Fact]
        public void RepeatPauseAndClearActOnTheGroup()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 2);
            game.Enqueue("GreenItem1");
            game.Click("Queue panel/Queue actions/Repeat");
            Assert.Equal("Repeat: on", game.Label("Queue panel/Queue actions/Repeat"));
            Assert.True(game.Plugin.Queue.IsRepeated("Tier1"));
            game.Click("Queue panel/Queue actions/Pause");
            Assert.True(game.Plugin.Queue.IsGroupPaused("White"));
            // A paused group shows the Pause button in this amber colour.
            Assert.Equal(new Color(0.72f, 0.46f, 0.08f, 1), game.Find("Queue panel/Queue actions/Pause").GetComponent<Image>().color);
            // Clear group removes only the white entries. The Tier1 repeat flag survives the
            // clear.
            game.Click("Queue panel/Queue actions/Clear group");
            Assert.Equal("GreenItem1*1", game.Queue);
            Assert.True(game.Plugin.Queue.IsRepeated("Tier1"));

            var confirmation = game.Find("Clear all confirmation");
            game.Click("Queue panel/Queue actions/Clear all");
            Assert.True(confirmation.activeSelf);
            game.Click("Clear all confirmation/Confirmation/Cancel");
            Assert.False(confirmation.activeSelf);
            game.Click("Queue panel/Queue actions/Clear all");
            // Escape closes the confirmation, clears nothing and does not open the pause menu.
            Host.Press(KeyCode.Escape);
            Host.Frames(1);
            Assert.False(confirmation.activeSelf);
            Assert.Null(game.Player.pauseScreenController);
            Assert.Equal("GreenItem1*1", game.Queue);
            game.Click("Queue panel/Queue actions/Clear all");
            game.Click("Clear all confirmation/Confirmation/Clear all");
            Assert.Equal("", game.Queue);
        }

        [Fact]
        public void DescriptionsFollowHoverAndTheWheel()
        {
            using var game = new TestGame();
            var text = game.Find("Queue panel/Description/Viewport/Content/Text").GetComponent<TMPro.TextMeshProUGUI>();
            var description = game.Find("Queue panel/Description").GetComponent<ScrollRect>();
            var grid = game.Find("Queue panel/Available items").GetComponent<ScrollRect>();
            // Item scale 2 makes the grid tall enough to scroll.
            game.Plugin.ItemScale.Value = 2;
            Host.Wait(.3f);

            Host.PointAt(game.Tile("Queue panel/Available items", "WhiteItem1"));
            Assert.Equal("<b>WhiteItem1</b>\n<style=cIsUtility>WhiteItem1</style> does its work (+1 per stack).", text.text);
            // Over WhiteItem1 the wheel scrolls the item grid, and the description stays at the
            // top (1).
            Host.Scroll(Host.ScreenPoint(game.Tile("Queue panel/Available items", "WhiteItem1")), -1);
            Assert.Equal(1, description.verticalNormalizedPosition);
            Assert.True(grid.verticalNormalizedPosition < 1);

            game.Click("Queue panel/Groups/Red");
            // For RedItem1 the wheel moves the description instead.
            Host.Scroll(Host.ScreenPoint(game.Tile("Queue panel/Available items", "RedItem1")), -1);
            Assert.StartsWith("<b>RedItem1</b>", text.text);
            Assert.True(description.verticalNormalizedPosition < 1);

            game.Click("Queue panel/Groups/Green");
            Host.PointAt(game.Tile("Queue panel/Available items", "GreenItem3"));
            // GreenItem3 shows its name followed by its pickup text.
            Assert.Equal("<b>GreenItem3</b>\nPickup text of GreenItem3.", text.text);
        }

        [Fact]
        public void ScalesApplyWhileRunning()
        {
            using var game = new TestGame();
            game.Plugin.MenuScale.Value = 2;
            Host.Wait(.3f);
            // A menu scale of 2 is applied as 1060/720, about 1.472.
            Assert.Equal(1060f / 720, game.Tab.transform.localScale.x, 3);
            game.Plugin.MenuScale.Value = .5f;
            Host.Frames(1);
            // The value 0.5 is applied as given, within one frame.
            Assert.Equal(.5f, game.Tab.transform.localScale.x);

            var columns = game.Find("Queue panel/Available items/Viewport/Content").GetComponent<GridLayoutGroup>().constraintCount;
            game.Plugin.ItemScale.Value = 2;
            Host.Wait(.3f);
            // Item scale 2 gives tiles 102.4 wide and fewer grid columns than before.
            Assert.Equal(102.4f, ((RectTransform)game.Tiles("Queue panel/Available items")[0].transform).rect.width, 3);
            Assert.True(game.Find("Queue panel/Available items/Viewport/Content").GetComponent<GridLayoutGroup>().constraintCount < columns);
        }
    }
}
