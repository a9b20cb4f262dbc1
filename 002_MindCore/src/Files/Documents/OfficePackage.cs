using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Mind.Core.Files.Documents;

/// <summary>Escribir el contenedor ZIP de un documento de oficina: sus partes XML, sus tipos y sus relaciones.</summary>
internal static class OfficePackage
{
    public static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    public const string OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
    private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>
    /// El paquete con sus partes, cada una con su tipo de contenido, y las relaciones de arranque hacia la
    /// primera y hacia sus propiedades.
    /// </summary>
    public static byte[] Build(IReadOnlyList<(string Path, string ContentType, XDocument Xml)> parts)
    {
        var types = new XDocument(new XElement(Types + "Types",
            new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            parts.Where(p => p.ContentType.Length > 0).Select(p => new XElement(Types + "Override",
                new XAttribute("PartName", "/" + p.Path), new XAttribute("ContentType", p.ContentType)))));
        var root = Relationships(parts.Where(p => p.ContentType.EndsWith("core-properties+xml", StringComparison.Ordinal))
            .Select(p => ("rCore", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", p.Path))
            .Prepend(("rId1", OfficeDocument, parts[0].Path)));

        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, xml) in parts.Select(p => (p.Path, p.Xml)).Prepend(("_rels/.rels", root)).Prepend(("[Content_Types].xml", types)))
            {
                using var entry = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
                // XML cannot hold some control characters (U+0001, U+000B); they are left out of the text.
                foreach (var text in xml.DescendantNodes().OfType<XText>())
                    text.Value = new string(text.Value.Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());
                xml.Save(entry, SaveOptions.DisableFormatting);
            }
        }

        return stream.ToArray();
    }

    /// <summary>Una parte de relaciones; los enlaces son externos, también los relativos (<c>notas.md</c>, <c>#sec</c>).</summary>
    public static XDocument Relationships(IEnumerable<(string Id, string Type, string Target)> relationships) =>
        new(new XElement(Rel + "Relationships", relationships.Select(r => new XElement(Rel + "Relationship",
            new XAttribute("Id", r.Id), new XAttribute("Type", r.Type), new XAttribute("Target", r.Target),
            r.Type.EndsWith("/hyperlink", StringComparison.Ordinal) ? new XAttribute("TargetMode", "External") : null))));
}
