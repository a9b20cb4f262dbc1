/*
 * Converts between Markdown and the editor's block JSON in both directions. Blocks parses Markdown
 * with MarkdownBlocks, builds each block's inline runs through Inline and Text, and collects one
 * plain-text entry per block. Apply uses Blocks and either returns the result or appends it to the
 * current page. Markdown walks stored blocks back into Markdown, rendering their runs through the
 * private overload. TryParse is shared by Apply and Markdown, so a body that is not a JSON array
 * counts as an empty page.
 */
using System.Text;
using System.Text.Json.Nodes;
using Mind.Core.Editor;
using Mind.Core.Export;
using Mind.Core.Files.Documents;

namespace Mind.Platform;

/// <summary>
/// Writes Markdown (the AI's note) into a page body: the editor's blocks
/// (<c>[{"type","props","content","children"}]</c>) and their plain text, appended or in place of all.
/// </summary>
public static class NoteContent
{
    public static (string Json, string Text) Apply(string contentJson, string contentText, string markdown, NoteApplyMode mode)
    {
        // Parsing comes before the mode check because both modes need the new blocks and text.
        var (blocks, text) = Blocks(markdown);
        if (mode == NoteApplyMode.Replace) return (blocks.ToJsonString(), text);
        // Appending keeps the blocks already there; an unreadable body counts as empty.
        var current = TryParse(contentJson);
        // A JsonNode can belong to only one parent, so each block is detached before it is added
        // to the current array; ToList snapshots the array so removing items does not disturb the
        // loop.
        foreach (var block in blocks.ToList()) { blocks.Remove(block); current.Add(block); }
        // An empty body takes just the new text; otherwise the two are joined by a newline, so "a"
        // plus "b" gives "a\nb".
        return (current.ToJsonString(), contentText.Length == 0 ? text : $"{contentText}\n{text}");
    }

    /// <summary>The Markdown's blocks and their plain text, one line a block.</summary>
    public static (JsonArray Blocks, string Text) Blocks(string markdown)
    {
        var blocks = new JsonArray();
        var lines = new List<string>();
        void Add(string type, string text, JsonObject? props = null)
        {
            blocks.Add(new JsonObject
            {
                ["type"] = type, ["props"] = props ?? new JsonObject(), ["content"] = Inline(text), ["children"] = new JsonArray(),
            });
            lines.Add(MarkdownInline.Plain(text));
        }
        foreach (var block in MarkdownBlocks.Parse(markdown))
        {
            switch (block)
            {
                // Levels above 3 are capped, so a level-5 heading is stored as 3 and comes back
                // from Markdown as "###".
                case MdHeading h: Add("heading", h.Text, new JsonObject { ["level"] = Math.Min(h.Level, 3) }); break;
                case MdParagraph p: Add("paragraph", string.Join("\n", p.Lines)); break;
                case MdQuote q: Add("quote", string.Join("\n", q.Lines)); break;
                case MdCode c:
                    // Code is a single unstyled run that is never parsed as inline Markdown, so
                    // its marks stay literal; a missing language is stored as "text", and Markdown
                    // drops it again.
                    blocks.Add(new JsonObject
                    {
                        ["type"] = "codeBlock", ["props"] = new JsonObject { ["language"] = c.Language ?? "text" },
                        ["content"] = new JsonArray(Text(c.Code, MdRunStyle.None)), ["children"] = new JsonArray(),
                    });
                    lines.Add(c.Code);
                    break;
                case MdList l:
                    // Each list item becomes its own block, and only task items carry a "checked"
                    // prop.
                    foreach (var item in l.Items)
                        Add(l.Kind switch { MdListKind.Number => "numberedListItem", MdListKind.Task => "checkListItem", _ => "bulletListItem" },
                            item.Text, l.Kind == MdListKind.Task ? new JsonObject { ["checked"] = item.IsDone } : null);
                    break;
                case MdTable t:
                    // Tables are flattened into one paragraph per row with cells joined by " | ",
                    // so they come back from Markdown as plain paragraphs rather than a table.
                    foreach (var row in t.Rows) Add("paragraph", string.Join(" | ", row));
                    break;
            }
        }
        return (blocks, string.Join("\n", lines));
    }

