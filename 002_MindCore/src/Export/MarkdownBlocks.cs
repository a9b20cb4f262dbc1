/*
 * Splits Markdown text into a flat list of block records by walking its lines with one shared
 * index. Parse tests each non-blank line against the block kinds in a fixed order: fence, heading,
 * rule, quote, list item, table, then paragraph. Each branch consumes the lines it owns and leaves
 * the index on the first unread line; Code and List do the same and return that index. StartsBlock
 * reuses the same patterns, so paragraphs and list continuations stop exactly where Parse would
 * begin another block.
 */
using System.Text.RegularExpressions;

namespace Mind.Core.Export;

/// <summary>
/// Parte un Markdown en bloques: encabezados, párrafos, citas, código, listas, tablas y separadores. Las
/// listas anidadas quedan planas, porque una lista no tiene niveles.
/// </summary>
public static partial class MarkdownBlocks
{
    public static IEnumerable<MdBlock> Parse(string markdown)
    {
        // Null becomes empty, and CRLF or CR endings become \n so one split works for any input;
        // empty text yields a single blank line and so no blocks.
        var lines = (markdown ?? string.Empty).ReplaceLineEndings("\n").Split('\n');
        var blocks = new List<MdBlock>();
        var i = 0;
        while (i < lines.Length)
        {
            var line = lines[i];
            var body = line.Trim();
            if (body.Length == 0)
            {
                i++;
            }
            else if (Fence().Match(line) is { Success: true } fence)
            {
                // Fence is matched on the untrimmed line because its pattern allows at most three
                // leading spaces; a fence indented four or more falls through to the later checks.
                i = Code(lines, i, fence, blocks);
            }
            else if (Heading().Match(body) is { Success: true } heading)
            {
                // Group 1 is the run of 1 to 6 hashes and group 2 the text, so "## Hi" gives level
                // 2 "Hi" and a lone "#" gives level 1 with empty text; "#######" or "#Title" fail
                // and become paragraph text.
                blocks.Add(new MdHeading(heading.Groups[1].Length, heading.Groups[2].Value.Trim()));
                i++;
            }
            else if (Rule().IsMatch(body))
            {
                // Rule is tested before list items, so "- - -" or "***" becomes a separator rather
                // than a bullet.
                blocks.Add(new MdRule());
                i++;
            }
            else if (body.StartsWith('>'))
            {
                var quote = new List<string>();
                // QuoteMark strips ">" and at most one following space, so "> hi" gives "hi" and
                // ">> hi" keeps "> hi"; the first line that does not start with ">" ends the
                // quote.
                for (; i < lines.Length && lines[i].TrimStart().StartsWith('>'); i++)
                {
                    quote.Add(QuoteMark().Replace(lines[i].TrimStart(), string.Empty));
                }

                blocks.Add(new MdQuote(quote));
            }
            else if (Item(line) is not null)
            {
                i = List(lines, i, blocks);
            }
            else if (body.StartsWith('|') && i + 1 < lines.Length && TableSeparator().IsMatch(lines[i + 1].Trim()))
            {
                // The header line is row 0 and i += 2 skips the separator line, so every table has
                // at least its header row.
                var rows = new List<IReadOnlyList<string>> { Cells(body) };
                for (i += 2; i < lines.Length && lines[i].TrimStart().StartsWith('|'); i++)
                {
                    rows.Add(Cells(lines[i].Trim()));
                }

                blocks.Add(new MdTable(rows));
            }
            else
            {
                var paragraph = new List<string>();
                // The first line is taken even when StartsBlock accepts it (for example "| x" with
                // no separator line after it); without the Count == 0 test the loop would add
                // nothing, i would not advance and Parse would never end.
                for (; i < lines.Length && lines[i].Trim().Length > 0 && (paragraph.Count == 0 || !StartsBlock(lines[i])); i++)
                {
                    paragraph.Add(lines[i].Trim());
                }

                blocks.Add(new MdParagraph(paragraph));
            }
        }

        return blocks;
    }

    /// <summary>Un bloque de código hasta la valla que lo cierra, o hasta el final.</summary>
    private static int Code(string[] lines, int start, Match fence, List<MdBlock> blocks)
    {
        // Group 1 is the opening run, such as "````"; a line closes the block only if it starts
        // with that run and holds nothing but that character, so "`````" closes it while "```" or
        // "~~~~" does not.
        var mark = fence.Groups[1].Value;
        var language = fence.Groups[2].Value.Trim();
        var code = new List<string>();
        var i = start + 1;
        for (; i < lines.Length; i++)
        {
            var body = lines[i].Trim();
            if (body.StartsWith(mark, StringComparison.Ordinal) && body.Trim(mark[0]).Length == 0) break;
            // Code lines are kept untrimmed so their indentation survives.
            code.Add(lines[i]);
        }

        blocks.Add(new MdCode(string.Join("\n", code), language.Length > 0 ? language : null));
        // Skips the closing fence; with no closing fence i equals lines.Length and the returned
        // Length + 1 still ends the loop in Parse.
        return i + 1;
    }

