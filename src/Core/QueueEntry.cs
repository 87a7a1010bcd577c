/*
 * Pairs a pickup name with a count; Copy returns a separate instance holding the same values.
 */
namespace CommandQueueRemastered.Core {
public sealed class QueueEntry {
	public string Pickup { get; set; }
	public int Count { get; set; }

	public QueueEntry() { }

	public QueueEntry(string pickup, int count) {
		Pickup = pickup;
		Count = count;
	}

	public QueueEntry Copy() => new QueueEntry(Pickup, Count);
}
}
