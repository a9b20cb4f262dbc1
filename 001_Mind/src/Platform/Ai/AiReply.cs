using System.Text.RegularExpressions;

namespace Mind.Ai;

/// <summary>Una página que la respuesta pide crear (&lt;pagina_nueva titulo="…"&gt;…&lt;/pagina_nueva&gt;).</summary>
public sealed record AiNewPage(string Title, string Content);

/// <summary>Una respuesta leída: la nota, el título, las páginas nuevas y el texto que queda para la burbuja del chat.</summary>
public sealed record AiReply(string? Note, string? Title, IReadOnlyList<AiNewPage> Pages, string Chat)
{
    private static readonly Regex NoteTag = new("<nota>(.*?)</nota>", RegexOptions.Singleline);
    private static readonly Regex TitleTag = new("<titulo>(.*?)</titulo>", RegexOptions.Singleline);
    private static readonly Regex PageTag = new("<pagina_nueva\\s+titulo=\"([^\"]*)\">(.*?)</pagina_nueva>", RegexOptions.Singleline);
    private static readonly Regex Marker = new("<pagina_nueva\\s+titulo=\"([^\"]*)\">|</?(?:nota|titulo|pagina_nueva)>");
    private static readonly Regex Blank = new("\n{3,}");

    /// <summary>
    /// Lee la primera &lt;nota&gt;, el primer &lt;titulo&gt; y cada &lt;pagina_nueva&gt;; lo que queda fuera de ellos es el
    /// chat. Una respuesta sin etiquetas es solo chat.
    /// </summary>
    public static AiReply Parse(string text)
    {
        Match note = NoteTag.Match(text);
        Match title = TitleTag.Match(text);
        List<AiNewPage> pages = [.. PageTag.Matches(text).Select(m => new AiNewPage(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()))];
        string chat = PageTag.Replace(TitleTag.Replace(NoteTag.Replace(text, ""), ""), "");
        return new AiReply(note.Success ? note.Groups[1].Value.Trim() : null,
            title.Success ? title.Groups[1].Value.Trim() : null,
            pages,
            Blank.Replace(chat, "\n\n").Trim());
    }

    /// <summary>
    /// La respuesta tal como se enseña (RenderAiMarkdown): sin las marcas de las etiquetas, con su contenido; de cada
    /// página nueva queda su título en una línea. Sirve también a medias, mientras llega.
    /// </summary>
    public static string Render(string text) =>
        Blank.Replace(Marker.Replace(text, m => m.Groups[1].Success ? m.Groups[1].Value + "\n" : ""), "\n\n").Trim();
}
