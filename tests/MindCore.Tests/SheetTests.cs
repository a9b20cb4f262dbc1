/*
 * Checks the spreadsheet conversions. SheetConversions.Read picks a reader from the file extension
 * and returns a named sheet of trimmed rows. SheetConversions.Write turns a sheet into bytes for a
 * chosen format. Office inputs are built in memory with Zip.Of, so each test decides exactly which
 * package parts exist. Writing to xlsx and reading the result back checks that the writer keeps
 * cell text, names and empty sheets.
 */
using System.Text;
using Mind.Core.Files;
using Mind.Core.Files.Sheets;

namespace Mind.Core.Tests;

public class SheetTests
{
    private static string Utf8(byte[] data) => Encoding.UTF8.GetString(data);

    [Fact]
    public void Reads_csv_ods_and_xlsx()
    {
        // The sheet name is the file name without its extension. The rows are split on semicolons,
        // and the quoted "9,5" stays one cell. The last row, ";", holds only empty cells, trims to
        // nothing and is dropped.
        var csv = SheetConversions.Read("notas.csv", Encoding.UTF8.GetBytes("Nombre;Nota\r\nAna;\"9,5\"\r\n;\r\n"));
        Assert.Equal("notas", csv.Name);
        Assert.Equal([["Nombre", "Nota"], ["Ana", "9,5"]], csv.Rows);

        // The Agua row repeated twice yields two rows, while the 500 trailing empty cells and the
        // 1048000 blank rows add nothing. The value cell has no text:p, yet it still reads as "40"
        // from office:value.
        var ods = SheetConversions.Read("libro.ods", Zip.Of(("content.xml", """
            <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0"
              xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0">
              <office:body><office:spreadsheet><table:table table:name="Gastos">
                <table:table-row><table:table-cell><text:p>Luz</text:p></table:table-cell><table:table-cell office:value="40"/><table:table-cell table:number-columns-repeated="500"/></table:table-row>
                <table:table-row table:number-rows-repeated="2"><table:table-cell><text:p>Agua</text:p></table:table-cell></table:table-row>
                <table:table-row table:number-rows-repeated="1048000"><table:table-cell/></table:table-row>
              </table:table></office:spreadsheet></office:body>
            </office:document-content>
            """)));
        Assert.Equal("Gastos", ods.Name);
        Assert.Equal([["Luz", "40"], ["Agua"], ["Agua"]], ods.Rows);

        const string s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // The sheet part is found through r:id in workbook.xml.rels, not by its file name. Shared
        // string 1 joins its two runs into one string. Cells are placed by column letter, so the
        // gap at B1 becomes "" and the absent row 2 becomes an empty row.
        var xlsx = SheetConversions.Read("ventas.xlsx", Zip.Of(
            ("xl/workbook.xml", $"<workbook xmlns=\"{s}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Ventas\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Type=\"x/worksheet\" Target=\"worksheets/hoja.xml\"/></Relationships>"),
            ("xl/sharedStrings.xml", $"<sst xmlns=\"{s}\"><si><t>Mes</t></si><si><r><t>Ene</t></r><r><t>ro</t></r></si></sst>"),
            ("xl/worksheets/hoja.xml", $"<worksheet xmlns=\"{s}\"><sheetData>"
                + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"inlineStr\"><is><t>Total</t></is></c></row>"
                + "<row r=\"3\"><c r=\"A3\" t=\"s\"><v>1</v></c><c r=\"B3\" t=\"b\"><v>1</v></c><c r=\"C3\"><v>12.5</v></c><c r=\"D3\" t=\"e\"><v>#DIV/0!</v></c></row>"
                + "</sheetData></worksheet>")));
        Assert.Equal("Ventas", xlsx.Name);
        // Boolean 1 reads as TRUE, a plain number keeps its stored text, and an error cell keeps
        // its error code.
        Assert.Equal([["Mes", "", "Total"], [], ["Enero", "TRUE", "12.5", "#DIV/0!"]], xlsx.Rows);
    }

    [Fact]
    public void Xlsx_date_cells_read_as_dates()
    {
        const string s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // A cell's s attribute indexes cellXfs. Index 1 uses built-in format 14, index 2 uses
        // custom format 164 with hours and minutes, and index 0 uses format 0. So the same serial
        // reads as a date, as a date with time, or stays a number. The fraction .3958333 times 24
        // is 9.5 hours, giving 09:30:00.
        var xlsx = SheetConversions.Read("f.xlsx", Zip.Of(
            ("xl/workbook.xml", $"<workbook xmlns=\"{s}\"><sheets><sheet name=\"F\"/></sheets></workbook>"),
            ("xl/styles.xml", $"<styleSheet xmlns=\"{s}\"><numFmts><numFmt numFmtId=\"164\" formatCode=\"dd/mm/yyyy\\ hh:mm\"/></numFmts>"
                + "<cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/><xf numFmtId=\"164\"/></cellXfs></styleSheet>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{s}\"><sheetData><row><c s=\"1\"><v>46095</v></c><c s=\"2\"><v>46095.395833333336</v></c><c s=\"0\"><v>46095</v></c></row></sheetData></worksheet>")));

        Assert.Equal([["2026-03-14", "2026-03-14 09:30:00", "46095"]], xlsx.Rows);
    }

