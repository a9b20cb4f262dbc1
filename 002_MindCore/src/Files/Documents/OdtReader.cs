/*
 * Converts an OpenDocument text package into Markdown. ToMarkdown requires content.xml, optionally
 * reads styles.xml, and builds one Context with a style lookup by name and the set of numbered
 * list levels. It then walks the body's top-level elements through AddBlock, which turns headings,
 * paragraphs, lists and tables into (text, isList) blocks and recurses into sections and indexes.
 * Inline and AddRuns flatten each paragraph into an InlineMarkdown, passing bold, italic and link
 * state down the element tree, and OfficeZip.Join assembles the blocks.
 */
using System.Xml.Linq;

namespace Mind.Core.Files.Documents;

/// <summary>Extrae el texto y la estructura de un documento de OpenDocument (.odt), que es un ZIP con XML dentro.</summary>
public static class OdtReader
{
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
    private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

    public static string ToMarkdown(byte[] data)
    {
        using var zip = OfficeZip.Open(data);
        var content = OfficeZip.Xml(zip, "content.xml")
            ?? throw new InvalidDataException("No es un documento de OpenDocument: le falta content.xml.");
        var styles = content.Root?.Element(Office + "automatic-styles");
        var named = OfficeZip.Xml(zip, "styles.xml")?.Root?.Element(Office + "styles");
        // Automatic styles from content.xml come first, so when a name exists in both parts
        // GroupBy plus First keeps the content.xml one; unnamed styles share the empty-string key.
        // Numbered list levels are taken only from the automatic styles.
        var context = new Context(
            new[] { styles, named }.SelectMany(s => s?.Elements(Style + "style") ?? []).GroupBy(s => Attribute(s, Style + "name") ?? string.Empty).ToDictionary(g => g.Key, g => g.First()),
            OrderedLists(styles));
        var blocks = new List<(string Text, bool List)>();
        var body = content.Root?.Element(Office + "body")?.Element(Office + "text");
        foreach (var node in body?.Elements() ?? [])
            AddBlock(blocks, node, context);
        return OfficeZip.Join(blocks);
    }

    private static void AddBlock(List<(string, bool)> blocks, XElement node, Context context)
    {
        if (node.Name == Text + "h")
        {
            var text = Inline(node, context).ReplaceLineEndings(" ").Trim();
            // A missing or unparsable level gives "#"; a level such as 9 clamps to 6, giving
            // "######".
            var level = int.TryParse(Attribute(node, Text + "outline-level"), out var outline) ? Math.Clamp(outline, 1, 6) : 1;
            if (text.Length > 0) blocks.Add((new string('#', level) + " " + text, false));
        }
        else if (node.Name == Text + "p")
        {
            var text = Inline(node, context).Trim();
            if (text.Length == 0) return;
            // Line breaks inside a quote come from text:line-break, so each line gets its own
            // marker, e.g. "a\nb" becomes "> a\n> b".
            blocks.Add(IsQuote(node, context) ? ("> " + text.Replace("\n", "\n> "), false) : (text, false));
        }
        else if (node.Name == Text + "list")
            AddList(blocks, node, context, 0, null);
        else if (node.Name == Table + "table")
            blocks.Add((TableText(node, context), false));
        else if (node.Name.Namespace == Text && node.Name.LocalName is "section" or "index-body" or "table-of-content")
            foreach (var child in node.Elements()) AddBlock(blocks, child, context);
    }

    /// <summary>Cada elemento de la lista; las anidadas heredan el estilo de la de fuera y van sangradas.</summary>
    private static void AddList(List<(string, bool)> blocks, XElement list, Context context, int depth, string? inherited)
    {
        // A nested list without its own style-name uses its parent's. ODF list levels start at 1,
        // hence depth + 1: a list at depth 1 with style L1 is numbered only if (L1, 2) is in
        // Ordered. Each depth adds two spaces of indentation.
        var style = Attribute(list, Text + "style-name") is { Length: > 0 } own ? own : inherited;
        var prefix = new string(' ', depth * 2) + (style is not null && context.Ordered.Contains((style, depth + 1)) ? "1. " : "- ");
        foreach (var item in list.Elements().Where(e => e.Name == Text + "list-item" || e.Name == Text + "list-header"))
        {
            // All paragraphs and headings of one item are joined into a single line. An item with
            // no text adds no line, but its nested lists are still emitted.
            var text = string.Join(" ", item.Elements().Where(e => e.Name == Text + "p" || e.Name == Text + "h")
                .Select(p => Inline(p, context).ReplaceLineEndings(" ").Trim()).Where(t => t.Length > 0));
            if (text.Length > 0) blocks.Add((prefix + text, true));
            foreach (var nested in item.Elements(Text + "list"))
                AddList(blocks, nested, context, Math.Min(depth + 1, 8), style);
        }
    }

