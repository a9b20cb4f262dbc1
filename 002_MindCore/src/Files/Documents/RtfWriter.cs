using System;
using System.Linq;
using System.Text;
using Mind.Core.Export;

namespace Mind.Core.Files.Documents;

/// <summary>
/// Escribe RTF a mano: es un formato de texto y basta con los grupos <c>{ }</c>, las palabras
/// de control y el escape de los caracteres que no son ASCII.
/// </summary>
public static class RtfWriter
{
    /// <summary>
    /// RTF font sizes are in half-points.
    /// </summary>
    private const int BodySize = 22; // medios puntos: 11 pt

    /// <summary>
    /// Twips: 2400 / 1440 is about 1.67 in per column.
    /// </summary>
    private const int CellWidth = 2400;

    /// <summary>
    /// Half-points: level 1 is 20 pt and levels 5 and 6 match the 11 pt body.
    /// </summary>
    private static readonly int[] HeadingSizes = [40, 32, 28, 24, 22, 22];

    public static byte[] Build(string title, string markdown)
    {
        var rtf = new StringBuilder();
        // Declares 1252, the same page the reader assumes by default.
        rtf.Append("{\\rtf1\\ansi\\ansicpg1252\\deff0");

        // Calibri para el texto y Consolas para el código;
        // sin la tabla de fuentes Word sustituye a su antojo.
        rtf.Append("{\\fonttbl{\\f0\\fswiss Calibri;}{\\f1\\fmodern Consolas;}}");
        rtf.Append("\\viewkind4\\uc1\\f0\\fs").Append(BodySize).Append('\n');

        if (!string.IsNullOrWhiteSpace(title))
        {
            Heading(rtf, 1, title);
        }

        foreach (var block in MarkdownBlocks.Parse(markdown))
        {
            Append(rtf, block);
        }

        rtf.Append('}');

        // RTF es ASCII con escapes: cualquier codificación sin BOM lo acepta igual.
        return Encoding.ASCII.GetBytes(rtf.ToString());
    }

    private static void Append(StringBuilder rtf, MdBlock block)
    {
        switch (block)
        {
            case MdHeading heading:
                Heading(rtf, heading.Level, heading.Text);
                break;

            case MdParagraph paragraph:
                rtf.Append("\\pard\\sa160 ");
                for (var i = 0; i < paragraph.Lines.Count; i++)
                {
                    if (i > 0)
                    {
                        rtf.Append("\\line ");
                    }

                    Runs(rtf, paragraph.Lines[i]);
                }

                rtf.Append("\\par").Append('\n');
                break;

            case MdQuote quote:
                rtf.Append("\\pard\\li567\\sa160\\i ");
                Runs(rtf, string.Join(" ", quote.Lines));
                rtf.Append("\\i0\\par").Append('\n');
                break;

            case MdCode code:
                // Cada línea su párrafo para respetar sangría y saltos, en la fuente monoespaciada.
                foreach (var line in code.Code.ReplaceLineEndings("\n").Split('\n'))
                {
                    rtf.Append("\\pard\\f1\\fs20 ").Append(Escape(line))
                        .Append("\\f0\\fs").Append(BodySize).Append("\\par").Append('\n');
                }

                break;

            case MdList list:
                for (var i = 0; i < list.Items.Count; i++)
                {
                    var marker = list.Kind switch
                    {
                        MdListKind.Number => $"{i + 1}.",
                        MdListKind.Task => list.Items[i].IsDone ? "☒" : "☐",
                        _ => "•"
                    };

                    // Twips: a 567 left indent with a -283 first line puts the marker in the
                    // hanging part, and \tab moves to the text.
                    rtf.Append("\\pard\\li567\\fi-283\\sa80 ").Append(Escape(marker)).Append("\\tab ");
                    Runs(rtf, list.Items[i].Text);
                    rtf.Append("\\par").Append('\n');
                }

                break;

            case MdTable table:
                Table(rtf, table);
                break;

            case MdRule:
                rtf.Append("\\pard\\brdrb\\brdrs\\brdrw10\\brsp20 \\par").Append('\n');
                break;
        }
    }

