/*
 * Converts HTML to Markdown text with a recursive walk. A Walker buffers inline text in
 * InlineMarkdown together with the bold, italic and link state in force, and any block element
 * first flushes that buffer into Blocks as a finished paragraph, then adds its own Markdown.
 * Headings, list items, quotes and table cells convert their content with a fresh Walker and take
 * the result as plain text. The collected blocks, each flagged as a list line or not, become the
 * final text through OfficeZip.Join.
 */
using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Mind.Core.Files.Documents;

/// <summary>
/// Una página HTML (o un capítulo XHTML de un EPUB) como Markdown: encabezados, párrafos, listas, citas,
/// código, tablas, separadores, enlaces, imágenes, negritas y cursivas. La cabecera, los scripts y los estilos
/// no se leen.
/// </summary>
public static partial class HtmlToMarkdown
{
    /// <summary>
    /// Elements whose whole subtree is ignored, text included.
    /// </summary>
    private static readonly HashSet<string> Skipped = ["head", "script", "style", "title", "noscript", "template", "svg"];

    /// <summary>
    /// These end the current paragraph before and after themselves, while their children still flow
    /// through the same walker.
    /// </summary>
    private static readonly HashSet<string> BlockNames =
    [
        "p", "div", "section", "article", "header", "footer", "main", "nav", "aside", "figure", "figcaption",
        "address", "dl", "dt", "dd", "body", "html", "center", "form", "fieldset",
    ];

    public static string Convert(string html)
    {
        var document = Load(html);
        // Without a body element the whole document is walked.
        var root = document.DocumentNode.SelectSingleNode("//body") ?? document.DocumentNode;
        return Markdown(root.ChildNodes);
    }

    /// <summary>El <c>&lt;title&gt;</c> de la página, o null si no lo trae o está en blanco.</summary>
    public static string? Title(string html)
    {
        var title = Load(html).DocumentNode.SelectSingleNode("//title");
        var text = title is null ? null : Collapse(WebUtility.HtmlDecode(title.InnerText)).Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static HtmlDocument Load(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html ?? string.Empty);
        return document;
    }

    private static string Markdown(IEnumerable<HtmlNode> nodes)
    {
        var walker = new Walker();
        foreach (var node in nodes) walker.Node(node);
        walker.Flush();
        return OfficeZip.Join(walker.Blocks).Trim();
    }

    private static string Collapse(string text) => Whitespace().Replace(text, " ");

    /// <summary>El texto de un elemento, sin marcas y en una línea.</summary>
    private static string PlainText(HtmlNode node) => Collapse(WebUtility.HtmlDecode(node.InnerText)).Trim();

    private sealed class Walker
    {
        private InlineMarkdown _inline = new();

        public List<(string Text, bool List)> Blocks { get; } = [];

        public void Node(HtmlNode node) => Node(node, false, false, null);

        /// <summary>Cierra el párrafo que se iba juntando.</summary>
        public void Flush()
        {
            // Each line is trimmed and empty lines are dropped, and a fresh buffer follows, so
            // consecutive flushes add no empty blocks.
            var text = Lines(_inline.ToString());
            _inline = new InlineMarkdown();
            if (text.Length > 0) Blocks.Add((text, false));
        }

        private void Node(HtmlNode node, bool bold, bool italic, string? href)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                // Whitespace, including source newlines, collapses to single spaces; explicit line
                // breaks come only from br.
                _inline.Add(Collapse(WebUtility.HtmlDecode(node.InnerText)), bold, italic, href);
                return;
            }

            // Comments and every other non-element node are dropped.
            if (node.NodeType != HtmlNodeType.Element) return;
            var name = node.Name.ToLowerInvariant();
            if (Skipped.Contains(name)) return;

