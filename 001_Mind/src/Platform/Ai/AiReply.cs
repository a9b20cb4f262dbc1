namespace Mind.Ai;

// CONTRACT (issue 8)
public sealed record AiNewPage(string Title, string Content);

/// <summary>A reply read: the note, the title, the new pages, and the text left for the chat bubble.</summary>
public sealed record AiReply(string? Note, string? Title, IReadOnlyList<AiNewPage> Pages, string Chat)
{
    public static AiReply Parse(string text) => throw new NotImplementedException();

    /// <summary>The reply as shown (RenderAiMarkdown): the tags taken out.</summary>
    public static string Render(string text) => throw new NotImplementedException();
}
