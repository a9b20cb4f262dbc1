/*
 * Shared helpers for ZIP-based document formats: they open the archive, read a part as text or
 * XML, join blocks, and build markdown tables. Errors from the archive or the XML parser are
 * rethrown as InvalidDataException with a readable message. A missing part yields null, so each
 * caller decides whether that part is required.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Mind.Core.Files.Documents;

/// <summary>Abrir el contenedor ZIP de los documentos de oficina y leer sus partes.</summary>
internal static class OfficeZip
{
    public static ZipArchive Open(byte[] data)
    {
        try
        {
            return new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException("El archivo está dañado o no es del formato que dice su extensión.", ex);
        }
    }

    public static string Text(ZipArchive zip, string path)
    {
        // Tries the exact entry name first, then a case-insensitive match over all entries.
        var entry = zip.GetEntry(path) ?? zip.Entries.FirstOrDefault(e => e.FullName.Equals(path, System.StringComparison.OrdinalIgnoreCase));
        if (entry is null) return null;
        // Decodes as UTF-8 unless a byte order mark says otherwise.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public static XDocument Xml(ZipArchive zip, string path)
    {
        var text = Text(zip, path);
        if (text is null) return null;
        try
        {
            // Whitespace-only text nodes are kept, so text made only of spaces is not dropped on
            // parse.
            return XDocument.Parse(text, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("El archivo está dañado: no se pudo leer " + path + ".", ex);
        }
    }

    /// <summary>Junta los bloques en orden: dos items de lista seguidos quedan pegados y el resto, separados.</summary>
    public static string Join(IReadOnlyList<(string Text, bool List)> blocks)
    {
        // For example, [paragraph, item, item, table] gives the paragraph, a blank line, the two
        // items on adjacent lines, a blank line, then the table.
        var builder = new StringBuilder();
        for (var i = 0; i < blocks.Count; i++)
        {
            if (i > 0)
                builder.Append(blocks[i].List && blocks[i - 1].List ? "\n" : "\n\n");
            builder.Append(blocks[i].Text);
        }
        return builder.ToString();
    }
}

/// <summary>Convierte filas de celdas en una tabla markdown.</summary>
internal static class MarkdownTable
{
    public static string Build(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        if (rows.Count == 0) return string.Empty;
        var width = rows.Max(row => row.Count);
        // Short rows are padded with empty cells up to the widest row: rows [a, b] and [c] give "|
        // a | b |" and "| c |  |".
        var lines = rows.Select(row => "| " + string.Join(" | ", row.Select(Cell).Concat(Enumerable.Repeat(string.Empty, width - row.Count))) + " |").ToList();
        // The separator goes after the first line, so the first row always acts as the header.
        lines.Insert(1, "| " + string.Join(" | ", Enumerable.Repeat("---", width)) + " |");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Line breaks become spaces and pipes are escaped so a cell cannot split its row.
    /// </summary>
    private static string Cell(string text) => text.ReplaceLineEndings(" ").Replace("|", "\\|").Trim();
}
