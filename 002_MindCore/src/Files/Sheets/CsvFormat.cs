/*
 * Parses CSV text into a Sheet with a character-by-character state machine, after guessing the
 * separator from the first line. Writes a Sheet back as comma-separated UTF-8 with a BOM and CRLF
 * row ends, quoting cells that need it.
 */
using System.Text;

namespace Mind.Core.Files.Sheets;

/// <summary>
/// CSV – lo que dejan las pasarelas y lo primero que mandan escuelas y ayuntamientos
/// cuando no es Excel.
/// </summary>
public static class CsvFormat
{
    /// <summary>Los separadores que se prueban: <c>,</c>, <c>;</c> y tabulador.</summary>
    private static readonly char[] Separators = [',', ';', '\t'];

    public static Sheet Parse(string name, string text)
    {
        // The separator is fixed before parsing, so a file cannot mix separators.
        char separator = GuessSeparator(text);
        List<IReadOnlyList<string>> rows = [];
        List<string> current = [];
        StringBuilder cell = new();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted cell is one literal quote: "a""b" gives a"b, and
                // i skips the second quote.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    // Closing the quote does not end the cell; characters up to the next separator
                    // still append to it.
                    quoted = false;
                }
                else
                {
                    cell.Append(c);
                }
            }
            else if (c == '"' && cell.Length == 0)
            {
                // A quote opens quoting only at the start of a cell; a quote in mid-cell is kept
                // as text.
                quoted = true;
            }
            else if (c == separator)
            {
                current.Add(cell.ToString());
                cell.Clear();
            }
            else if (c is '\n' or '\r')
            {
                // CRLF counts as one row end; a lone CR or LF also ends a row. Line breaks inside
                // quotes stay in the cell.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                current.Add(cell.ToString());
                cell.Clear();
                rows.Add(current);
                current = [];

                /* Un CSV enorme no se lee entero. */
                if (rows.Count >= 200_000)
                {
                    // Stops after 200,000 rows and drops the rest of the text.
                    break;
                }
            }
            else
            {
                cell.Append(c);
            }
        }

        // Keeps a last row that has no trailing line break; text ending in a line break adds no
        // empty row.
        if (cell.Length > 0 || current.Count > 0)
        {
            current.Add(cell.ToString());
            rows.Add(current);
        }

        return Sheet.Trimmed(name, rows);
    }

    public static byte[] Write(Sheet sheet)
    {
        StringBuilder builder = new();
        foreach (IReadOnlyList<string> row in sheet.Rows)
        {
            builder.Append(string.Join(",", row.Select(Quote))).Append("\r\n");
        }
        // The UTF-8 BOM goes before the text.
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(builder.ToString())).ToArray();
    }

    /// <summary>El carácter que más aparece – Excel en español usa <c>;</c>, el resto <c>,</c>.</summary>
    private static char GuessSeparator(string text)
    {
        Dictionary<char, int> count = [];
        bool quoted = false;
        foreach (char c in text)
        {
            if (c == '"')
            {
                // Separators inside quoted header cells are not counted.
                quoted = !quoted;
            }
            else if (!quoted && c is '\n' or '\r')
            {
                break; /* con la primera línea basta */
            }
            else if (!quoted && Array.IndexOf(Separators, c) >= 0)
            {
                count[c] = count.GetValueOrDefault(c) + 1;
            }
        }
        // For "a;b;c,d", ';' counts 2 and ',' counts 1, so ';' wins. A first line with no
        // separators falls back to a comma.
        return count.Count == 0 ? ',' : count.MaxBy(pair => pair.Value).Key;
    }

    /// <summary>
    /// Example: say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Quote(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r', ';']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