    private static string TableText(XElement table, Context context)
    {
        // Descendants also picks up rows inside row groups and nested tables. Rows whose cells are
        // all empty are dropped before MarkdownTable.Build.
        var rows = table.Descendants(Table + "table-row")
            .Select(row => (IReadOnlyList<string>)row.Elements(Table + "table-cell")
                .Select(cell => string.Join(" ", cell.Elements(Text + "p").Select(p => Inline(p, context).ReplaceLineEndings(" ").Trim()).Where(t => t.Length > 0)))
                .ToList())
            .Where(row => row.Any(cell => cell.Length > 0))
            .ToList();
        return MarkdownTable.Build(rows);
    }

    private static string Inline(XElement paragraph, Context context)
    {
        var inline = new InlineMarkdown();
        // The paragraph style sets the starting bold and italic; spans further down can only
        // switch them on, never off.
        var (bold, italic) = context.Weight(Attribute(paragraph, Text + "style-name"));
        foreach (var node in paragraph.Nodes())
            AddRuns(inline, node, context, bold, italic, null);
        return inline.ToString();
    }

    private static void AddRuns(InlineMarkdown inline, XNode node, Context context, bool bold, bool italic, string? href)
    {
        if (node is XText text)
        {
            inline.Add(text.Value, bold, italic, href);
            return;
        }

        if (node is not XElement element) return;
        // Spacing elements are tested first. Notes and annotations are skipped with all of their
        // text.
        if (Spacing(element) is { } spacing)
            inline.Add(spacing, bold, italic, href);
        else if (element.Name == Text + "note" || element.Name == Office + "annotation")
            return;
        else
        {
            if (element.Name == Text + "span")
            {
                var (spanBold, spanItalic) = context.Weight(Attribute(element, Text + "style-name"));
                bold |= spanBold;
                italic |= spanItalic;
            }
            else if (element.Name == Text + "a")
                href = Attribute(element, XLink + "href") ?? href;

            foreach (var child in element.Nodes()) AddRuns(inline, child, context, bold, italic, href);
        }
    }

    private static bool IsQuote(XElement paragraph, Context context)
    {
        var name = Attribute(paragraph, Text + "style-name") ?? string.Empty;
        // Only the style's direct parent is checked. A substring match on "Quot" or "Cita",
        // ignoring case, marks the paragraph as a quote.
        var parent = context.Styles.TryGetValue(name, out var style) ? Attribute(style, Style + "parent-style-name") ?? string.Empty : string.Empty;
        return new[] { name, parent }.Any(n => n.Contains("Quot", StringComparison.OrdinalIgnoreCase) || n.Contains("Cita", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Los niveles numerados de cada estilo de lista; los demás son viñetas.</summary>
    private static HashSet<(string Style, int Level)> OrderedLists(XElement? styles)
    {
        var set = new HashSet<(string, int)>();
        foreach (var list in styles?.Elements(Text + "list-style") ?? [])
            foreach (var level in list.Elements(Text + "list-level-style-number"))
                if (int.TryParse(Attribute(level, Text + "level"), out var number))
                    set.Add((Attribute(list, Style + "name") ?? string.Empty, number));
        return set;
    }

    /// <summary>El texto de un elemento de espacio (<c>text:s</c>, <c>text:tab</c>, <c>text:line-break</c>); null si no es uno.</summary>
    internal static string? Spacing(XElement element) =>
        element.Name == Text + "s" ? new string(' ', int.TryParse(Attribute(element, Text + "c"), out var count) ? Math.Max(count, 1) : 1)
        : element.Name == Text + "tab" ? "\t"
        : element.Name == Text + "line-break" ? "\n"
        : null;

    private static string? Attribute(XElement element, XName name) => element.Attribute(name)?.Value;

    private sealed record Context(IReadOnlyDictionary<string, XElement> Styles, ISet<(string Style, int Level)> Ordered)
    {
        /// <summary>Si el estilo, automático o de styles.xml, pone negrita o cursiva.</summary>
        public (bool Bold, bool Italic) Weight(string? name)
        {
            // An unknown or null style name gives (false, false).
            var properties = name is not null && Styles.TryGetValue(name, out var style) ? style.Element(Style + "text-properties") : null;
            // Only the exact values "bold" and "italic" count, so a numeric weight such as "700"
            // is not read as bold.
            return (Attribute(properties, Fo + "font-weight") == "bold", Attribute(properties, Fo + "font-style") == "italic");
        }

        private static string? Attribute(XElement? element, XName name) => element?.Attribute(name)?.Value;
    }
}