    /// <summary>The page's blocks as Markdown: the inverse of Blocks, for the blocks and styles that it writes.</summary>
    public static string Markdown(string contentJson)
    {
        var markdown = new StringBuilder();
        // number counts a run of numbered items and is reset to 0 by any other block type, so
        // numbered, numbered, paragraph, numbered gives 1, 2, 1.
        var (previous, number) = ("", 0);
        foreach (var block in TryParse(contentJson).OfType<JsonObject>())
        {
            var type = (string?)block["type"] ?? "";
            var props = block["props"] as JsonObject;
            var content = block["content"] as JsonArray ?? [];
            var text = Markdown(content);
            number = type == "numberedListItem" ? number + 1 : 0;
            // Items of one list go line after line; every other block is set apart by a blank line.
            if (markdown.Length > 0) markdown.Append(type == previous && type.EndsWith("ListItem") ? "\n" : "\n\n");
            markdown.Append(type switch
            {
                "heading" => $"{new string('#', Math.Clamp((int?)props?["level"] ?? 1, 1, 6))} {text}",
                "quote" => "> " + text.Replace("\n", "\n> "),
                "codeBlock" => $"```{((string?)props?["language"] is { } language and not "text" ? language : "")}\n{string.Concat(content.Select(run => (string?)run?["text"]))}\n```",
                "bulletListItem" => "- " + text,
                "numberedListItem" => $"{number}. {text}",
                "checkListItem" => $"- [{((bool?)props?["checked"] == true ? "x" : " ")}] {text}",
                _ => text,
            });
            previous = type;
        }
        return markdown.ToString();
    }

    /// <summary>A block's runs through the core's InlineMarkdown; code and strike marks go in with the text.</summary>
    private static string Markdown(JsonArray content)
    {
        var markdown = new InlineMarkdown();
        foreach (var run in content.OfType<JsonObject>())
        {
            var href = (string?)run["type"] == "link" ? (string?)run["href"] : null;
            // Inside a link, each nested text piece takes the link's href; any other run is its
            // own single piece.
            foreach (var piece in href is null ? [run] : (run["content"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var text = (string?)piece["text"] ?? "";
                bool Has(string style) => (bool?)piece["styles"]?[style] == true;
                // Code is wrapped first and strike goes outside it, so "x" with both becomes
                // "~~`x`~~"; empty text gets no marks.
                if (text.Length > 0 && Has("code")) text = $"`{text}`";
                if (text.Length > 0 && Has("strike")) text = $"~~{text}~~";
                markdown.Add(text, Has("bold"), Has("italic"), href);
            }
        }
        return markdown.ToString();
    }

    private static JsonArray Inline(string text)
    {
        var content = new JsonArray();
        foreach (var run in MarkdownInline.Parse(text))
            content.Add(run.Href is { } href
                ? new JsonObject { ["type"] = "link", ["href"] = href, ["content"] = new JsonArray(Text(run.Text, run.Style)) }
                : Text(run.ImageUrl ?? run.Text, run.Style));
        return content;
    }

    private static JsonObject Text(string text, MdRunStyle style)
    {
        var styles = new JsonObject();
        // Only the flags that are set are written, so an unstyled run has an empty styles object.
        if (style.HasFlag(MdRunStyle.Bold)) styles["bold"] = true;
        if (style.HasFlag(MdRunStyle.Italic)) styles["italic"] = true;
        if (style.HasFlag(MdRunStyle.Strike)) styles["strike"] = true;
        if (style.HasFlag(MdRunStyle.Code)) styles["code"] = true;
        return new JsonObject { ["type"] = "text", ["text"] = text, ["styles"] = styles };
    }

    private static JsonArray TryParse(string json)
    {
        // Invalid JSON and valid JSON that is not an array both give a new empty array.
        try { return JsonNode.Parse(json) as JsonArray ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }
}
