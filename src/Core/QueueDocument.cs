/*
 * A serializable snapshot of a queue and its repeated tiers, plus QueuePreset, which names one.
 * Decode checks the version and nulls, then replays the data into a throwaway QueueState. Any rule
 * QueueState.Replace enforces therefore also rejects decoded documents. Apply and ApplyGroups copy
 * the snapshot into a live state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CommandQueueRemastered.Core {
public sealed class QueueDocument {
	public int Version { get; set; } = 1;
	public List<QueueEntry> Queue { get; set; } = new List<QueueEntry>();
	public List<string> RepeatedTiers { get; set; } = new List<string>();
	public static QueueDocument Capture(QueueState state) => new QueueDocument {
		Queue = state.Snapshot(),
		RepeatedTiers = new List<string>(state.RepeatedTiers)
	};
	public static QueueDocument Decode(string json) {
		QueueDocument document = JsonStorage.Decode<QueueDocument>(json);
		if (document == null || document.Version != 1 || document.Queue == null || document.RepeatedTiers == null)
			throw new InvalidDataException("Unsupported or incomplete queue document.");
		new QueueState(null).Replace(document.Queue, document.RepeatedTiers);
		return document;
	}
	public string Encode() => JsonStorage.Encode(this);
	public void Apply(QueueState state) => state.Replace(Queue, RepeatedTiers);
	public void ApplyGroups(QueueState state, Func<string, string> pickupGroup, Func<string, string> repeatGroup) =>
		state.ReplaceGroups(Queue, RepeatedTiers, pickupGroup, repeatGroup);
}

public sealed class QueuePreset {
	/// <summary>
	/// Each new preset gets a GUID in "N" format: 32 hex digits, no hyphens.
	/// </summary>
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public string Name { get; set; }
	public QueueDocument Document { get; set; }
}
}
