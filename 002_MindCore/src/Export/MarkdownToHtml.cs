/*
 * Renders a Markdown document as a full HTML page. Page writes the head and the title heading,
 * hands each block from MarkdownBlocks.Parse to Block, and Block sends every line of text through
 * Inline, which turns the runs from MarkdownInline.Parse into tags. Every piece of source text,
 * including titles and URLs, goes through HtmlEncode before it is written. The print variant adds
 * a second style sheet and a date line under the heading.
 */
using System.Net;
using System.Text;

namespace Mind.Core.Export;

/// <summary>Un documento Markdown como página HTML, para verla o para imprimirla.</summary>
public static class MarkdownToHtml
{
    /// <summary>
    /// The ul.tareas rule removes bullets from task lists, which Block marks with that class and
    /// which show checkboxes instead.
    /// </summary>
    private const string ScreenStyle =
        "body { font-family: Calibri, 'Segoe UI', sans-serif; max-width: 46em; margin: 2em auto; padding: 0 1em; line-height: 1.5; }\n"
        + "pre, code { font-family: Consolas, monospace; background: #f4f4f4; }\n"
        + "pre { padding: .75em; overflow-x: auto; }\n"
        + "blockquote { margin-left: 0; padding-left: 1em; border-left: 3px solid #ccc; color: #555; }\n"
        + "table { border-collapse: collapse; } th, td { border: 1px solid #ccc; padding: .3em .6em; }\n"
        + "ul.tareas { list-style: none; padding-left: 1.2em; }\n"
        + "img { max-width: 100%; }";

    /// <summary>
    /// Appended after ScreenStyle, so where both set the same body properties (max-width, margin)
    /// these later rules win.
    /// </summary>
    private const string PrintStyle =
        "@page { margin: 2cm; }\n"
        + "body { max-width: none; margin: 0; font-size: 11pt; }\n"
        + "h1, h2, h3 { page-break-after: avoid; } pre, table, blockquote { page-break-inside: avoid; }\n"
        + "a { color: inherit; }\n"
        + ".fecha { color: #666; font-size: 9pt; }";

    /// <summary>
    /// The title is written twice, as the page title and as the h1; a null header appends nothing.
    /// </summary>
    public static string Document(string title, string markdown) => Page(title, markdown, ScreenStyle, null);

    /// <summary>La versión para imprimir o pasar a PDF, con la fecha debajo del título.</summary>
    public static string PrintDocument(string title, string markdown, DateTimeOffset date) =>
        Page(title, markdown, ScreenStyle + "\n" + PrintStyle, $"<p class=\"fecha\">{date:yyyy-MM-dd}</p>\n");

    private static string Page(string title, string markdown, string style, string? header)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"es\">\n<head>\n<meta charset=\"utf-8\" />\n")
            .Append("<title>").Append(Encode(title)).Append("</title>\n<style>\n").Append(style).Append("\n</style>\n</head>\n<body>\n")
            .Append("<h1>").Append(Encode(title)).Append("</h1>\n").Append(header);
        foreach (var block in MarkdownBlocks.Parse(markdown))
        {
            Block(html, block);
        }

        return html.Append("</body>\n</html>\n").ToString();
    }

    private static void Block(StringBuilder html, MdBlock block)
    {
        switch (block)
        {
            case MdHeading heading:
                // Clamp keeps the tag between h1 and h6 whatever level a heading record carries.
                var level = Math.Clamp(heading.Level, 1, 6);
                html.Append("<h").Append(level).Append('>').Append(Inline(heading.Text)).Append("</h").Append(level).Append(">\n");
                break;
            case MdParagraph paragraph:
                // Lines of one paragraph are kept apart with <br /> rather than joined into one
                // line.
                html.Append("<p>").Append(string.Join("<br />\n", paragraph.Lines.Select(Inline))).Append("</p>\n");
                break;
            case MdQuote quote:
                html.Append("<blockquote><p>").Append(string.Join("<br />\n", quote.Lines.Select(Inline))).Append("</p></blockquote>\n");
                break;
            case MdCode code:
                // Code is only encoded, never parsed for inline marks, and its language is not
                // used.
                html.Append("<pre><code>").Append(Encode(code.Code)).Append("</code></pre>\n");
                break;
            case MdList list:
                var tag = list.Kind == MdListKind.Number ? "ol" : "ul";
                // Task lists stay unordered lists; only the class differs.
                html.Append('<').Append(tag).Append(list.Kind == MdListKind.Task ? " class=\"tareas\">\n" : ">\n");
                foreach (var item in list.Items)
                {
                    html.Append("<li>");
                    if (list.Kind == MdListKind.Task)
                        html.Append("<input type=\"checkbox\" disabled").Append(item.IsDone ? " checked" : "").Append(" /> ");
                    html.Append(Inline(item.Text)).Append("</li>\n");
                }

                html.Append("</").Append(tag).Append(">\n");
                break;
            case MdTable table:
                html.Append("<table>\n");
                for (var r = 0; r < table.Rows.Count; r++)
                {
                    // Only row 0 uses header cells; rows shorter than the header are written as
                    // they are, without padding.
                    var cell = r == 0 ? "th" : "td";
                    html.Append("<tr>").AppendJoin("", table.Rows[r].Select(text => $"<{cell}>{Inline(text)}</{cell}>")).Append("</tr>\n");
                }

                html.Append("</table>\n");
                break;
            case MdRule:
                html.Append("<hr />\n");
                break;
        }
    }

    /// <summary>El texto de un bloque con sus negritas, cursivas, tachados, código, enlaces e imágenes.</summary>
    private static string Inline(string text)
    {
        var html = new StringBuilder();
        foreach (var run in MarkdownInline.Parse(text))
        {
            if (run.ImageUrl is not null)
            {
                // An image run writes only its URL and alt text; the continue skips the style and
                // link wrapping below.
                html.Append("<img src=\"").Append(Encode(run.ImageUrl)).Append("\" alt=\"").Append(Encode(run.Text)).Append("\" />");
                continue;
            }

            // Encoding happens once, before wrapping, so the added tags stay raw. Nesting runs
            // from code innermost to the link outermost: a bold, italic, linked "x" becomes
            // <a><em><strong>x</strong></em></a>.
            var part = Encode(run.Text);
            if (run.Style.HasFlag(MdRunStyle.Code)) part = $"<code>{part}</code>";
            if (run.Style.HasFlag(MdRunStyle.Bold)) part = $"<strong>{part}</strong>";
            if (run.Style.HasFlag(MdRunStyle.Italic)) part = $"<em>{part}</em>";
            if (run.Style.HasFlag(MdRunStyle.Strike)) part = $"<del>{part}</del>";
            if (run.Href is not null) part = $"<a href=\"{Encode(run.Href)}\">{part}</a>";
            html.Append(part);
        }

        return html.ToString();
    }

    private static string Encode(string text) => WebUtility.HtmlEncode(text);
}
