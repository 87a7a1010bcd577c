/*
 * Chooses which offered command option to pick from the player's queue, and finds the queue entry
 * that applies to a set of options. An option counts only when it is Available, matches the source
 * tier and its pickup is not paused. The "exclusive essence" case is when every option is the same
 * exclusive pickup. Here the queue's matching entry is used, or any eligible option under
 * Automatic behaviour. Otherwise the head queue entry for the tier decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommandQueueRemastered.Core {
public sealed class CommandOption {
	public string Pickup { get; }
	public string Tier { get; }
	public bool Available { get; }
	public CommandOption(string pickup, string tier, bool available) { Pickup = pickup; Tier = tier; Available = available; }
}

public static class CommandSelection {
	/// <summary>
	/// Returns an index into options, or -1 when nothing should be chosen automatically.
	/// </summary>
	public static int FindOption(QueueState queue, IReadOnlyList<CommandOption> options,
			string sourceTier, Func<string, string> tierOf, Func<string, bool> isExclusive = null,
			ExclusiveItemBehavior exclusiveBehavior = ExclusiveItemBehavior.Default) {
		if (sourceTier == null) {
			// A null tier is inferred only when exactly one distinct tier appears. For example,
			// options in "Tier1","Tier1" give Tier1, while "Tier1","Tier2" give two tiers and
			// return -1. Take(2) stops scanning once a second tier is seen.
			string[] tiers = options.Where(option => option.Pickup != null && option.Tier != null)
				.Select(option => option.Tier).Distinct(StringComparer.Ordinal).Take(2).ToArray();
			if (tiers.Length != 1) return -1;
			sourceTier = tiers[0];
		}
		if (IsExclusiveEssence(options, isExclusive)) {
			for (int i = 0; i < options.Count; i++) {
				CommandOption option = options[i];
				// Under Automatic the first eligible option is taken even when it isn't queued.
				// Otherwise it must be present in the queue.
				if (option.Available && option.Tier == sourceTier && !queue.IsPickupPaused(option.Pickup) &&
						(exclusiveBehavior == ExclusiveItemBehavior.Automatic ||
						queue.FindPickup(option.Pickup, option.Tier, false) >= 0))
					return i;
			}
			return -1;
		}
		// resetRepeatCycle is false, so choosing a selection here doesn't reset the queue's repeat
		// cycle.
		int entry = FindQueueEntry(queue, options, sourceTier, tierOf, isExclusive, false);
		if (entry < 0 || queue.IsPickupPaused(queue.Entries[entry].Pickup)) return -1;
		for (int i = 0; i < options.Count; i++)
			if (options[i].Available && options[i].Tier == sourceTier && options[i].Pickup == queue.Entries[entry].Pickup)
				return i;
		return -1;
	}

	public static int FindQueueEntry(QueueState queue, IReadOnlyList<CommandOption> options,
			string tier, Func<string, string> tierOf, Func<string, bool> isExclusive = null,
			bool resetRepeatCycle = false) {
		if (IsExclusiveEssence(options, isExclusive))
			return queue.FindPickup(options[0].Pickup, tier, resetRepeatCycle);
		// The filter skips a queued exclusive pickup unless it is among the offered options.
		// Non-exclusive pickups always pass.
		return queue.FindHead(tier, tierOf, resetRepeatCycle,
			pickup => isExclusive == null || !isExclusive(pickup) || options.Any(option => option.Pickup == pickup));
	}

	/// <summary>
	/// True only for a non-empty list whose first pickup is non-null, exclusive, and equal to every
	/// other option's pickup.
	/// </summary>
	public static bool IsExclusiveEssence(IReadOnlyList<CommandOption> options, Func<string, bool> isExclusive) =>
		isExclusive != null && options.Count > 0 && options[0].Pickup is {} first && isExclusive(first) &&
		options.All(option => option.Pickup == first);
}
}
