using System.Text;

namespace Mind.Core.Files.Documents;

/// <summary>
/// Junta trozos de texto con estilo y los escribe como Markdown en línea. El texto no se escapa: lo que ya
/// es Markdown vuelve a entrar tal cual.
/// </summary>
public sealed class InlineMarkdown
{
    private readonly List<(StringBuilder Text, bool Bold, bool Italic, string? Href)> _runs = [];

    public void Add(string text, bool bold, bool italic, string? href)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (_runs.Count > 0 && _runs[^1] is var last && last.Bold == bold && last.Italic == italic && last.Href == href)
            last.Text.Append(text);
        else
            _runs.Add((new StringBuilder(text), bold, italic, href));
    }

    public override string ToString()
    {
        var markdown = new StringBuilder();
        foreach (var (builder, bold, italic, href) in _runs)
        {
            var text = builder.ToString();
            if (href is not null)
            {
                // Inside a link the label stays plain: "[**a**](b)" would keep the asterisks.
                var label = text.ReplaceLineEndings(" ").Replace("]", "", StringComparison.Ordinal);
                if (label.Trim().Length == 0) markdown.Append(text);
                else Wrap(markdown, label, "[", "](" + Target(href) + ")");
            }
            // Bold wins when both are set: "***x***" reads back as "*x*".
            else if (bold) Lines(markdown, text, "**");
            else if (italic) Lines(markdown, text, "*");
            else markdown.Append(text);
        }

        return markdown.ToString();
    }

    /// <summary>Cada línea lleva sus marcas, que no cruzan un salto.</summary>
    private static void Lines(StringBuilder markdown, string text, string mark)
    {
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) markdown.Append('\n');
            Wrap(markdown, lines[i].Replace(mark, "", StringComparison.Ordinal), mark, mark);
        }
    }

    /// <summary>Las marcas van pegadas al texto y los espacios de los lados quedan fuera.</summary>
    private static void Wrap(StringBuilder markdown, string text, string open, string close)
    {
        var core = text.Trim();
        if (core.Length == 0)
        {
            markdown.Append(text);
            return;
        }

        var start = text.IndexOf(core, StringComparison.Ordinal);
        markdown.Append(text, 0, start).Append(open).Append(core).Append(close).Append(text, start + core.Length, text.Length - start - core.Length);
    }

    /// <summary>Un enlace de Markdown acaba en el primer espacio o paréntesis.</summary>
    private static string Target(string href) =>
        href.Trim().Replace(" ", "%20", StringComparison.Ordinal).Replace(")", "%29", StringComparison.Ordinal);
}
