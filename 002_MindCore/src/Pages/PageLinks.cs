using System.Collections.Generic;
using System.Text.Json;

namespace Mind.Core.Pages;

// Server-side extraction of pageLink targets from stored ProseMirror content.
// Parses the document with System.Text.Json and walks the tree for nodes of
// type "pageLink" — no regex, so whitespace/key order can't break it, and
// resilient to JSON documents that aren't valid agreed format-documents.
public static class PageLinks
{
    public const string InlineType = "pageLink";
    const int MaxDepth = 256; // guard against deeply nested input

    /// Collect the set of referenced note (page) ids from a ProseMirror doc
    /// string. Does NOT validate target existence. Malformed JSON or
    /// over-depth just yield none.
    public static IReadOnlySet<System.Guid> Extract(string? contentJson)
    {
        // A HashSet drops duplicates, so a page linked three times appears once.
        var targets = new HashSet<System.Guid>();
        // Skips parsing when the text can't contain a pageLink type string at all.
        if (string.IsNullOrWhiteSpace(contentJson)
            || !contentJson.Contains(InlineType, System.StringComparison.Ordinal))
            return targets;
        try
        {
            // Exceeding MaxDepth throws JsonException during parsing, before any walk, so an
            // over-deep document yields an empty set rather than a partial one.
            using var document = JsonDocument.Parse(contentJson,
                new JsonDocumentOptions { MaxDepth = MaxDepth });
            Collect(document.RootElement, targets);
        }
        catch (JsonException)
        {
        }
        return targets;
    }

    /// <summary>
    /// Recursion depth stays within MaxDepth because Parse already rejected deeper input.
    /// </summary>
    static void Collect(JsonElement element, HashSet<System.Guid> targets)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // Ids that aren't strings or don't parse as a Guid are skipped silently.
                if (element.TryGetProperty("type", out var type)
                    && type.ValueKind == JsonValueKind.String
                    && type.GetString() == InlineType
                    && element.TryGetProperty("props", out var props)
                    && props.ValueKind == JsonValueKind.Object
                    && props.TryGetProperty("pageId", out var pageId)
                    && pageId.ValueKind == JsonValueKind.String
                    && System.Guid.TryParse(pageId.GetString(), out var target))
                    targets.Add(target);
                // Children of a matching node are still walked, so nested links are found too.
                foreach (var property in element.EnumerateObject())
                    Collect(property.Value, targets);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    Collect(item, targets);
                break;
        }
    }
}
