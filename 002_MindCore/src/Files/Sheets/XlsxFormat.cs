using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Mind.Core.Files.Documents;

namespace Mind.Core.Files.Sheets;

/// <summary>Excel (.xlsx): se lee la primera hoja y se escribe una sola, con las celdas como texto.</summary>
public static class XlsxFormat
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Main = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

    /// <summary>Como en CSV y ODS, un libro enorme no se lee entero.</summary>
    private const int MaxRows = 200_000;

    public static Sheet Read(byte[] data)
    {
        using var zip = OfficeZip.Open(data);
        var workbook = OfficeZip.Xml(zip, "xl/workbook.xml")
            ?? throw new InvalidDataException("No es un libro de Excel: le falta xl/workbook.xml.");
        var first = workbook.Root?.Element(S + "sheets")?.Element(S + "sheet")
            ?? throw new InvalidDataException("El libro de Excel no tiene ninguna hoja.");
        var id = first.Attribute(R + "id")?.Value;
        var target = OfficeZip.Xml(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(OfficePackage.Rel + "Relationship")
            .FirstOrDefault(r => r.Attribute("Id")?.Value == id)?.Attribute("Target")?.Value ?? "worksheets/sheet1.xml";
        var worksheet = OfficeZip.Xml(zip, target.StartsWith('/') ? target[1..] : "xl/" + target)
            ?? throw new InvalidDataException("Falta la primera hoja del libro de Excel.");
        var shared = (OfficeZip.Xml(zip, "xl/sharedStrings.xml")?.Root?.Elements(S + "si") ?? [])
            .Select(CellText).ToList();
        var dates = DateStyles(OfficeZip.Xml(zip, "xl/styles.xml")?.Root);

        List<IReadOnlyList<string>> rows = [];
        foreach (var row in worksheet.Root?.Element(S + "sheetData")?.Elements(S + "row") ?? [])
        {
            // Rows may skip numbers; the missing ones are empty.
            var number = int.TryParse(row.Attribute("r")?.Value, out var r) ? r : rows.Count + 1;
            while (rows.Count < Math.Min(number - 1, MaxRows)) rows.Add([]);
            if (rows.Count >= MaxRows) break;

            List<string> cells = [];
            foreach (var cell in row.Elements(S + "c"))
            {
                var column = Column(cell.Attribute("r")?.Value) ?? cells.Count;
                while (cells.Count < column) cells.Add(string.Empty);
                cells.Add(Value(cell, shared, dates));
            }

            rows.Add(cells);
        }

        return Sheet.Trimmed(first.Attribute("name")?.Value ?? "Hoja1", rows);
    }

    public static byte[] Write(Sheet sheet)
    {
        var rows = sheet.Rows.Select((row, r) => new XElement(S + "row", new XAttribute("r", r + 1),
            row.Select((text, c) => (text, c)).Where(cell => cell.text.Length > 0).Select(cell =>
                new XElement(S + "c", new XAttribute("r", ColumnName(cell.c) + (r + 1)), new XAttribute("t", "inlineStr"),
                    new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), cell.text))))));
        return OfficePackage.Build(
        [
            ("xl/workbook.xml", Main + "sheet.main+xml", new XDocument(new XElement(S + "workbook",
                new XAttribute(XNamespace.Xmlns + "r", R),
                new XElement(S + "sheets", new XElement(S + "sheet", new XAttribute("name", SheetName(sheet.Name)),
                    new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1")))))),
            ("xl/_rels/workbook.xml.rels", "", OfficePackage.Relationships(
                [("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet1.xml")])),
            ("xl/worksheets/sheet1.xml", Main + "worksheet+xml", new XDocument(new XElement(S + "worksheet", new XElement(S + "sheetData", rows)))),
        ]);
    }

    /// <summary>El texto de una celda según su tipo: compartido, en línea, booleano, fórmula, error, fecha o número.</summary>
    private static string Value(XElement cell, IReadOnlyList<string> shared, ISet<int> dates)
    {
        var value = cell.Element(S + "v")?.Value ?? string.Empty;
        return cell.Attribute("t")?.Value switch
        {
            "s" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index < shared.Count ? shared[index] : string.Empty,
            "inlineStr" => cell.Element(S + "is") is { } inline ? CellText(inline) : string.Empty,
            "b" => value == "1" ? "TRUE" : "FALSE",
            null or "n" when int.TryParse(cell.Attribute("s")?.Value, out var style) && dates.Contains(style)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is >= 0 and < 2958466 => Date(serial),
            _ => value,
        };
    }

    /// <summary>Una fecha de Excel (días desde 1899-12-30) como <c>2026-03-14</c>, con su hora si la tiene; una hora sola como <c>09:30:00</c>.</summary>
    private static string Date(double serial)
    {
        var date = DateTime.FromOADate(serial);
        return date.ToString(serial < 1 ? "HH:mm:ss" : date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Los estilos de celda (su posición en <c>cellXfs</c>) con formato de fecha u hora: los de fábrica 14 a 22 y 45 a 47,
    /// y los propios cuyo código, sin textos entre comillas ni corchetes, lleva año, día, hora o segundos.
    /// </summary>
    private static HashSet<int> DateStyles(XElement? styles)
    {
        var own = (styles?.Element(S + "numFmts")?.Elements(S + "numFmt") ?? [])
            .Where(f => Regex.IsMatch(Regex.Replace(f.Attribute("formatCode")?.Value ?? "", @"""[^""]*""|\[[^\]]*]|\\.", ""), "[ydhs]", RegexOptions.IgnoreCase))
            .Select(f => f.Attribute("numFmtId")?.Value).ToHashSet();
        return (styles?.Element(S + "cellXfs")?.Elements(S + "xf") ?? []).Select((xf, i) => (Id: xf.Attribute("numFmtId")?.Value, Index: i))
            .Where(xf => int.TryParse(xf.Id, out var id) && id is >= 14 and <= 22 or >= 45 and <= 47 || own.Contains(xf.Id))
            .Select(xf => xf.Index).ToHashSet();
    }

    /// <summary>El texto de una cadena, también la de varios trozos con formato, sin las guías fonéticas.</summary>
    private static string CellText(XElement text) =>
        string.Concat(text.Descendants(S + "t").Where(t => t.Parent?.Name != S + "rPh").Select(t => t.Value));

    /// <summary>La columna de una referencia como <c>AB12</c>, desde 0.</summary>
    private static int? Column(string? reference)
    {
        var letters = new string((reference ?? string.Empty).TakeWhile(char.IsAsciiLetter).ToArray());
        if (letters.Length == 0) return null;
        return letters.Aggregate(0, (sum, letter) => sum * 26 + char.ToUpperInvariant(letter) - 'A' + 1) - 1;
    }

    private static string ColumnName(int index) =>
        index < 26 ? ((char)('A' + index)).ToString() : ColumnName(index / 26 - 1) + (char)('A' + index % 26);

    /// <summary>Excel admite 31 caracteres y ninguno de <c>[]:*?/\</c>.</summary>
    private static string SheetName(string name)
    {
        var clean = new string(name.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim();
        clean = clean.Length > 31 ? clean[..31] : clean;
        return clean.Length == 0 ? "Hoja1" : clean;
    }
}
