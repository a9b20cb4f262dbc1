using System.Xml.Linq;
using Mind.Core.Files.Documents;

namespace Mind.Core.Files.Sheets;

/// <summary>
/// OpenDocument: una hoja, o la primera donde la hay.
/// </summary>
public static class OdsReader
{
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

    /// <summary>Una tabla no define su ancho: una celda infinita estira todas las filas.</summary>
    private const int MaxEmptyRows = 1000;

    public static Sheet Read(byte[] data)
    {
        using System.IO.Compression.ZipArchive archive = OfficeZip.Open(data);
        XDocument content = OfficeZip.Xml(archive, "content.xml")
            ?? throw new InvalidDataException("No es una hoja de OpenDocument: le falta content.xml.");

        XElement? spreadsheet = content.Root?.Element(Office + "body")?.Element(Office + "spreadsheet");
        // Only the first table is read; the other tables are ignored.
        XElement? table = spreadsheet?.Element(Table + "table")
            ?? throw new InvalidDataException("La hoja de OpenDocument no tiene ninguna tabla.");

        List<IReadOnlyList<string>> rows = [];
        // Descendants also reaches rows nested in row groups and header rows.
        foreach (XElement element in table.Descendants(Table + "table-row"))
        {
            List<string> cells = [];
            foreach (XElement cell in element.Elements().Where(e =>
                e.Name == Table + "table-cell" || e.Name == Table + "covered-table-cell"))
            {
                string text = CellText(cell);
                int repeated = Repeat(cell, Table + "number-columns-repeated");
                // A repeated cell is expanded but the row is capped at 1000 cells, so a trailing
                // run of millions of empty columns stays small.
                cells.AddRange(Enumerable.Repeat(text, Math.Min(repeated, MaxEmptyRows - cells.Count)));
                if (cells.Count >= MaxEmptyRows)
                {
                    break;
                }
            }

            int repeats = Repeat(element, Table + "number-rows-repeated");
            bool empty = cells.All(c => c.Length == 0);

            /* Una fila vacía repetida sin fin no aporta nada a la hoja. */
            int times = empty ? Math.Min(repeats, MaxEmptyRows) : repeats;
            for (int i = 0; i < times && rows.Count < 200_000; i++)
            {
                // Repeats share the same list instance, so rows must not be mutated afterwards.
                rows.Add(cells);
            }
            if (rows.Count >= 200_000)
            {
                break;
            }
        }

        return Sheet.Trimmed(table.Attribute(Table + "name")?.Value ?? "Hoja1", rows);
    }

    /// <summary>Los párrafos <c>&lt;text:p&gt;</c> de la celda; si no los hay, su atributo <c>office:value</c>.</summary>
    private static string CellText(XElement cell)
    {
        List<string> paragraphs = [.. cell.Elements(Text + "p").Select(ParagraphText)];
        // Several paragraphs join with newlines; with none, the raw office:value is used, else an
        // empty string.
        return paragraphs.Count > 0 ? string.Join("\n", paragraphs) : cell.Attribute(Office + "value")?.Value ?? string.Empty;
    }

    /// <summary>El texto del párrafo, con los espacios, tabuladores y saltos que el formato guarda como elementos.</summary>
    private static string ParagraphText(XElement paragraph) => string.Concat(paragraph.DescendantNodes().Select(node => node switch
    {
        XText text => text.Value,
        XElement element => OdtReader.Spacing(element) ?? string.Empty,
        _ => string.Empty,
    }));

    private static int Repeat(XElement element, XName attribute)
    {
        // Missing, unparsable or below-one counts become 1.
        return int.TryParse(element.Attribute(attribute)?.Value, out int value) ? Math.Max(1, value) : 1;
    }
}
