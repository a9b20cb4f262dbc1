namespace Mind.Platform;

/// <summary>One Unicode block of the glyph picker, with the emoji code points a font has in it.</summary>
public sealed record EmojiGroup(string Block, IReadOnlyList<int> CodePoints);

/// <summary>
/// Groups the code points of an emoji font by the Unicode block they fall in; code points outside the emoji
/// blocks (letters, digits, punctuation) are left out.
/// </summary>
public static class EmojiBlocks
{
    private static readonly (int First, int Last, string Name)[] Blocks =
    [
        (0x2190, 0x21FF, "Arrows"),
        (0x2300, 0x23FF, "Miscellaneous Technical"),
        (0x25A0, 0x25FF, "Geometric Shapes"),
        (0x2600, 0x26FF, "Miscellaneous Symbols"),
        (0x2700, 0x27BF, "Dingbats"),
        (0x2B00, 0x2BFF, "Miscellaneous Symbols and Arrows"),
        (0x1F000, 0x1F02F, "Mahjong Tiles"),
        (0x1F0A0, 0x1F0FF, "Playing Cards"),
        (0x1F100, 0x1F1FF, "Enclosed Alphanumeric Supplement"),
        (0x1F200, 0x1F2FF, "Enclosed Ideographic Supplement"),
        (0x1F300, 0x1F5FF, "Miscellaneous Symbols and Pictographs"),
        (0x1F600, 0x1F64F, "Emoticons"),
        (0x1F680, 0x1F6FF, "Transport and Map Symbols"),
        (0x1F780, 0x1F7FF, "Geometric Shapes Extended"),
        (0x1F900, 0x1F9FF, "Supplemental Symbols and Pictographs"),
        (0x1FA70, 0x1FAFF, "Symbols and Pictographs Extended-A"),
    ];

    /// <summary>The groups in block order, each with its code points in order; empty blocks are left out.</summary>
    public static IReadOnlyList<EmojiGroup> Group(IEnumerable<int> codePoints) =>
        [.. codePoints.Distinct()
            .Select(cp => (cp, block: Array.FindIndex(Blocks, b => cp >= b.First && cp <= b.Last)))
            .Where(x => x.block >= 0)
            .GroupBy(x => x.block)
            .OrderBy(g => g.Key)
            .Select(g => new EmojiGroup(Blocks[g.Key].Name, [.. g.Select(x => x.cp).Order()]))];

    /// <summary>A blank query keeps all; else the glyph itself, its hex code or its block's name must match.</summary>
    public static bool Matches(int codePoint, string block, string query)
    {
        var q = query.Trim();
        return q.Length == 0
            || char.ConvertFromUtf32(codePoint) == q
            || codePoint.ToString("x").Contains(q.TrimStart('U', 'u', '+'), StringComparison.OrdinalIgnoreCase)
            || block.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The page icon of a glyph, as the templates write it (<c>emoji:1f4d3</c>).</summary>
    public static string IconId(int codePoint) => $"emoji:{codePoint:x}";
}
