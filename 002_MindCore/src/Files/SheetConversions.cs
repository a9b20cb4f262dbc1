/*
 * Reads a spreadsheet from raw bytes, choosing CSV, xlsx or ods by the file name's extension, and
 * writes a Sheet back as xlsx, csv, html or md, chosen by the target format's extension.
 */
using System.Text;
using Mind.Core.Files.Documents;
using Mind.Core.Files.Sheets;

namespace Mind.Core.Files;

/// <summary>Hojas de cálculo: Excel, OpenDocument y CSV.</summary>
public static class SheetConversions
{
    public static Sheet Read(string fileName, byte[] data)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        // Normalize drops the dot, lowercases and maps aliases, so "Notas.CSV" reaches the csv
        // branch; any other extension throws ArgumentException.
        return FileConversions.Normalize(Path.GetExtension(fileName)) switch
        {
            "csv" => CsvFormat.Parse(name, TextDecoding.Decode(data)),
            "xlsx" => XlsxFormat.Read(data),
            "ods" => OdsReader.Read(data),
            var ext => throw new ArgumentException($"Los .{ext} no se leen como hoja de cálculo.", nameof(fileName)),
        };
    }

    /// <summary>
    /// Markdown output puts the sheet name as a top heading above the table.
    /// </summary>
    public static byte[] Write(Sheet sheet, FileFormat target) => target.Extension switch
    {
        "xlsx" => XlsxFormat.Write(sheet),
        "csv" => CsvFormat.Write(sheet),
        "html" => Encoding.UTF8.GetBytes(SheetExport.Html(sheet)),
        "md" => Encoding.UTF8.GetBytes($"# {sheet.Name}\n\n{SheetExport.Markdown(sheet)}\n"),
        _ => throw new ArgumentException($"Una hoja no se escribe como .{target.Extension} aquí.", nameof(target)),
    };
}