    private static void Heading(StringBuilder rtf, int level, string text)
    {
        // Clamping keeps level 0 or 7 inside the six-entry array.
        var size = HeadingSizes[Math.Clamp(level, 1, 6) - 1];
        // Stored as zero-based; the reader adds 1 back when it rebuilds the "#" count.
        rtf.Append("\\pard\\sb240\\sa120\\outlinelevel").Append(Math.Clamp(level, 1, 6) - 1)
            .Append("\\b\\fs").Append(size).Append(' ');

        // outlinelevel es lo que lee un lector de texto como documento estructurado.
        // Los estilos inline son ignorados deliberadamente: los encabezados son negrita.
        rtf.Append(Escape(MarkdownInline.Plain(text)));

        rtf.Append("\\b0\\fs").Append(BodySize).Append("\\par").Append('\n');
    }

    private static void Table(StringBuilder rtf, MdTable table)
    {
        // Every row gets the widest row's column count, and shorter rows are padded with empty
        // cells.
        var columns = table.Rows.Max(row => row.Count);

        for (var r = 0; r < table.Rows.Count; r++)
        {
            // \cellx es la posición acumulada del borde derecho de cada celda.
            rtf.Append("\\trowd\\trgaph108");
            // With 3 columns the borders fall at 2400, 4800 and 7200.
            for (var c = 1; c <= columns; c++)
            {
                rtf.Append("\\clbrdrt\\brdrs\\clbrdrl\\brdrs\\clbrdrb\\brdrs\\clbrdrr\\brdrs\\cellx")
                    .Append(c * CellWidth);
            }

            rtf.Append(' ');
            for (var c = 0; c < columns; c++)
            {
                rtf.Append("\\pard\\intbl ");
                // The first row is treated as the header and made bold.
                if (r == 0)
                {
                    rtf.Append("\\b ");
                }

                Runs(rtf, c < table.Rows[r].Count ? table.Rows[r][c] : string.Empty);

                if (r == 0)
                {
                    rtf.Append("\\b0 ");
                }

                rtf.Append("\\cell ");
            }

            rtf.Append("\\row").Append('\n');
        }

        // An empty paragraph outside the table ends it, so the next block does not continue the
        // last row.
        rtf.Append("\\pard\\par").Append('\n');
    }

    /// <summary>Los enlaces se escriben como campo <c>HYPERLINK</c>; el resto, con su estilo en un grupo.</summary>
    private static void Runs(StringBuilder rtf, string line)
    {
        foreach (var run in MarkdownInline.Parse(line))
        {
            var text = Escape(run.Text);

            if (run.Href is not null)
            {
                // The field gets its own group, so the underline stays on the anchor text.
                rtf.Append("{\\field{\\*\\fldinst HYPERLINK \"").Append(Escape(run.Href))
                    .Append("\"}{\\fldrslt\\ul ").Append(text).Append("}}");
                continue;
            }

            var style = new StringBuilder();
            if (run.Style.HasFlag(MdRunStyle.Bold)) style.Append("\\b");
            if (run.Style.HasFlag(MdRunStyle.Italic)) style.Append("\\i");
            if (run.Style.HasFlag(MdRunStyle.Strike)) style.Append("\\strike");
            if (run.Style.HasFlag(MdRunStyle.Code)) style.Append("\\f1");

            // Grouping limits the style to this run, so no \b0 or \i0 is needed afterwards.
            rtf.Append(style.Length > 0 ? "{" + style + " " + text + "}" : text);
        }
    }

    /// <summary>
    /// <c>\</c>, <c>{</c> y <c>}</c> llevan barra delante; todo lo de fuera de ASCII, como
    /// <c>\u</c> con signo y el carácter de reemplazo que siga a la palabra de código.
    /// </summary>
    private static string Escape(string text)
    {
        var escaped = new StringBuilder(text.Length);

        foreach (var symbol in text)
        {
            switch (symbol)
            {
                case '\\' or '{' or '}':
                    escaped.Append('\\').Append(symbol);
                    break;

                case '\t':
                    escaped.Append("\\tab ");
                    break;

                // Line breaks become spaces so the text stays in a single paragraph.
                case '\n' or '\r':
                    escaped.Append(' ');
                    break;

                case > '\x7f':
                    // \u espera un entero con signo: los códigos por encima de 32767 llegan negativos.
                    escaped.Append("\\u").Append(((short)symbol).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('?');
                    break;

                default:
                    escaped.Append(symbol);
                    break;
            }
        }

        return escaped.ToString();
    }
}
