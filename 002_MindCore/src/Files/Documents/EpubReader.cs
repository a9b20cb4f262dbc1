/*
 * Turns an EPUB book into an optional title and one markdown text. Read follows container.xml to
 * the package file and maps manifest ids to hrefs. It then walks the spine in order, resolving
 * each href with Resolve and converting each chapter's HTML through HtmlToMarkdown. Spine entries
 * are skipped when their id or file is missing or their converted text is empty.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Mind.Core.Files.Documents;

/// <summary>Abre un libro electrónico (.epub) y junta sus capítulos en orden, como texto markdown.</summary>
public static class EpubReader
{
    private static readonly XNamespace Container = "urn:oasis:names:tc:opendocument:xmlns:container";
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>Título del libro (si trae) y el texto de sus páginas, separadas por una línea.</summary>
    public static (string Title, string Text) Read(byte[] data)
    {
        using var zip = OfficeZip.Open(data);
        var rootfile = (OfficeZip.Xml(zip, "META-INF/container.xml") ?? throw new InvalidDataException("No es un libro EPUB: le falta META-INF/container.xml."))
            .Descendants(Container + "rootfile").FirstOrDefault()?.Attribute("full-path")?.Value
            ?? throw new InvalidDataException("El EPUB no dice dónde está su ficha.");
        var package = OfficeZip.Xml(zip, rootfile) ?? throw new InvalidDataException("Falta la ficha del EPUB.");
        // Folder of the package file with its trailing slash, because manifest hrefs are relative
        // to it; "OEBPS/content.opf" gives "OEBPS/".
        var folder = rootfile.Contains('/') ? rootfile[..(rootfile.LastIndexOf('/') + 1)] : string.Empty;

        // Items without an id are left out, and duplicate ids keep the first href.
        var byId = package.Descendants(Opf + "item")
            .Where(item => item.Attribute("id") is not null)
            .GroupBy(item => item.Attribute("id").Value)
            .ToDictionary(g => g.Key, g => g.First().Attribute("href")?.Value ?? string.Empty);

        var chapters = new List<string>();
        foreach (var itemref in package.Descendants(Opf + "itemref"))
        {
            var idref = itemref.Attribute("idref")?.Value;
            if (idref is null || !byId.TryGetValue(idref, out var href)) continue;
            var html = OfficeZip.Text(zip, Resolve(folder, href));
            if (html is null) continue;
            var text = HtmlToMarkdown.Convert(html).Trim();
            if (text.Length > 0) chapters.Add(text);
        }
        var title = package.Descendants(Dc + "title").FirstOrDefault()?.Value.Trim();
        // An empty title becomes null; chapters are separated by a horizontal rule between blank
        // lines.
        return (string.IsNullOrEmpty(title) ? null : title, string.Join("\n\n---\n\n", chapters));
    }

    /// <summary>
    /// Drops any fragment, unescapes the href and normalises the joined path: folder "OEBPS/" with
    /// "../Text/ch%201.xhtml#s" gives "Text/ch 1.xhtml". A ".." at the top is dropped instead of
    /// climbing above the root.
    /// </summary>
    private static string Resolve(string folder, string href)
    {
        var path = System.Uri.UnescapeDataString(href.Split('#')[0]);
        var parts = new List<string>();
        foreach (var part in (folder + path).Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part.Length > 0 && part != ".") parts.Add(part);
        }
        return string.Join('/', parts);
    }
}
