/*
 * Tests presets through clicks on the queue panel and through the
 * commandQueueRemastered.presets.json file in the config folder. The tests cover saving, listing
 * with per-tier totals, loading, previewing, renaming, deleting, drag reordering that persists
 * across a restart, read failures and the one-time legacy import. Save fills the name field and
 * presses Save / Rename. When a row is selected, that same press renames it.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace CommandQueueRemastered.Tests
{
    public class PresetTests
    {
        private const string Rows = "Presets/Viewport/Content";

        private static string PresetFile(TestGame game) => Path.Combine(game.ConfigFolder, "commandQueueRemastered.presets.json");

        /// <summary>
        /// The same button saves a new preset or, after Rename has filled the field with a selected
        /// preset's name, renames that preset in place.
        /// </summary>
        private static void Save(TestGame game, string name)
        {
            game.Click("Queue panel/Preset input/Preset name");
            Host.Type(name);
            game.Click("Queue panel/Preset input/Save / Rename");
        }

        /// <summary>
        /// Skips inactive rows and strips the 7-character "Preset " prefix from each row name, so
        /// "Preset Run A" becomes "Run A".
        /// </summary>
        private static string[] RowNames(TestGame game) => game.Find("Queue panel/" + Rows).transform.Cast<Transform>()
            .Where(row => row.gameObject.activeSelf && row.name.StartsWith("Preset ")).Select(row => row.name.Substring(7)).ToArray();

        [Fact]
        public void SaveListsTotalsWritesTheFileAndRefusesAnEmptyName()
        {
            using var game = new TestGame();
            game.Enqueue("WhiteItem1", 2);
            game.Enqueue("GreenItem1");
            game.Plugin.Queue.ToggleRepeat("Tier1");
            // A name that is only spaces is refused and no file is written.
            Save(game, "  ");
            Assert.Contains("Enter a preset name", game.Log);
            Assert.False(File.Exists(PresetFile(game)));

            Save(game, "Run A");
            Assert.Equal(new[] { "Run A" }, RowNames(game));
            // The row shows the name inside noparse, then per-tier totals: 2 whites, 1 green,
            // Total 3.
            Assert.Equal("<noparse>Run A</noparse>\n<size=13><color=#E8E8E8>2</color>  <color=#77FF17>1</color>  Total 3</size>",
                game.Label("Queue panel/" + Rows + "/Preset Run A"));
            Assert.Contains("Tier1", File.ReadAllText(PresetFile(game)));
            Save(game, "Run B");
            // The second save leaves a .bak copy of the previous file.
            Assert.True(File.Exists(PresetFile(game) + ".bak"));
            Assert.Equal(new[] { "Run A", "Run B" }, game.Plugin.Presets.Presets.Select(preset => preset.Name));
        }

        [Fact]
        public void SelectedRowLoadsPreviewsRenamesAndDeletes()
        {
            // Greens refers to RemovedItem, which the item catalog does not know. Its Tier2 repeat
            // flag is stored in the file.
            using var game = new TestGame(beforeLoad: folder => File.WriteAllText(Path.Combine(folder, "commandQueueRemastered.presets.json"),
                "{\"Version\":1,\"LegacyImportCompleted\":true,\"Presets\":[" +
                "{\"Id\":\"a\",\"Name\":\"Whites\",\"Document\":{\"Version\":1,\"Queue\":[{\"Pickup\":\"ItemIndex.WhiteItem1\",\"Count\":2}],\"RepeatedTiers\":[]}}," +
                "{\"Id\":\"b\",\"Name\":\"Greens\",\"Document\":{\"Version\":1,\"Queue\":[{\"Pickup\":\"ItemIndex.GreenItem1\",\"Count\":3},{\"Pickup\":\"ItemIndex.RemovedItem\",\"Count\":1}],\"RepeatedTiers\":[\"Tier2\"]}}]}"));
            game.Enqueue("WhiteItem3");
            game.Enqueue("RedItem1");
            // With no row selected, Load and Delete change neither the queue nor the preset list.
            game.Click("Queue panel/Selected preset actions/Load");
            game.Click("Queue panel/Selected preset actions/Delete");
            Assert.Equal("WhiteItem3*1,RedItem1*1", game.Queue);
            Assert.Equal(2, game.Plugin.Presets.Presets.Count);

            game.Click("Queue panel/" + Rows + "/Preset Whites");
            game.Click("Queue panel/Selected preset actions/Load");
            // After loading Whites, WhiteItem3 is gone, RedItem1 stays, and the preset's
            // WhiteItem1*2 follows it.
            Assert.Equal("RedItem1*1,WhiteItem1*2", game.Queue);

            game.Click("Queue panel/Selected preset actions/Preview");
            var preview = game.Find("Queue panel/Preset preview/Viewport/Content");
            Assert.Equal("Whites", game.Label("Queue panel/Preview header").Replace("<noparse>", "").Replace("</noparse>", ""));
            Host.PointAt(Host.Find(preview, "Preview item ItemIndex.WhiteItem1"));
            Assert.StartsWith("<b>WhiteItem1</b>", game.Label("Queue panel/Description"));
            // Clicking another row while the preview is open switches the preview to that preset.
            game.Click("Queue panel/" + Rows + "/Preset Greens");
            Assert.NotNull(Host.Find(preview, "Preview item ItemIndex.GreenItem1"));
            // The unknown RemovedItem still gets a tile, and its last label shows "?".
            Assert.Equal("?", Host.Find(preview, "Preview item ItemIndex.RemovedItem").GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Last().text);
            game.Click("Queue panel/Preview header/Close");
            Assert.False(game.Find("Queue panel/Preset preview").activeSelf);

            game.Click("Queue panel/Selected preset actions/Rename");
            // Rename fills the name field with the selected preset's current name.
            Assert.Equal("Greens", game.Find("Queue panel/Preset input/Preset name").GetComponent<TMPro.TMP_InputField>().text);
            Save(game, "Green stack");
            // The renamed preset keeps its position in the list.
            Assert.Equal(new[] { "Whites", "Green stack" }, RowNames(game));
            game.Click("Queue panel/" + Rows + "/Preset Whites");
            game.Click("Queue panel/Selected preset actions/Delete");
            Assert.Equal(new[] { "Green stack" }, RowNames(game));
            Assert.DoesNotContain("Whites", File.ReadAllText(PresetFile(game)));
        }

        [Fact]
        public void DraggedRowsReorderAndTheOrderIsReadBackAtTheNextLoad()
        {
            using var game = new TestGame();
            foreach (var name in new[] { "One", "Two", "Three" }) Save(game, name);
            var last = (RectTransform)game.Find("Queue panel/" + Rows + "/Preset Three").transform;
            var below = Host.ScreenPoint(last.gameObject);
            // Dropping a third of a row's height below the centre of the last row moves One to the
            // end.
            Host.Drag(Host.ScreenPoint(game.Find("Queue panel/" + Rows + "/Preset One")), new Vector2(below.x, below.y - last.rect.height / 3));
            Host.Wait(.3f);
            Assert.Equal(new[] { "Two", "Three", "One" }, RowNames(game));

            // Restarting reads the file again. The order survives because it was written there.
            game.Start();
            Assert.Equal(new[] { "Two", "Three", "One" }, RowNames(game));
        }

        [Fact]
        public void UnreadablePresetFileIsKeptAndWritesStayOff()
        {
            using var game = new TestGame(beforeLoad: folder => File.WriteAllText(Path.Combine(folder, "commandQueueRemastered.presets.json"), "{broken"));
            Assert.Contains("Preset file could not be loaded; existing file retained", game.Log);
            game.Plugin.Presets.Add("Made elsewhere", game.Plugin.Queue);
            File.WriteAllText(PresetFile(game), "{broken");
            game.Click("Queue panel/Groups/Green");
            Save(game, "Mine");
            game.Click("Queue panel/" + Rows + "/Preset Made elsewhere");
            game.Click("Queue panel/Selected preset actions/Delete");
            // Two writes are attempted after the failed read, Save "Mine" and Delete, and each is
            // logged as refused. The file keeps its broken content.
            Assert.Equal(2, game.Log.Split('\n').Count(line => line.Contains("Preset writes are disabled after a read failure")));
            Assert.Equal("{broken", File.ReadAllText(PresetFile(game)));
        }

        [Fact]
        public void LegacyPresetsAreImportedOnceAndABadLineImportsNothing()
        {
            const string legacy = "commandQueueSaves.json";
            // A legacy line holds an id, a name, comma-separated entries and a final field,
            // separated by bars. The trailing comma leaves an empty entry, which is skipped.
            using var game = new TestGame(player: false, beforeLoad: folder => File.WriteAllLines(Path.Combine(folder, legacy),
                new[] { "1|Old whites|ItemIndex.WhiteItem1*1200,ItemIndex.GreenItem2*3,|5", "2|Old reds|ItemIndex.RedItem1*1|6" }));
            Assert.Equal(new[] { "Old whites", "Old reds" }, game.Plugin.Presets.Presets.Select(preset => preset.Name));
            // 1200 WhiteItem1 arrive as two entries of 999 and 201, followed by GreenItem2*3.
            Assert.Equal(new[] { 999, 201, 3 }, game.Plugin.Presets.Presets[0].Document.Queue.Select(entry => entry.Count));
            // A second start does not import again, and the legacy file is left in place.
            game.Start(player: false);
            Assert.Equal(2, game.Plugin.Presets.Presets.Count);
            Assert.True(File.Exists(Path.Combine(game.ConfigFolder, legacy)));

            File.Delete(PresetFile(game));
            // The second line lacks the ItemIndex. prefix. That one bad line cancels the whole
            // import, so even "Good" is dropped.
            File.WriteAllLines(Path.Combine(game.ConfigFolder, legacy), new[] { "1|Good|ItemIndex.WhiteItem1*1|5", "2|Bad|WhiteItem1*1|6" });
            game.Start(player: false);
            Assert.Contains("Legacy preset import failed; no presets imported", game.Log);
            Assert.Empty(game.Plugin.Presets.Presets);
        }
    }
}