    [Fact]
    public void Writes_xlsx_csv_html_and_markdown()
    {
        // The comma-separated rows include a pipe, a cell that looks like markup and a trailing
        // empty cell, to exercise each writer's escaping and padding.
        var sheet = SheetConversions.Read("datos.csv", Encoding.UTF8.GetBytes("A,B\n1,\"x|y\"\n<b>,\n"));

        var back = SheetConversions.Read("x.xlsx", SheetConversions.Write(sheet, FileConversions.Xlsx));
        Assert.Equal("datos", back.Name);
        Assert.Equal(sheet.Rows, back.Rows);

        // CSV output starts with a UTF-8 byte order mark and ends lines with CRLF. The last row
        // was trimmed on reading, so it has no trailing comma.
        Assert.Equal("\uFEFFA,B\r\n1,x|y\r\n<b>\r\n", Utf8(SheetConversions.Write(sheet, FileConversions.Csv)));
        var html = Utf8(SheetConversions.Write(sheet, FileConversions.Html));
        // HTML makes the first row th cells, escapes the markup, and pads the shorter last row
        // with an empty td.
        Assert.Contains("<tr><th>A</th><th>B</th></tr>\n<tr><td>1</td><td>x|y</td></tr>\n<tr><td>&lt;b&gt;</td><td></td></tr>", html);
        // Markdown puts the sheet name as a heading, escapes the pipe with a backslash, leaves <b>
        // as written, and pads short rows like HTML does.
        Assert.Equal("# datos\n\n| A | B |\n| --- | --- |\n| 1 | x\\|y |\n| <b> |  |\n", Utf8(SheetConversions.Write(sheet, FileConversions.Md)));
        // Pdf is not a sheet output and is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => SheetConversions.Write(sheet, FileConversions.Pdf));

        var control = SheetConversions.Read("c.csv", Encoding.UTF8.GetBytes("uno\u000Bdos\u0001"));
        // The vertical tab and U+0001 are gone after the xlsx round trip, so the two words come
        // back joined.
        Assert.Equal([["unodos"]], SheetConversions.Read("c.xlsx", SheetConversions.Write(control, FileConversions.Xlsx)).Rows);
    }

    [Fact]
    public void An_empty_sheet_and_unreadable_files()
    {
        // Every cell here is empty, so the sheet has no rows. Markdown still writes the heading
        // followed by an empty body, and xlsx round-trips it to no rows.
        var empty = SheetConversions.Read("vacía.csv", Encoding.UTF8.GetBytes(",,\n\n"));
        Assert.Empty(empty.Rows);
        Assert.Equal("# vacía\n\n\n", Utf8(SheetConversions.Write(empty, FileConversions.Md)));
        Assert.Empty(SheetConversions.Read("x.xlsx", SheetConversions.Write(empty, FileConversions.Xlsx)).Rows);

        // An extension with no sheet reader gives ArgumentException, and an xlsx package without
        // its workbook parts gives InvalidDataException.
        Assert.Throws<ArgumentException>(() => SheetConversions.Read("hoja.txt", [1]));
        Assert.Throws<InvalidDataException>(() => SheetConversions.Read("hoja.xlsx", Zip.Of(("x.xml", "<x/>"))));
    }

    [Fact]
    public void Trimming_copies_and_leaves_shared_rows_alone()
    {
        List<string> shared = ["a", "", ""];
        // The same list object is passed twice, and the last row holds only "". Trimmed yields two
        // trimmed rows and drops the blank one, while the shared list keeps its three items.
        var sheet = Sheet.Trimmed("h", [shared, shared, new List<string> { "" }]);

        Assert.Equal([["a"], ["a"]], sheet.Rows);
        Assert.Equal(3, shared.Count);
    }

    [Fact]
    public void Xlsx_sheet_names_follow_excel_rules()
    {
        // The name loses [ ] : / * and ? and is cut to 31 characters, counted after the removal.
        var sheet = Sheet.Trimmed("Informe [2024]: a/b*c? muy largo de verdad", [["x"]]);

        Assert.Equal("Informe 2024 abc muy largo de v", XlsxFormat.Read(XlsxFormat.Write(sheet)).Name);
    }
}
