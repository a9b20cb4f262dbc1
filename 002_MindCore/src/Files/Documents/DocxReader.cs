/*
 * Turns the bytes of a Word .docx package into markdown text. ToMarkdown opens the ZIP and reads
 * the main document part. It builds one Context from the hyperlink relationships and the numbering
 * definitions, and every paragraph and table cell reads from it. Each paragraph or table directly
 * under the body becomes one block: AddParagraph gathers run text through Inline and AddRuns and
 * then picks heading, list, quote or plain form, while Table hands cells to MarkdownTable.
 * OfficeZip.Join then stitches the blocks together in document order.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Mind.Core.Files.Documents;

/// <summary>Extrae el texto y la estructura de un archivo de Word (.docx), que es un ZIP con XML dentro.</summary>
public static partial class DocxReader
{
    /// <summary>
    /// Namespace of the WordprocessingML elements and attributes; every element lookup in this
    /// class is qualified with it.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that hyperlinks use to point into the relationships part.
    /// </summary>
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the relationships part itself, read only by Links.
    /// </summary>
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static string ToMarkdown(byte[] data)
    {
        using var zip = OfficeZip.Open(data);
        var body = OfficeZip.Xml(zip, "word/document.xml")
            ?? throw new InvalidDataException("No es un documento de Word: le falta word/document.xml.");
        // Both parts are optional: when one is missing, Xml returns null and Links or OrderedLists
        // return an empty collection, so a document without links or lists still converts.
        var context = new Context(Links(OfficeZip.Xml(zip, "word/_rels/document.xml.rels")),
            OrderedLists(OfficeZip.Xml(zip, "word/numbering.xml")));
        var blocks = new List<(string Text, bool List)>();
        // Only direct children of the body are visited, so anything besides paragraphs and tables
        // adds nothing, and a missing body yields an empty string.
        foreach (var node in body.Root?.Element(W + "body")?.Elements() ?? System.Array.Empty<XElement>())
        {
            if (node.Name == W + "p")
                AddParagraph(blocks, node, context);
            else if (node.Name == W + "tbl")
                blocks.Add((Table(node, context), false));
        }
        return OfficeZip.Join(blocks);
    }

    /// <summary>
    /// A paragraph whose text is empty after trimming adds no block. The checks run in the order
    /// heading, list, quote, plain, so a heading style wins even when the paragraph also has
    /// numbering.
    /// </summary>
    private static void AddParagraph(List<(string, bool)> blocks, XElement paragraph, Context context)
    {
        var inline = Inline(paragraph, context).Trim();
        if (inline.Length == 0) return;

        var properties = paragraph.Element(W + "pPr");
        var style = properties?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? string.Empty;
        var numbering = properties?.Element(W + "numPr");

        if (HeadingLevel(style) is { } level)
            blocks.Add((new string('#', level) + " " + inline, false));
        // numId "0" means the numbering was removed, so the paragraph is not a list item.
        else if (numbering is not null && numbering.Element(W + "numId")?.Attribute(W + "val")?.Value != "0")
        {
            // A numPr without a numId still reaches this branch, and the lookup then uses "0".
            var numberId = numbering.Element(W + "numId")?.Attribute(W + "val")?.Value ?? "0";
            // ilvl is clamped to 0..8 and becomes 0 when absent or not a number; ilvl 2 gives an
            // indent of 4 spaces.
            var depth = int.TryParse(numbering.Element(W + "ilvl")?.Attribute(W + "val")?.Value, out var listLevel) ? System.Math.Clamp(listLevel, 0, 8) : 0;
            // The clamped level is turned back into a string to match the (numId, ilvl) keys from
            // OrderedLists; any pair not found there, bullet levels included, becomes a dash item,
            // and every ordered item is written as "1. ".
            var prefix = context.Ordered.Contains((numberId, depth.ToString())) ? "1. " : "- ";
            // The true flag lets Join place consecutive list items on adjacent lines.
            blocks.Add((new string(' ', depth * 2) + prefix + inline, true));
        }
        else if (style.Contains("Quote", System.StringComparison.OrdinalIgnoreCase) || style.Contains("Cita", System.StringComparison.OrdinalIgnoreCase))
            blocks.Add(("> " + inline.Replace("\n", "\n> "), false));
        else
            blocks.Add((inline, false));
    }

    /// <summary>
    /// Maps a style id to a heading depth, or null when it is not a heading. The title styles give
    /// level 1; otherwise the style must match the heading pattern with one digit, clamped to 1..6,
    /// so "Heading9" gives 6 and "Heading0" gives 1.
    /// </summary>
    private static int? HeadingLevel(string style)
    {
        if (style.Equals("Title", System.StringComparison.OrdinalIgnoreCase) || style.Equals("Ttulo", System.StringComparison.OrdinalIgnoreCase)) return 1;
        var match = HeadingStyle().Match(style);
        return match.Success ? System.Math.Clamp(int.Parse(match.Groups[1].Value), 1, 6) : null;
    }

    /// <summary>
    /// Each child of the paragraph goes to AddRuns with no link target; table cells reuse this too.
    /// </summary>
    private static string Inline(XElement paragraph, Context context)
    {
        var inline = new InlineMarkdown();
        foreach (var node in paragraph.Elements())
            AddRuns(inline, node, context, null);
        return inline.ToString();
    }

    /// <summary>
    /// Walks the element tree recursively, carrying the current link target down so every run
    /// inside a hyperlink gets it. Each run reads its own bold and italic toggles, and only text,
    /// tab and break children of a run produce output.
    /// </summary>
    private static void AddRuns(InlineMarkdown inline, XElement node, Context context, string href)
    {
        if (node.Name == W + "r")
        {
            var properties = node.Element(W + "rPr");
            var bold = IsOn(properties?.Element(W + "b"));
            var italic = IsOn(properties?.Element(W + "i"));
            foreach (var child in node.Elements())
            {
                if (child.Name == W + "t") inline.Add(child.Value, bold, italic, href);
                else if (child.Name == W + "tab") inline.Add("\t", bold, italic, href);
                else if (child.Name == W + "br" || child.Name == W + "cr") inline.Add("\n", bold, italic, href);
            }
        }
        else if (node.Name == W + "hyperlink")
        {
            // An unknown or missing r:id keeps the enclosing target instead of clearing it.
            var idValue = node.Attribute(R + "id")?.Value;
            var target = idValue is not null && context.Links.TryGetValue(idValue, out var link) ? link : href;
            foreach (var child in node.Elements()) AddRuns(inline, child, context, target);
        }
        else if (node.Name != W + "del" && node.Name != W + "pPr")
        {
            // Any other element is descended into; deleted content and paragraph properties are
            // skipped so their text never appears.
            foreach (var child in node.Elements()) AddRuns(inline, child, context, href);
        }
    }

    /// <summary>
    /// An absent toggle means off, a toggle with no val means on, and only the exact values "0",
    /// "false" and "off" turn it off.
    /// </summary>
    private static bool IsOn(XElement toggle)
    {
        if (toggle is null) return false;
        var value = toggle.Attribute(W + "val")?.Value;
        return value != "0" && value != "false" && value != "off";
    }

    /// <summary>
    /// Paragraphs at any depth inside a cell are converted, trimmed, dropped when empty and joined
    /// with spaces; rows without cells are removed before MarkdownTable treats the first remaining
    /// row as the header.
    /// </summary>
    private static string Table(XElement table, Context context)
    {
        var rows = table.Elements(W + "tr")
            .Select(row => (IReadOnlyList<string>)row.Elements(W + "tc")
                .Select(cell => string.Join(" ", cell.Descendants(W + "p").Select(p => Inline(p, context).Trim()).Where(t => t.Length > 0)))
                .ToList())
            .Where(row => row.Count > 0)
            .ToList();
        return MarkdownTable.Build(rows);
    }

    /// <summary>
    /// Keeps only relationships whose Type ends in "/hyperlink", keyed by Id; with duplicate ids
    /// the first Target wins, and a missing Id or Target becomes an empty string.
    /// </summary>
    private static Dictionary<string, string> Links(XDocument relationships)
        => (relationships?.Root?.Elements(Rel + "Relationship") ?? System.Array.Empty<XElement>())
            .Where(r => r.Attribute("Type")?.Value.EndsWith("/hyperlink", System.StringComparison.Ordinal) == true)
            .GroupBy(r => r.Attribute("Id")?.Value ?? string.Empty)
            .ToDictionary(g => g.Key, g => g.First().Attribute("Target")?.Value ?? string.Empty);

    /// <summary>
    /// Collects every (numId, ilvl) pair whose level format is other than bullet or none. For
    /// example, abstractNum 3 with decimal at ilvl 0 and bullet at ilvl 1, used by num 5, adds only
    /// ("5", "0").
    /// </summary>
    private static HashSet<(string NumberId, string Level)> OrderedLists(XDocument numbering)
    {
        var set = new HashSet<(string, string)>();
        var root = numbering?.Root;
        if (root is null) return set;
        var formats = root.Elements(W + "abstractNum").ToDictionary(
            a => a.Attribute(W + "abstractNumId")?.Value ?? string.Empty,
            a => a.Elements(W + "lvl")
                .Where(l => l.Element(W + "numFmt")?.Attribute(W + "val")?.Value is { } fmt && fmt != "bullet" && fmt != "none")
                .Select(l => l.Attribute(W + "ilvl")?.Value ?? "0").ToList());
        foreach (var number in root.Elements(W + "num"))
        {
            var numberId = number.Attribute(W + "numId")?.Value ?? string.Empty;
            var abstractId = number.Element(W + "abstractNumId")?.Attribute(W + "val")?.Value ?? string.Empty;
            // A num that points at an unknown abstract definition adds nothing.
            foreach (var level in formats.GetValueOrDefault(abstractId) ?? new List<string>()) set.Add((numberId, level));
        }
        return set;
    }

    /// <summary>
    /// Read-only lookup data for one document, built once in ToMarkdown and passed down to every
    /// paragraph.
    /// </summary>
    private sealed record Context(IReadOnlyDictionary<string, string> Links, ISet<(string NumberId, string Level)> Ordered);

    [GeneratedRegex(@"^(?:Heading|Ttulo|Titulo|Título|berschrift)\s*(\d)$", RegexOptions.IgnoreCase)]
    private static partial Regex HeadingStyle();
}
