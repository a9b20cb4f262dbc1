using System.Net;
using System.Text;
using Mind.Core.Files.Documents;

namespace Mind.Core.Files.Sheets;

/// <summary>Una hoja como página HTML o como tabla Markdown.</summary>
public static class SheetExport
{
    /// <summary>Una página con la hoja como tabla; la primera fila es la cabecera.</summary>
    public static string Html(Sheet sheet)
    {
        var width = sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(row => row.Count);
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"es\">\n<head>\n<meta charset=\"utf-8\" />\n<title>")
            .Append(WebUtility.HtmlEncode(sheet.Name)).Append("</title>\n<style>\n")
            .Append("body { font-family: Calibri, 'Segoe UI', sans-serif; }\n")
            .Append("table { border-collapse: collapse; } th, td { border: 1px solid #ccc; padding: .2em .5em; white-space: pre-wrap; }\n")
            .Append("</style>\n</head>\n<body>\n<table>\n");
        for (var r = 0; r < sheet.Rows.Count; r++)
        {
            var cell = r == 0 ? "th" : "td";
            html.Append("<tr>");
            for (var c = 0; c < width; c++)
                html.Append('<').Append(cell).Append('>').Append(WebUtility.HtmlEncode(c < sheet.Rows[r].Count ? sheet.Rows[r][c] : string.Empty)).Append("</").Append(cell).Append('>');
            html.Append("</tr>\n");
        }

        return html.Append("</table>\n</body>\n</html>\n").ToString();
    }

    /// <summary>La hoja como tabla Markdown; una hoja vacía da un texto vacío.</summary>
    public static string Markdown(Sheet sheet) => MarkdownTable.Build(sheet.Rows);
}
