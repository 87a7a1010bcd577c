/*
 * Keeps an ordered queue of pickup rows with stack counts capped at MaxCount, plus the repeated
 * tiers and paused groups, and raises Changed after each edit. The groupOf function given at
 * construction decides which rows Enqueue stacks onto and where it inserts, and which rows
 * Normalize merges after removals, moves, consumes and group imports. FindHead and FindPickup
 * choose a row and Consume records its use. With rotation off, a repeated tier's stacks stay in
 * place and repeatProgress counts the items taken from each, and NotifyChanged clears that count
 * after every edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommandQueueRemastered.Core
{
    public sealed class QueueState
    {
        /// <summary>
        /// Upper bound for one row's count, enforced by Validate and by the merges in Enqueue and
        /// Normalize.
        /// </summary>
        public const int MaxCount = 999;
        private readonly List<QueueEntry> entries = new List<QueueEntry>();
        private readonly HashSet<string> repeatedTiers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Items already taken from each row while rotation is off for a repeated tier.
        /// </summary>
        private readonly Dictionary<QueueEntry, int> repeatProgress = new Dictionary<QueueEntry, int>();
        private bool rotateRepeatedItems = true;
        private readonly HashSet<string> pausedGroups = new HashSet<string>(StringComparer.Ordinal);
        private readonly Func<string, string> groupOf;
        /// <summary>
        /// The default puts every pickup in one group, so Enqueue only stacks onto the very last
        /// (or first) row of the whole queue.
        /// </summary>
        public QueueState(Func<string, string> groupOf = null) => this.groupOf = groupOf ?? (_ => "Queue");
        public IReadOnlyList<QueueEntry> Entries => entries;
        public IReadOnlyCollection<string> RepeatedTiers => repeatedTiers;
        /// <summary>
        /// A null group is never paused.
        /// </summary>
        public bool IsGroupPaused(string group) => group != null && pausedGroups.Contains(group);
        public bool IsPickupPaused(string pickup) => IsGroupPaused(groupOf(pickup));
        public void TogglePause(string group)
        {
            if (string.IsNullOrWhiteSpace(group)) throw new ArgumentException("Empty group name.", nameof(group));
            if (!pausedGroups.Remove(group)) pausedGroups.Add(group);
            // Raises Changed directly, so pausing leaves repeatProgress intact, unlike
            // NotifyChanged.
            Changed?.Invoke();
        }
        public bool RotateRepeatedItems
        {
            get => rotateRepeatedItems;
            // Assigning the current value does nothing; a real switch clears progress through
            // NotifyChanged.
            set { if (rotateRepeatedItems != value) { rotateRepeatedItems = value; NotifyChanged(); } }
        }
        private void NotifyChanged()
        {
            repeatProgress.Clear();
            Changed?.Invoke();
        }
        public event Action Changed;

        public void Enqueue(string pickup, int count = 1, bool atFront = false)
        {
            Validate(pickup, count);
            var group = groupOf(pickup);
            // existing is the first (atFront) or last row of this pickup's group; the same pickup
            // there is stacked onto, otherwise the new row goes just before that first row or just
            // after that last row, or at the queue end when the group has no rows.
            int existing = atFront
                ? entries.FindIndex(entry => groupOf(entry.Pickup) == group)
                : entries.FindLastIndex(entry => groupOf(entry.Pickup) == group);
            if (existing >= 0 && entries[existing].Pickup == pickup)
            {
                // 998 + 2 = 1000 exceeds MaxCount and throws before the row is touched; checked
                // turns int overflow into OverflowException.
                int total = checked(entries[existing].Count + count);
                if (total > MaxCount) throw new ArgumentOutOfRangeException(nameof(count), "Stack limit exceeded.");
                entries[existing].Count = total;
            }
            else entries.Insert(existing < 0 ? entries.Count : (existing + (atFront ? 0 : 1)), new QueueEntry(pickup, count));
            NotifyChanged();
        }

        public void Increase(int index, int count = 1)
        {
            int total = checked(entries[index].Count + count);
            // Throws when the new total passes MaxCount; no Normalize follows because no row order
            // changes.
            Validate(entries[index].Pickup, total);
            entries[index].Count = total;
            NotifyChanged();
        }

        public void Remove(int index, bool wholeStack) => RemoveQuantity(index, wholeStack ? entries[index].Count : 1);
        public void RemoveQuantity(int index, int count)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
            // Removing a row can leave two rows of one pickup next to each other in their group,
            // e.g. A(2),B(1),A(3) becomes A(5) once B goes.
            if (count >= entries[index].Count) entries.RemoveAt(index); else entries[index].Count -= count;
            Normalize();
            NotifyChanged();
        }

        public void Move(int from, int to, int count = 0)
        {
            // Moving down turns row index to into the boundary after it, e.g. from 1 to 3 gives
            // boundary 4, which becomes 3 after removal, so the row lands at index 3.
            if (from < 0 || from >= entries.Count || to < 0 || to >= entries.Count) throw new ArgumentOutOfRangeException(nameof(to));
            if (from == to) return;
            // Move over the current row in either direction; stacks are allocation counts, not enclosing groups.
            MoveToBoundary(from, to + (from < to ? 1 : 0), count);
        }

        public void MoveToBoundary(int from, int boundary, int count = 0)
        {
            if (from < 0 || from >= entries.Count || boundary < 0 || boundary > entries.Count) throw new ArgumentOutOfRangeException(nameof(boundary));
            // A count of 0 means the whole stack.
            int move = count == 0 ? entries[from].Count : count;
            if (move < 0 || move > entries[from].Count) throw new ArgumentOutOfRangeException(nameof(count));
            // Boundaries touching the row itself are no-ops, even for a partial count, so no split
            // happens.
            if (boundary == from || boundary == from + 1) return;

            var extracted = new QueueEntry(entries[from].Pickup, move);
            int target = boundary;
            // Removing the whole row shifts later indices left, so a boundary after it moves back
            // by one; a partial move splits the stack instead.
            if (move == entries[from].Count) { entries.RemoveAt(from); if (from < target) target--; }
            else entries[from].Count -= move;
            entries.Insert(target, extracted);
            Normalize();
            NotifyChanged();
        }

        // Preserve order while removing duplicate rows introduced by moving through an equivalent stack.
        private void Normalize()
        {
            // seen holds the latest kept row per group key, so a row merges only into the nearest
            // earlier row of its group with the same pickup: in one group A(3),A(4) becomes A(7),
            // but A(3),B(2),A(4) stays. A null group falls back to the pickup name as key.
            var seen = new Dictionary<string, QueueEntry>(StringComparer.Ordinal);
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                string key = groupOf(entry.Pickup) ?? entry.Pickup;
                if (seen.TryGetValue(key, out var first) && first.Pickup == entry.Pickup)
                {
                    // With 998 and 5, one item moves up; the row keeps 4 and becomes the new
                    // reference row.
                    int amount = Math.Min(MaxCount - first.Count, entry.Count);
                    first.Count += amount;
                    entry.Count -= amount;
                    // i-- revisits the slot that the next row shifted into.
                    if (entry.Count == 0) { entries.RemoveAt(i--); continue; }
                }
                seen[key] = entry;
            }
        }

        public void ReplaceGroups(IEnumerable<QueueEntry> source, IEnumerable<string> repeats, Func<string, string> pickupGroup, Func<string, string> repeatGroup)
        {
            // A throwaway queue with default grouping, used only to validate and copy the import
            // through Replace.
            var incoming = new QueueState();
            incoming.Replace(source, repeats);
            var incomingEntries = incoming.Snapshot();
            // Groups come from pickupGroup, not from this queue's groupOf.
            var groups = new HashSet<string>(incomingEntries.Select(entry => pickupGroup(entry.Pickup)), StringComparer.Ordinal);
            if (groups.Contains(null)) throw new ArgumentException("A saved pickup cannot be assigned to a group.");

            // If the save contains no recognized pickup, leave the live queue unchanged.
            // Do not replace unrelated current groups merely because the import defines zero members.
            if (groups.Count == 0) return;

            // Current rows of imported groups are dropped; the rest keep their order and the
            // imported rows follow them.
            var retained = entries.Where(entry => !groups.Contains(pickupGroup(entry.Pickup))).Select(entry => entry.Copy()).ToList();
            retained.AddRange(incomingEntries);
            // Repeated tiers of imported groups come from the import, all others stay as they are;
            // paused groups are not touched.
            var retainedTiers = repeatedTiers.Where(tier => !groups.Contains(repeatGroup(tier))).ToArray();
            // Built with this queue's groupOf so merging follows live grouping; every check throws
            // before the live queue is replaced.
            var resulting = new QueueState(groupOf);
            resulting.Replace(retained, retainedTiers.Concat(incoming.RepeatedTiers.Where(tier => groups.Contains(repeatGroup(tier)))));
            resulting.Normalize();
            Replace(resulting.Entries, retainedTiers.Concat(incoming.RepeatedTiers.Where(tier => groups.Contains(repeatGroup(tier)))).ToArray());
        }

        public bool IsRepeated(string tier) => repeatedTiers.Contains(tier);
        public void ToggleRepeat(string tier)
        {
            if (!repeatedTiers.Remove(tier)) repeatedTiers.Add(tier);
            NotifyChanged();
        }

        public int FindHead(string tier, Func<string, string> tierOf, bool resetRepeatCycle = true, Func<string, bool> eligiblePickup = null)
        {
            // Without rotation, repeated tiers are picked sequentially: once items are consumed, the next
            // occurrence in the same pass comes first. When the whole pass has been exhausted, the tier's
            // progress is reset if requested and selection starts again at the first matching row.
            if (RotateRepeatedItems || !IsRepeated(tier)) return entries.FindIndex(entry => tierOf(entry.Pickup) == tier && (eligiblePickup == null || eligiblePickup(entry.Pickup)));
            int fresh = entries.FindIndex(entry => tierOf(entry.Pickup) == tier && (eligiblePickup == null || eligiblePickup(entry.Pickup)) &&
                (!repeatProgress.TryGetValue(entry, out int complete) || complete < entry.Count));
            if (fresh >= 0) return fresh;
            // E.g. A(2) with progress 2 and B(1) with progress 1 are both used up, so only
            // eligible rows of the tier are reset and A's index is returned; without reset A is
            // still returned.
            if (resetRepeatCycle) foreach (var entry in entries.Where(entry => tierOf(entry.Pickup) == tier && (eligiblePickup == null || eligiblePickup(entry.Pickup))).ToArray()) repeatProgress.Remove(entry);
            return entries.FindIndex(entry => tierOf(entry.Pickup) == tier && (eligiblePickup == null || eligiblePickup(entry.Pickup)));
        }

        public int FindPickup(string pickup, string tier, bool resetRepeatCycle = false)
        {
            // tier comes from the caller and is only tested for repetition; unlike FindHead,
            // progress is not reset by default.
            int existing = entries.FindIndex(entry => entry.Pickup == pickup);
            if (existing < 0 || RotateRepeatedItems || !IsRepeated(tier)) return existing;
            int fresh = entries.FindIndex(entry => entry.Pickup == pickup && (!repeatProgress.TryGetValue(entry, out int complete) || complete < entry.Count));
            if (fresh >= 0) return fresh;
            if (resetRepeatCycle) foreach (var old in entries.Where(entry => entry.Pickup == pickup).ToArray()) repeatProgress.Remove(old);
            return existing;
        }

        public void Consume(int index, string tier)
        {
            // Here the count stays unchanged and no Normalize runs.
            if (!RotateRepeatedItems && IsRepeated(tier))
            {
                // Without rotation the stack stays in place; count how far through it the player has selected.
                var old = entries[index];
                repeatProgress.TryGetValue(old, out int done);
                repeatProgress[old] = done + 1;
                Changed?.Invoke();
                return;
            }
            var entry = entries[index];
            if (--entry.Count == 0) entries.RemoveAt(index);
            // Reached only with rotation on: the used item goes back as one row at the end, e.g.
            // A(1),B(2) becomes B(2),A(1), and Normalize merges it into a preceding same-pickup
            // row.
            if (IsRepeated(tier)) entries.Add(new QueueEntry(entry.Pickup, 1));
            Normalize();
            NotifyChanged();
        }

        public void Clear()
        {
            // Keeps repeated tiers and paused groups; Reset also clears those, and neither changes
            // RotateRepeatedItems.
            entries.Clear();
            NotifyChanged();
        }

        public void Reset()
        {
            entries.Clear();
            repeatedTiers.Clear();
            pausedGroups.Clear();
            NotifyChanged();
        }

        public List<QueueEntry> Snapshot() => entries.Select(entry => entry.Copy()).ToList();

        public void Replace(IEnumerable<QueueEntry> source, IEnumerable<string> repeats = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Every entry is checked and copied before anything is cleared, so one bad entry or
            // blank tier throws with the state untouched; no Normalize runs, so given duplicates
            // stay.
            var copy = source.Select(entry =>
            {
                if (entry == null) throw new ArgumentException("Null queue entry.");
                Validate(entry.Pickup, entry.Count);
                return entry.Copy();
            }).ToList();
            var repeatCopy = (repeats ?? Array.Empty<string>()).ToArray();
            if (repeatCopy.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Empty tier name.");
            entries.Clear();
            entries.AddRange(copy);
            repeatedTiers.Clear();
            repeatedTiers.UnionWith(repeatCopy);
            NotifyChanged();
        }

        private static void Validate(string pickup, int count)
        {
            if (string.IsNullOrWhiteSpace(pickup)) throw new ArgumentException("Empty pickup name.", nameof(pickup));
            // Valid counts run from 1 to MaxCount.
            if (count <= 0 || count > MaxCount) throw new ArgumentOutOfRangeException(nameof(count));
        }
    }
}
