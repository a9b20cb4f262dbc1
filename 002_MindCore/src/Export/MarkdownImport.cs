using Mind.Core.Files;

namespace Mind.Core.Export;

/// <summary>Un Markdown cualquiera hecho documento: el primer <c># Título</c> es el título y el resto, el cuerpo.</summary>
public static class MarkdownImport
{
    /// <summary>Sin un <c># Título</c> delante, el título es el nombre del fichero sin extensión.</summary>
    public static MarkdownDocument Parse(string fileName, string markdown)
    {
        var text = (markdown ?? string.Empty).ReplaceLineEndings("\n").TrimStart('\uFEFF').Trim('\n');
        var firstLine = text.Split('\n', 2)[0];
        if (firstLine.StartsWith("# ", StringComparison.Ordinal) && MarkdownInline.Plain(firstLine[2..]).Trim() is { Length: > 0 } title)
        {
            return new MarkdownDocument(title, text[firstLine.Length..].Trim('\n'));
        }

        return new MarkdownDocument(Path.GetFileNameWithoutExtension(fileName).Trim(), text);
    }
}
