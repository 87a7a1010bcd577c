/*
 * Keeps the preset list in a JSON file and in memory. Load accepts either a bare preset array or a
 * version-1 PresetFile, and validates every preset before replacing anything. Every change goes
 * through Commit. Commit edits a deep copy, writes it to a temp file, swaps that file in, and only
 * then updates the in-memory list, so a failure leaves memory unchanged. The legacy import runs
 * once, recorded by a flag saved in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CommandQueueRemastered.Core {
public sealed class PresetFile {
	public int Version { get; set; }
	public List<QueuePreset> Presets { get; set; }
	public bool LegacyImportCompleted { get; set; }
}

public sealed class PresetStore {
	private readonly string path;
	private bool legacyImportCompleted;
	private List<QueuePreset> presets = new List<QueuePreset>();
	public IReadOnlyList<QueuePreset> Presets => presets;
	public PresetStore(string path) { this.path = path; }
	public void Load() {
		if (!File.Exists(path)) return;
		string json = File.ReadAllText(path);
		bool completed = false;
		List<QueuePreset> decoded;
		// A leading '[' marks a bare array, which carries no import flag, so completed stays
		// false.
		if (json.TrimStart().StartsWith("[", StringComparison.Ordinal))
			decoded = JsonStorage.Decode<List<QueuePreset>>(json);
		else {
			PresetFile file = JsonStorage.Decode<PresetFile>(json);
			if (file == null || file.Version != 1) throw new InvalidDataException("Unsupported preset file.");
			decoded = file.Presets;
			completed = file.LegacyImportCompleted;
		}
		if (decoded == null) throw new InvalidDataException("Missing preset list.");
		HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (QueuePreset preset in decoded) {
			if (preset == null || string.IsNullOrWhiteSpace(preset.Id) || !ids.Add(preset.Id) ||
					string.IsNullOrWhiteSpace(preset.Name) || preset.Document == null)
				throw new InvalidDataException("Invalid preset metadata.");
			// Each document is round-tripped through QueueDocument.Decode to validate it. Fields
			// are assigned only after every preset passes.
			QueueDocument.Decode(preset.Document.Encode());
		}
		presets = decoded;
		legacyImportCompleted = completed;
	}
	public int ImportLegacy(string sourcePath) {
		// The import is skipped once done or when the source file is missing. The flag is saved in
		// the same write as the imported presets.
		if (legacyImportCompleted || !File.Exists(sourcePath)) return 0;
		List<QueuePreset> imported = LegacyPresetImporter.Parse(File.ReadAllLines(sourcePath));
		Commit(list => list.AddRange(imported), true);
		return imported.Count;
	}
	public void Add(string name, QueueState state) {
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a preset name.");
		Commit(list => list.Add(new QueuePreset { Name = name.Trim(), Document = QueueDocument.Capture(state) }));
	}
	public void Rename(string id, string name) {
		if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a preset name.");
		Commit(list => list.Find(preset => preset.Id == id).Name = name.Trim());
	}
	public void Delete(string id) => Commit(list => list.RemoveAll(preset => preset.Id == id));
	/// <summary>
	/// Boundaries are the gaps between items, from 0 to Count. With A,B,C, moving B (source 1) to
	/// boundary 1 or 2 changes nothing. Boundary 3 removes B and inserts it at index 2, giving
	/// A,C,B.
	/// </summary>
	public void MoveToBoundary(string id, int boundary) {
		int source = presets.FindIndex(preset => preset.Id == id);
		if (source < 0)
			throw new ArgumentException("Unknown preset.", nameof(id));
		if (boundary < 0 || boundary > presets.Count)
			throw new ArgumentOutOfRangeException(nameof(boundary));
		if (boundary == source || boundary == source + 1) return;
		Commit(list => {
			QueuePreset preset = list[source];
			list.RemoveAt(source);
			list.Insert(boundary > source ? boundary - 1 : boundary, preset);
		});
	}
	private void Commit(Action<List<QueuePreset>> change, bool completeLegacyImport = false) {
		// An encode/decode round-trip makes a deep copy. A failing change or write then never
		// touches the current presets.
		List<QueuePreset> candidate = JsonStorage.Decode<List<QueuePreset>>(JsonStorage.Encode(presets));
		change(candidate);
		string temp = path + ".tmp";
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		bool migrationCompleted = legacyImportCompleted || completeLegacyImport;
		File.WriteAllText(temp, JsonStorage.Encode(new PresetFile {
			Version = 1,
			Presets = candidate,
			LegacyImportCompleted = migrationCompleted
		}));
		// File.Replace keeps the previous file as a .bak copy. Move is used only when no file
		// exists yet.
		if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
		else File.Move(temp, path);
		presets = candidate;
		legacyImportCompleted = migrationCompleted;
	}
}
}
