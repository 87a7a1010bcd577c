/*
 * Parses the legacy preset text format, one preset per nonblank line, into QueuePreset objects. On
 * the first malformed line it throws InvalidDataException with the 1-based line number. A line has
 * four pipe-separated fields: an id that must be unique, a name, comma-separated entries, and a
 * field that must parse as a long. The id and that last field are only checked. Each preset gets a
 * fresh Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CommandQueueRemastered.Core {
public static class LegacyPresetImporter {
	public static List<QueuePreset> Parse(IEnumerable<string> lines) {
		List<QueuePreset> presets = new List<QueuePreset>();
		HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
		int lineNumber = 0;
		foreach (string line in lines) {
			lineNumber++;
			if (string.IsNullOrWhiteSpace(line)) continue;
			string[] parts = line.Split('|');
			if (parts.Length != 4 || string.IsNullOrWhiteSpace(parts[0]) || !ids.Add(parts[0]) ||
					string.IsNullOrWhiteSpace(parts[1]) || !long.TryParse(parts[3], NumberStyles.Integer,
					CultureInfo.InvariantCulture, out _))
				throw new InvalidDataException("Invalid legacy preset metadata at line " + lineNumber + ".");
			QueueDocument document = new QueueDocument();
			string[] entries = parts[2].Split(',');
			for (int i = 0; i < entries.Length; i++) {
				// A single trailing comma is allowed. "ItemIndex.A*2," splits into a final empty
				// string, which is skipped, while an empty entry elsewhere throws.
				if (i == entries.Length - 1 && entries[i].Length == 0) continue;
				string[] value = entries[i].Split('*');
				// An entry must be "ItemIndex." plus a non-empty suffix, then "*", then a positive
				// count. NumberStyles.None allows only digits, with no sign or spaces.
				if (value.Length != 2 || !value[0].StartsWith("ItemIndex.", StringComparison.Ordinal) ||
						value[0].Length == "ItemIndex.".Length ||
						!int.TryParse(value[1], NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count <= 0)
					throw new InvalidDataException("Invalid legacy queue entry at line " + lineNumber + ".");
				// Counts above the per-entry cap are split. A count of 2*MaxCount+1 becomes
				// entries of MaxCount, MaxCount and 1.
				while (count > 0) {
					int next = Math.Min(count, QueueState.MaxCount);
					document.Queue.Add(new QueueEntry(value[0], next));
					count -= next;
				}
			}
			// The document is round-tripped through Decode only to run its validation, which
			// throws on an invalid queue. The result is discarded.
			QueueDocument.Decode(document.Encode());
			presets.Add(new QueuePreset { Name = parts[1], Document = document });
		}
		return presets;
	}
}
}
