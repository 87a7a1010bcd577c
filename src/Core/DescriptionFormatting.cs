/*
 * Removes a fixed set of rich-text tags from description text, opening or closing, with any
 * attributes and in any case; null becomes an empty string.
 */
using System.Text.RegularExpressions;

namespace CommandQueueRemastered.Core {
public static class DescriptionFormatting {
	private static readonly Regex UnsupportedTags = new Regex(
		@"</?(?:size|font|line-height|voffset|cspace|mspace|align|margin|indent|link|sprite|nobr|width|pos)\b[^>]*>",
		RegexOptions.IgnoreCase);

	public static string ForTmp(string text) => UnsupportedTags.Replace(text ?? "", "");
}
}