    /// <summary>
    /// Una lista: sus elementos seguidos, con las líneas sangradas (o pegadas) que continúan un elemento y los
    /// elementos anidados. Un elemento de otra clase al mismo nivel empieza otra lista.
    /// </summary>
    private static int List(string[] lines, int start, List<MdBlock> blocks)
    {
        // Parse calls this only after Item matched lines[start], so the value is present; its Kind
        // and Indent are the baseline for the whole list.
        var first = Item(lines[start])!.Value;
        var items = new List<MdListItem>();
        var i = start;
        while (i < lines.Length)
        {
            var line = lines[i];
            if (line.Trim().Length == 0)
            {
                // A blank line ends the list unless the next line is indented under it or is another item.
                var next = i + 1 < lines.Length ? lines[i + 1] : string.Empty;
                // With "- a", a blank line and then "- b", the next line is an item, so both stay
                // in one list; a blank followed by an unindented plain line, another blank or the
                // end of the text closes it.
                if (next.Trim().Length == 0 || (Indent(next) == 0 && Item(next) is null)) break;
                i++;
                continue;
            }

            if (Item(line) is { } item)
            {
                // At or left of the first item's indent a different kind starts a new list, so "-
                // a" followed by "1. b" gives two lists; a more indented "  1. b" joins this list
                // as a flat item of the outer kind.
                if (Indent(line) <= first.Indent && item.Kind != first.Kind) break;
                items.Add(new MdListItem(item.Text, item.Done));
            }
            else if (Indent(line) > 0 || !StartsBlock(line))
            {
                // Indented lines, and unindented lines that open no block, are joined to the
                // previous item with a space; items is never empty here because the first pass
                // handles the item at start.
                var last = items[^1];
                items[^1] = last with { Text = (last.Text + " " + line.Trim()).Trim() };
            }
            else
            {
                break;
            }

            i++;
        }

        blocks.Add(new MdList(first.Kind, items));
        return i;
    }

    /// <summary>
    /// Groups: 1 is the indent, 2 the marker, 3 the text. A digit marker always yields Number, so a
    /// task box is only read after "-", "*" or "+"; "-foo" is no item, while a lone "-" is one with
    /// empty text.
    /// </summary>
    private static (MdListKind Kind, string Text, bool Done, int Indent)? Item(string line)
    {
        var match = ListItem().Match(line);
        if (!match.Success) return null;
        var text = match.Groups[3].Value;
        var indent = match.Groups[1].Length;
        if (match.Groups[2].Value[0] is >= '0' and <= '9') return (MdListKind.Number, text.Trim(), false, indent);
        if (TaskBox().Match(text) is { Success: true } task)
            return (MdListKind.Task, task.Groups[2].Value.Trim(), task.Groups[1].Value is "x" or "X", indent);
        return (MdListKind.Bullet, text.Trim(), false, indent);
    }

    private static bool StartsBlock(string line)
    {
        var body = line.Trim();
        return Fence().IsMatch(line) || Heading().IsMatch(body) || Rule().IsMatch(body) || body.StartsWith('>')
            || body.StartsWith('|') || Item(line) is not null;
    }

    /// <summary>
    /// Counts leading whitespace characters, so a tab counts as one.
    /// </summary>
    private static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// <summary>Las celdas de una fila de tabla, con <c>\|</c> vuelto a <c>|</c>.</summary>
    private static IReadOnlyList<string> Cells(string row)
    {
        // "| a | b\|c |" loses its outer pipes, splits only at unescaped pipes and unescapes the
        // rest, giving "a" and "b|c"; an escaped trailing "\|" is kept.
        var inner = row.Trim();
        inner = inner.StartsWith('|') ? inner[1..] : inner;
        inner = inner.EndsWith('|') && !inner.EndsWith("\\|", StringComparison.Ordinal) ? inner[..^1] : inner;
        return CellSeparator().Split(inner).Select(cell => cell.Replace("\\|", "|", StringComparison.Ordinal).Trim()).ToList();
    }

    [GeneratedRegex(@"^\s{0,3}(`{3,}|~{3,})(.*)$")]
    private static partial Regex Fence();

    [GeneratedRegex(@"^(#{1,6})(?:\s+(.*)|$)")]
    private static partial Regex Heading();

    /// <summary>
    /// Three or more of the same character, with optional spaces between them: "---", "* * *" or
    /// "___"; mixed characters such as "-*-" do not match.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:-\s*){3,}|(?:\*\s*){3,}|(?:_\s*){3,})$")]
    private static partial Regex Rule();

    [GeneratedRegex(@"^>\s?")]
    private static partial Regex QuoteMark();

    [GeneratedRegex(@"^(\s*)([-*+]|\d{1,9}[.)])(?:\s+(.*)|$)")]
    private static partial Regex ListItem();

    [GeneratedRegex(@"^\[([ xX])\](?:\s+(.*)|$)")]
    private static partial Regex TaskBox();

    [GeneratedRegex(@"^\|?\s*:?-{1,}:?\s*(\|\s*:?-{1,}:?\s*)*\|?$")]
    private static partial Regex TableSeparator();

    [GeneratedRegex(@"(?<!\\)\|")]
    private static partial Regex CellSeparator();
}