            switch (name)
            {
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    Flush();
                    var heading = Inline(node).ReplaceLineEndings(" ").Trim();
                    // The level comes from the tag's digit: "h3" gives '3' - '0' = 3 and so "###
                    // ".
                    if (heading.Length > 0) Blocks.Add((new string('#', name[1] - '0') + " " + heading, false));
                    return;
                case "ul" or "ol":
                    Flush();
                    List(node, 0);
                    return;
                case "blockquote":
                    Flush();
                    var quote = Markdown(node.ChildNodes);
                    // The quote is converted on its own, and then every line, blank ones included,
                    // is prefixed with "> ".
                    if (quote.Length > 0) Blocks.Add(("> " + quote.Replace("\n", "\n> ", StringComparison.Ordinal), false));
                    return;
                case "pre":
                    Flush();
                    // InnerText drops any markup inside pre and keeps its whitespace; only the
                    // newlines at either end are trimmed.
                    var code = WebUtility.HtmlDecode(node.InnerText).ReplaceLineEndings("\n").Trim('\n');
                    Blocks.Add(("```\n" + code + "\n```", false));
                    return;
                case "table":
                    Flush();
                    Table(node);
                    return;
                case "hr":
                    Flush();
                    Blocks.Add(("---", false));
                    return;
                case "br":
                    // The break stays in the buffer, and Flush turns it into a line break inside
                    // the same block.
                    _inline.Add("\n", bold, italic, href);
                    return;
                case "img":
                    var source = node.GetAttributeValue("src", string.Empty);
                    if (source.Length > 0)
                        _inline.Add($"![{WebUtility.HtmlDecode(node.GetAttributeValue("alt", string.Empty))}]({source.Replace(" ", "%20", StringComparison.Ordinal)})", false, false, null);
                    return;
                case "code" or "kbd" or "samp" or "tt":
                    // Plain text of the element, so markup nested in code or struck text is
                    // dropped before the backticks or tildes are added.
                    var inlineCode = PlainText(node);
                    if (inlineCode.Length > 0) _inline.Add($"`{inlineCode}`", bold, italic, href);
                    return;
                case "s" or "del" or "strike":
                    var struck = PlainText(node);
                    if (struck.Length > 0) _inline.Add($"~~{struck}~~", bold, italic, href);
                    return;
            }

            var block = BlockNames.Contains(name);
            if (block) Flush();
            // Styles reach the children through the parameters, not through walker state, so they
            // end with the element that set them.
            bold |= name is "b" or "strong";
            italic |= name is "i" or "em" or "cite";
            // Only a non-empty href replaces the inherited link.
            if (name == "a" && node.GetAttributeValue("href", null) is { Length: > 0 } target) href = WebUtility.HtmlDecode(target);
            foreach (var child in node.ChildNodes) Node(child, bold, italic, href);
            if (block) Flush();
        }

        /// <summary>Una lista con sus elementos; las anidadas van sangradas dos espacios por nivel.</summary>
        private void List(HtmlNode list, int depth)
        {
            // Every item of an ordered list gets "1. ".
            var marker = list.Name.Equals("ol", StringComparison.OrdinalIgnoreCase) ? "1. " : "- ";
            foreach (var item in list.ChildNodes.Where(n => n.Name.Equals("li", StringComparison.OrdinalIgnoreCase)))
            {
                // The checkbox counts only if its nearest li is this item, so a box inside a
                // nested list is not taken for the parent.
                var box = item.Descendants("input").FirstOrDefault(i => i.GetAttributeValue("type", "") == "checkbox" && i.Ancestors("li").First() == item);
                var prefix = new string(' ', depth * 2) + marker + (box is null ? "" : box.Attributes.Contains("checked") ? "[x] " : "[ ] ");
                var text = new Walker();
                var nested = new List<HtmlNode>();
                foreach (var child in item.ChildNodes)
                {
                    // Nested lists are set aside and written after this item's line, two spaces
                    // deeper; the rest of the item goes through a fresh Walker.
                    if (child.Name is "ul" or "ol") nested.Add(child);
                    else text.Node(child, false, false, null);
                }

                // The item's text is kept on one line, and the true flag marks it as a list line;
                // at depth 1 in an ordered list this gives "  1. text".
                Blocks.Add((prefix + text.Text().ReplaceLineEndings(" "), true));
                foreach (var child in nested) List(child, depth + 1);
            }
        }

        private void Table(HtmlNode table)
        {
            // Only rows whose nearest table is this one are taken, so rows of nested tables are
            // excluded; rows with no direct td or th are dropped.
            var rows = table.Descendants("tr")
                .Where(row => row.Ancestors("table").FirstOrDefault() == table)
                .Select(row => (IReadOnlyList<string>)row.ChildNodes
                    .Where(cell => cell.Name is "td" or "th")
                    .Select(cell => Inline(cell).ReplaceLineEndings(" ").Trim())
                    .ToList())
                .Where(row => row.Count > 0)
                .ToList();
            if (rows.Count > 0) Blocks.Add((MarkdownTable.Build(rows), false));
        }

        /// <summary>El contenido de un elemento como Markdown en línea.</summary>
        private static string Inline(HtmlNode node)
        {
            // A fresh walker leaves the outer paragraph buffer untouched.
            var walker = new Walker();
            foreach (var child in node.ChildNodes) walker.Node(child);
            return walker.Text();
        }

        /// <summary>Everything gathered, in order, one block a line.</summary>
        private string Text()
        {
            // Pending inline text is flushed first so it is not lost, then blocks are joined one
            // per line.
            Flush();
            return string.Join("\n", Blocks.Select(b => b.Text));
        }

        /// <summary>Cada línea sin espacios a los lados y sin las vacías.</summary>
        private static string Lines(string text) =>
            string.Join("\n", text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
