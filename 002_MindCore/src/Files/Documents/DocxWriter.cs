/*
 * Builds a .docx package in memory from a title and Markdown text. Build adds an optional title
 * paragraph, then passes each block to a Writer that gathers the body XML, the target of every
 * hyperlink and the number of numbered lists. Only once all blocks are written do those gathered
 * values feed the relationships part and the numbering part, so those parts depend on the body
 * having been built first. Styles and core properties are fixed templates into which only the
 * title and timestamp go, and OfficePackage.Build receives each part as a path, a content type and
 * an XML document.
 */
using System.Xml.Linq;
using Mind.Core.Export;

namespace Mind.Core.Files.Documents;

/// <summary>
/// Escribe un Word (.docx) a mano: el documento, sus estilos de título, encabezado y cita, la numeración de
/// las listas y los enlaces, lo justo para que Word y <see cref="DocxReader"/> lo lean con su estructura.
/// </summary>
public static class DocxWriter
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace DcTerms = "http://purl.org/dc/terms/";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    private const string Main = "application/vnd.openxmlformats-officedocument.wordprocessingml.";

    /// <summary>Medios puntos, como en <see cref="RtfWriter"/>: el título, los seis niveles y el cuerpo a 11 pt.</summary>
    private static readonly int[] HeadingSizes = [40, 32, 28, 24, 22, 22];

    /// <summary>La numeración de viñetas; las listas numeradas llevan una cada una para empezar en 1.</summary>
    private const int BulletNumbering = 1;

    public static byte[] Build(string title, string markdown, DateTimeOffset now)
    {
        var document = new Writer();
        // A blank title adds no Title paragraph; the title goes through MarkdownInline.Plain as
        // one unstyled run, unlike body text, which is split into styled runs.
        if (!string.IsNullOrWhiteSpace(title))
            document.Body.Add(document.Paragraph("Title", [Text(MarkdownInline.Plain(title), null)]));
        foreach (var block in MarkdownBlocks.Parse(markdown))
            document.Append(block);
        // WordprocessingML expects section properties as the last child of the body, so this is
        // added after every block.
        document.Body.Add(new XElement(W + "sectPr"));

        // Ids rLink1, rLink2 and so on follow the order of Links, the same numbering Runs gave
        // each hyperlink, so the third link written refers to rLink3.
        var links = document.Links.Select((href, i) => ($"rLink{i + 1}", Relationships + "hyperlink", href));
        // Numbering and styles are prepended to the link relationships; NumberedLists is read
        // here, after every block has been appended, so it counts every numbered list in the
        // document.
        return OfficePackage.Build(
        [
            ("word/document.xml", Main + "document.main+xml",
                new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
                    new XElement(W + "body", document.Body)))),
            ("word/_rels/document.xml.rels", "", OfficePackage.Relationships(
                links.Prepend(("rStyles", Relationships + "styles", "styles.xml")).Prepend(("rNumbering", Relationships + "numbering", "numbering.xml")))),
            ("word/styles.xml", Main + "styles+xml", Styles()),
            ("word/numbering.xml", Main + "numbering+xml", Numbering(document.NumberedLists)),
            ("docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml", Core(title, now)),
        ]);
    }

    /// <summary>
    /// Holds state that grows across Append calls: the body elements, link targets and the
    /// numbered-list count, all read by Build afterwards.
    /// </summary>
    private sealed class Writer
    {
        public List<XElement> Body { get; } = [];

        public List<string> Links { get; } = [];

        /// <summary>
        /// Incremented once for each numbered list; numbered list n uses numbering id n + 1.
        /// </summary>
        public int NumberedLists { get; private set; }

        public void Append(MdBlock block)
        {
            switch (block)
            {
                case MdHeading heading:
                    // Heading text becomes a single unstyled run through Plain, and the level is
                    // clamped to the six heading styles that Styles defines.
                    Body.Add(Paragraph($"Heading{Math.Clamp(heading.Level, 1, 6)}", [Text(MarkdownInline.Plain(heading.Text), null)]));
                    break;
                case MdParagraph paragraph:
                    Body.Add(Paragraph(null, Lines(paragraph.Lines)));
                    break;
                case MdQuote quote:
                    Body.Add(Paragraph("Quote", Lines(quote.Lines)));
                    break;
                case MdCode code:
                    // One paragraph per line keeps the indentation and the breaks, in the monospaced font.
                    foreach (var line in code.Code.ReplaceLineEndings("\n").Split('\n'))
                        Body.Add(Paragraph(null, [Text(line, new XElement(W + "rPr", Consolas()))]));
                    break;
                case MdList list:
                    // Bullet lists share id 1; the prefix increment gives the first numbered list
                    // id 2 and the next id 3, each with its own restart at 1 in Numbering.
                    var numbering = list.Kind == MdListKind.Number ? BulletNumbering + ++NumberedLists : BulletNumbering;
                    foreach (var item in list.Items)
                    {
                        if (list.Kind == MdListKind.Task)
                        {
                            // Task items use no numbering, only a ballot-box character in front of
                            // the text.
                            Body.Add(Paragraph(null, [Text(item.IsDone ? "☒ " : "☐ ", null), .. Runs(item.Text)]));
                            continue;
                        }

                        var paragraph = Paragraph(null, Runs(item.Text));
                        // Paragraph always creates a pPr element, so it is present here; every
                        // item sits at level 0 because the Markdown lists are flat.
                        paragraph.Element(W + "pPr")!.Add(new XElement(W + "numPr",
                            new XElement(W + "ilvl", Val(0)), new XElement(W + "numId", Val(numbering))));
                        Body.Add(paragraph);
                    }

                    break;
                case MdTable table:
                    Body.Add(Table(table));
                    // An empty paragraph between two tables keeps Word from joining them.
                    Body.Add(Paragraph(null, []));
                    break;
                case MdRule:
                    var rule = Paragraph(null, []);
                    rule.Element(W + "pPr")!.Add(new XElement(W + "pBdr", new XElement(W + "bottom",
                        new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 6), new XAttribute(W + "space", 1), new XAttribute(W + "color", "auto"))));
                    Body.Add(rule);
                    break;
            }
        }

        /// <summary>
        /// pPr is always written, even without a style, so callers can add numbering or borders to
        /// it; a null style adds no pStyle.
        /// </summary>
        public XElement Paragraph(string? style, IEnumerable<XElement> runs) =>
            new(W + "p", new XElement(W + "pPr", style is null ? null : new XElement(W + "pStyle", Val(style))), runs);

        /// <summary>Las líneas de un párrafo, separadas por saltos de línea.</summary>
        private List<XElement> Lines(IEnumerable<string> lines)
        {
            var runs = new List<XElement>();
            foreach (var line in lines)
            {
                // A break run goes between lines, never before the first one.
                if (runs.Count > 0) runs.Add(new XElement(W + "r", new XElement(W + "br")));
                runs.AddRange(Runs(line));
            }

            return runs;
        }

        /// <summary>Los trozos de una línea con su estilo; los enlaces van por una relación.</summary>
        private List<XElement> Runs(string line)
        {
            var runs = new List<XElement>();
            foreach (var run in MarkdownInline.Parse(line))
            {
                // XElement ignores the null children, so a run with no style gets an empty rPr
                // that can still be extended.
                var properties = new XElement(W + "rPr",
                    run.Style.HasFlag(MdRunStyle.Bold) ? new XElement(W + "b") : null,
                    run.Style.HasFlag(MdRunStyle.Italic) ? new XElement(W + "i") : null,
                    run.Style.HasFlag(MdRunStyle.Strike) ? new XElement(W + "strike") : null,
                    run.Style.HasFlag(MdRunStyle.Code) ? Consolas() : null);
                if (run.Href is null)
                {
                    runs.Add(Text(run.Text, properties));
                    continue;
                }

                // Adding the target before reading Count makes the id equal its position plus one,
                // matching the ids Build creates; a repeated URL gets another id.
                Links.Add(run.Href);
                properties.Add(new XElement(W + "color", Val("0563C1")), new XElement(W + "u", Val("single")));
                runs.Add(new XElement(W + "hyperlink", new XAttribute(R + "id", $"rLink{Links.Count}"), Text(run.Text, properties)));
            }

            return runs;
        }

        private XElement Table(MdTable table)
        {
            // The widest row sets the column count, and shorter rows are padded with empty cells;
            // a table from MarkdownBlocks.Parse always has its header row, so Max has rows to
            // read.
            var columns = table.Rows.Max(row => row.Count);
            // Size 4 in eighths of a point gives a half-point border on all four sides and between
            // cells.
            var border = (string side) => new XElement(W + side, new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 4), new XAttribute(W + "color", "auto"));
            return new XElement(W + "tbl",
                new XElement(W + "tblPr", new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(border))),
                new XElement(W + "tblGrid", Enumerable.Range(0, columns).Select(_ => new XElement(W + "gridCol", new XAttribute(W + "w", 2400)))),
                table.Rows.Select((row, r) => new XElement(W + "tr", Enumerable.Range(0, columns).Select(c =>
                {
                    var runs = Runs(c < row.Count ? row[c] : string.Empty);
                    // The first row is the header, in bold.
                    if (r == 0) runs.ForEach(run => run.DescendantsAndSelf(W + "rPr").ToList().ForEach(p => p.AddFirst(new XElement(W + "b"))));
                    // A cell must hold a paragraph, even when its runs are empty.
                    return new XElement(W + "tc", new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", 2400), new XAttribute(W + "type", "dxa"))), Paragraph(null, runs));
                }))));
        }
    }

    /// <summary>
    /// xml:space="preserve" keeps leading and trailing spaces, such as code indentation or the
    /// space after a task box.
    /// </summary>
    private static XElement Text(string text, XElement? properties) =>
        new(W + "r", properties, new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));

    private static XElement Consolas() =>
        new(W + "rFonts", new XAttribute(W + "ascii", "Consolas"), new XAttribute(W + "hAnsi", "Consolas"), new XAttribute(W + "cs", "Consolas"));

    private static XAttribute Val(object value) => new(W + "val", value);

    private static XDocument Styles()
    {
        // Spacing is in twentieths of a point (12 pt before, 6 pt after); outline levels are
        // zero-based, so Heading1 gets 0 and Title none.
        XElement Style(string id, string name, int size, bool bold, bool italic = false, int outline = -1) =>
            new(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", id),
                new XElement(W + "name", Val(name)), new XElement(W + "basedOn", Val("Normal")), new XElement(W + "next", Val("Normal")),
                new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "before", 240), new XAttribute(W + "after", 120)),
                    outline >= 0 ? new XElement(W + "outlineLvl", Val(outline)) : null),
                new XElement(W + "rPr", bold ? new XElement(W + "b") : null, italic ? new XElement(W + "i") : null, new XElement(W + "sz", Val(size))));

        // Body text defaults to Calibri at 22 half-points, that is 11 pt; the Title size 40 + 12 =
        // 52 half-points gives 26 pt.
        return new XDocument(new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W),
            new XElement(W + "docDefaults", new XElement(W + "rPrDefault", new XElement(W + "rPr",
                new XElement(W + "rFonts", new XAttribute(W + "ascii", "Calibri"), new XAttribute(W + "hAnsi", "Calibri")), new XElement(W + "sz", Val(22))))),
            new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "default", 1), new XAttribute(W + "styleId", "Normal"),
                new XElement(W + "name", Val("Normal")), new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "after", 160)))),
            Style("Title", "Title", HeadingSizes[0] + 12, true),
            Enumerable.Range(1, 6).Select(level => Style($"Heading{level}", $"heading {level}", HeadingSizes[level - 1], true, outline: level - 1)),
            Style("Quote", "Quote", 22, false, italic: true)));
    }

    private static XDocument Numbering(int numberedLists)
    {
        // Nine levels, each indented 720 + 360 × level twentieths of a point with a hanging indent
        // of 360; in the decimal format "%1." shows the level 0 counter followed by a period.
        XElement Abstract(int id, string format, Func<int, string> text) =>
            new(W + "abstractNum", new XAttribute(W + "abstractNumId", id), Enumerable.Range(0, 9).Select(level =>
                new XElement(W + "lvl", new XAttribute(W + "ilvl", level), new XElement(W + "start", Val(1)), new XElement(W + "numFmt", Val(format)),
                    new XElement(W + "lvlText", Val(text(level))),
                    new XElement(W + "pPr", new XElement(W + "ind", new XAttribute(W + "left", 720 + 360 * level), new XAttribute(W + "hanging", 360))))));

        // numId 1 points to the bullet definition; with numberedLists = 2 the range gives ids 2
        // and 3, each pointing to the decimal definition and restarting at 1, and with 0 it gives
        // none.
        return new XDocument(new XElement(W + "numbering", new XAttribute(XNamespace.Xmlns + "w", W),
            Abstract(0, "bullet", _ => "•"),
            Abstract(1, "decimal", level => $"%{level + 1}."),
            new XElement(W + "num", new XAttribute(W + "numId", BulletNumbering), new XElement(W + "abstractNumId", Val(0))),
            Enumerable.Range(BulletNumbering + 1, numberedLists).Select(id => new XElement(W + "num", new XAttribute(W + "numId", id),
                new XElement(W + "abstractNumId", Val(1)),
                new XElement(W + "lvlOverride", new XAttribute(W + "ilvl", 0), new XElement(W + "startOverride", Val(1)))))));
    }

    private static XDocument Core(string title, DateTimeOffset now)
    {
        // Written in UTC with the invariant culture in the W3CDTF form, and used for both created
        // and modified.
        var stamp = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        return new XDocument(new XElement(Cp + "coreProperties",
            new XAttribute(XNamespace.Xmlns + "cp", Cp), new XAttribute(XNamespace.Xmlns + "dc", Dc),
            new XAttribute(XNamespace.Xmlns + "dcterms", DcTerms), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XElement(Dc + "title", title),
            new XElement(DcTerms + "created", new XAttribute(Xsi + "type", "dcterms:W3CDTF"), stamp),
            new XElement(DcTerms + "modified", new XAttribute(Xsi + "type", "dcterms:W3CDTF"), stamp)));
    }
}
