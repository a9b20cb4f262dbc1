using System.Text;
using Mind.Core.Export;
using Mind.Core.Files.Documents;

namespace Mind.Core.Files;

/// <summary>
/// Entrar y salir de otros documentos: Mind es Markdown, pero la gente tiene Word, ODT, RTF, HTML y EPUB.
/// Aquí se leen como Markdown con su título y se escriben en el formato que se pida.
/// </summary>
public static class DocumentConversions
{
    /// <summary>Si Mind sabe leerlo: Markdown, texto plano, HTML, Word, ODT, RTF y EPUB.</summary>
    public static bool CanRead(FileFormat format) =>
        format == FileConversions.Md || format == FileConversions.Txt || format == FileConversions.Html
        || format == FileConversions.Docx || format == FileConversions.Odt || format == FileConversions.Rtf
        || format == FileConversions.Epub;

    /// <summary>Si Mind sabe escribirlo: Markdown, texto plano, HTML, Word y RTF.</summary>
    public static bool CanWrite(FileFormat format) =>
        format == FileConversions.Md || format == FileConversions.Txt || format == FileConversions.Html
        || format == FileConversions.Docx || format == FileConversions.Rtf;

    /// <summary>
    /// Un documento leído, como Markdown y con su título. El título que trae el propio formato (HTML o EPUB)
    /// se usa cuando el Markdown no da uno mejor que el nombre del fichero.
    /// </summary>
    public static MarkdownDocument Read(string fileName, byte[] data)
    {
        // An unknown extension fails here. A known format that cannot be read fails in the default
        // case.
        var format = FileConversions.Find(Path.GetExtension(fileName))
            ?? throw new ArgumentException($"Mind no sabe leer «{fileName}».", nameof(fileName));

        switch (format.Extension)
        {
            case "md" or "txt":
                return FromMarkdown(fileName, TextDecoding.Decode(data));
            case "html":
            {
                var html = TextDecoding.Decode(data);
                return FromMarkdown(fileName, HtmlToMarkdown.Convert(html), HtmlToMarkdown.Title(html));
            }
            case "docx":
                return FromMarkdown(fileName, DocxReader.ToMarkdown(data));
            case "odt":
                return FromMarkdown(fileName, OdtReader.ToMarkdown(data));
            case "rtf":
                // RTF is decoded to text before parsing, while Word and ODT readers take the raw
                // bytes.
                return FromMarkdown(fileName, RtfReader.ToMarkdown(TextDecoding.Decode(data)));
            case "epub":
            {
                var (title, markdown) = EpubReader.Read(data);
                return FromMarkdown(fileName, markdown, title);
            }
            default:
                throw new ArgumentException($"Los .{format.Extension} no se leen como documento aquí.", nameof(fileName));
        }
    }

    /// <summary>
    /// Un Markdown cualquiera hecho documento de Mind, con su título. Si el Markdown no da más título que el
    /// nombre del fichero y hay <paramref name="preferredTitle"/>, se queda ese; si no hay ninguno, "Documento".
    /// </summary>
    public static MarkdownDocument FromMarkdown(string fileName, string markdown, string? preferredTitle = null)
    {
        var imported = MarkdownImport.Parse(fileName, markdown);
        var heuristicTitle = Path.GetFileNameWithoutExtension(fileName).Trim();
        // The format's own title wins only when the Markdown yields nothing better than the file
        // name. For "notas.html" whose Markdown gives "notas", a non-blank preferred title
        // replaces it. Any other imported title is kept.
        var title = imported.Title != heuristicTitle || string.IsNullOrWhiteSpace(preferredTitle)
            ? imported.Title
            : preferredTitle.Trim();
        // A blank title, such as a file named only by an extension, falls back to "Documento".
        return new MarkdownDocument(title.Length == 0 ? "Documento" : title, imported.Markdown);
    }

    /// <summary>El documento escrito en un formato: su texto, o los bytes que son el Word que es.</summary>
    public static byte[] Write(MarkdownDocument document, FileFormat target, DateTimeOffset now)
    {
        switch (target.Extension)
        {
            case "md":
                return Utf8(Markdown(document));
            case "txt":
                return Utf8(PlainText(document));
            case "html":
                return Utf8(Html(document));
            case "docx":
                return DocxWriter.Build(document.Title, document.Markdown, now);
            case "rtf":
                return RtfWriter.Build(document.Title, document.Markdown);
            default:
                throw new ArgumentException($"Los .{target.Extension} no se escriben aquí.", nameof(target));
        }
    }

    /// <summary>El documento como página HTML.</summary>
    public static string Html(MarkdownDocument document) => MarkdownToHtml.Document(document.Title, document.Markdown);

    /// <summary>El documento como hoja para imprimir o para PDF.</summary>
    public static string PrintHtml(MarkdownDocument document, DateTimeOffset date) =>
        MarkdownToHtml.PrintDocument(document.Title, document.Markdown, date);

    /// <summary>El documento como Markdown, con su título como encabezado.</summary>
    private static string Markdown(MarkdownDocument document) =>
        $"# {document.Title}\n\n{document.Markdown.ReplaceLineEndings("\n").Trim('\n')}\n";

    /// <summary>Sus encabezados, sus listas, sus citas y sus separadores, como texto corrido.</summary>
    private static string PlainText(MarkdownDocument document)
    {
        var text = new StringBuilder();
        // The underline is capped at 60 characters, so an 80-character title gets 60 '='.
        text.Append(document.Title).Append('\n').Append(new string('=', Math.Min(document.Title.Length, 60))).Append("\n\n");
        // Line endings are normalised first so a CRLF file does not leave '\r' on every line.
        foreach (var line in document.Markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            text.Append(MarkdownInline.Plain(TextLine(line))).Append('\n');
        }

        return text.ToString();
    }

    private static string TextLine(string line)
    {
        var body = line.TrimStart();
        // This keeps the leading whitespace so list items stay nested. For "  - a", the body is "-
        // a" and the indent is two spaces.
        var indent = line[..^body.Length];
        // Headings and quotes drop their indentation, unlike list items.
        if (body.StartsWith('#')) return body.TrimStart('#').TrimStart();
        // The checkbox cases must come before the "- " bullet case. Otherwise "- [ ] tarea" would
        // become "• [ ] tarea".
        if (body.StartsWith("- [ ] ", StringComparison.Ordinal)) return indent + "☐ " + body[6..];
        // Because of the ignore-case comparison, "- [X] " also counts as checked.
        if (body.StartsWith("- [x] ", StringComparison.OrdinalIgnoreCase)) return indent + "☒ " + body[6..];
        if (body.StartsWith("- ", StringComparison.Ordinal) || body.StartsWith("* ", StringComparison.Ordinal))
        {
            return indent + "• " + body[2..];
        }

        if (body.StartsWith('>')) return body.TrimStart('>').TrimStart();
        // Only an exact "---" after left trimming becomes a rule. Trailing spaces or "***" pass
        // through unchanged.
        if (body == "---") return new string('─', 20);
        return line;
    }

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
}
