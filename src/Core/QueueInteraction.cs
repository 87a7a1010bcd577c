/*
 * Maps modifier keys to click and drag counts, and converts a pointer position into an insertion
 * boundary in an icon grid.
 */
using System;

namespace CommandQueueRemastered.Core {
public static class QueueInteraction {
	public const string ClickHelp = "Left-click: +1  |  Shift-left: +10  |  Ctrl-left: add to front";
	public const string RemoveHelp = "Right-click: -1  |  Shift-right: -10  |  Ctrl-right: remove stack";
	public const string DragHelp = "Drag: whole stack  |  Shift-drag: half  |  Ctrl-drag: one";

	public static int ClickCount(bool shift) => shift ? 10 : 1;
	public static int DecreaseCount(int stackCount, bool shift, bool control) =>
		control ? stackCount : shift ? Math.Min(10, stackCount) : 1;
	public static int DragCount(int stackCount, bool shift, bool control) =>
		control ? 1 : shift ? stackCount / 2 : stackCount;

	/// <summary>
	/// Example: size 40, spacing 10, padding 5, 4 columns, 6 items, x=70, y=10. The step is 50, so
	/// row 0 and column 1 give index 1. Since 70 &lt; 5+50+20, the pointer is on the left half and
	/// the result is 1.
	/// </summary>
	public static int GridBoundary(int count, int columns, float size, float spacing,
			float padding, float x, float y) {
		if (count <= 0) return 0;
		float step = size + spacing;
		int row = Math.Max(0, (int)Math.Floor((y - padding) / step));
		int column = Math.Max(0, Math.Min(columns - 1, (int)Math.Floor((x - padding) / step)));
		int index = row * columns + column;
		// Positions past the last icon drop after it.
		if (index >= count) return count;
		bool right = x >= padding + column * step + size / 2f;
		return index + (right ? 1 : 0);
	}
}
}
