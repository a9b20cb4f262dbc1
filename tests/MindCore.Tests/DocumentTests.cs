/*
 * Tests DocumentConversions, which reads files into a MarkdownDocument (title plus Markdown body)
 * using a reader chosen by the file extension, and writes that document to each FileConversions
 * target at a fixed time. Zip.Of builds the in-memory archives used as ODT, EPUB and DOCX input.
 * The round-trip tests write a document and read it back, which shows what each format changes:
 * numbered items all come back as "1." and table header cells come back bold.
 */
using System.Globalization;
using System.Text;
using Mind.Core.Files;

namespace Mind.Core.Tests;

public class DocumentTests
{
    /// <summary>
    /// A fixed moment keeps date-bearing output stable; the print page must show 2026-03-14.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 14, 9, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// One of each block kind the writers handle: heading, bold, link, bullets, numbers, tasks,
    /// quote, table, fenced code and rule.
    /// </summary>
    private const string Body = "## Compras\n\nLeche y **pan** con [enlace](https://example.com/a).\n\n- uno\n- dos\n\n1. primero\n2. segundo\n\n- [ ] pendiente\n- [x] hecha\n\n> una cita\n\n| Nombre | Edad |\n| --- | --- |\n| Ana | 30 |\n\n```\nx < 1\n```\n\n---\n\nFin.";

    private static string Utf8(byte[] data) => Encoding.UTF8.GetString(data);

    [Fact]
    public void Reads_markdown_and_text_with_their_title()
    {
        // A leading "# " heading becomes the title and leaves the body. A file with no heading
        // takes its title from the file name without its extension.
        var md = DocumentConversions.Read("notas.md", Encoding.UTF8.GetBytes("# Mi lista\n\ntexto"));
        Assert.Equal(new MarkdownDocument("Mi lista", "texto"), md);

        var txt = DocumentConversions.Read("diario.txt", Encoding.UTF8.GetBytes("sin título"));
        Assert.Equal(new MarkdownDocument("diario", "sin título"), txt);
    }

    [Fact]
    public void Reads_html_with_its_title_and_structure()
    {
        // This input covers the HTML reader's rules at once. The title is trimmed and its entity
        // decoded. Style and script contents are dropped. A br becomes a newline inside the
        // paragraph. A nested list is indented two spaces. A checked box becomes "[x]". A pipe
        // inside a cell is escaped. An hr becomes "---".
        const string html = "<html><head><title> Receta &amp; más </title><style>p{}</style></head><body>"
            + "<h2>Pasos</h2><p>Batir <b>huevos</b> y <a href=\"https://example.com\">ver</a>.<br>Otra línea</p>"
            + "<ul><li>uno<ul><li>dentro</li></ul></li><li><input type=\"checkbox\" checked> hecha</li></ul>"
            + "<ol><li>a</li></ol><blockquote><p>cita</p></blockquote><pre>x  = 1\ny</pre>"
            + "<table><tr><th>A</th><th>B</th></tr><tr><td>1</td><td>2|3</td></tr></table><hr><script>alert(1)</script></body></html>";

        var document = DocumentConversions.Read("receta.html", Encoding.UTF8.GetBytes(html));

        Assert.Equal("Receta & más", document.Title);
        Assert.Equal(
            "## Pasos\n\nBatir **huevos** y [ver](https://example.com).\nOtra línea\n\n- uno\n  - dentro\n- [x] hecha\n1. a\n\n> cita\n\n"
            + "```\nx  = 1\ny\n```\n\n| A | B |\n| --- | --- |\n| 1 | 2\\|3 |\n\n---",
            document.Markdown);
    }

    [Fact]
    public void A_nested_task_keeps_its_own_checkbox()
    {
        const string html = "<ul><li>Proyecto<ul><li><input type=checkbox checked>paso</li></ul></li></ul>";

        // The checked box goes to the nested item that holds it, not to its parent.
        Assert.Equal("- Proyecto\n  - [x] paso", DocumentConversions.Read("t.html", Encoding.UTF8.GetBytes(html)).Markdown);
    }

    [Fact]
    public void Odt_spans_take_their_style_from_styles_xml()
    {
        const string ns = "xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" "
            + "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"";
        // The span's bold is defined only in styles.xml, so the reader must look up style names
        // there as well as in content.xml.
        var odt = Zip.Of(
            ("content.xml", $"<office:document-content {ns}><office:body><office:text><text:p>Muy <text:span text:style-name=\"Strong_20_Emphasis\">fuerte</text:span></text:p></office:text></office:body></office:document-content>"),
            ("styles.xml", $"<office:document-styles {ns}><office:styles><style:style style:name=\"Strong_20_Emphasis\" style:family=\"text\"><style:text-properties fo:font-weight=\"bold\"/></style:style></office:styles></office:document-styles>"));

        Assert.Equal("Muy **fuerte**", DocumentConversions.Read("a.odt", odt).Markdown);
    }

    [Fact]
    public void Reads_rtf_odt_and_epub()
    {
        // An RTF \b group becomes bold and \par ends the paragraph; the title comes from the file
        // name.
        var rtf = DocumentConversions.Read("carta.rtf", Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\b Hola} mundo\par}"));
        Assert.Equal(new MarkdownDocument("carta", "**Hola** mundo"), rtf);
        // A HYPERLINK field becomes a Markdown link, and the \'e9 escape gives the same letter in
        // both the URL and the text.
        var link = DocumentConversions.Read("l.rtf", Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\field{\*\fldinst HYPERLINK ""https://example.com/caf\'e9s""}{\fldrslt caf\'e9s}}\par}"));
        Assert.Equal("[cafés](https://example.com/cafés)", link.Markdown);

        var odt = DocumentConversions.Read("acta.odt", Zip.Of(("content.xml", """
            <office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0"
              xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" xmlns:style="urn:oasis:names:tc:opendocument:xmlns:style:1.0"
              xmlns:fo="urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0" xmlns:xlink="http://www.w3.org/1999/xlink"
              xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0">
              <office:automatic-styles>
                <style:style style:name="T1" style:family="text"><style:text-properties fo:font-weight="bold"/></style:style>
                <text:list-style style:name="L1"><text:list-level-style-number text:level="1"/><text:list-level-style-bullet text:level="2"/></text:list-style>
              </office:automatic-styles>
              <office:body><office:text>
                <text:h text:outline-level="1">Acta</text:h>
                <text:p>Un <text:span text:style-name="T1">punto</text:span><text:s text:c="2"/>y <text:a xlink:href="https://example.com">enlace</text:a></text:p>
                <text:list text:style-name="L1"><text:list-item><text:p>primero</text:p>
                  <text:list><text:list-item><text:p>viñeta</text:p></text:list-item></text:list></text:list-item></text:list>
                <table:table><table:table-row><table:table-cell><text:p>A</text:p></table:table-cell></table:table-row></table:table>
              </office:text></office:body>
            </office:document-content>
            """)));
        // The level-1 heading becomes the title. text:s with c="2" gives two spaces. List style L1
        // numbers level 1 and bullets level 2, indented two spaces. A one-row table becomes a
        // header row with its separator.
        Assert.Equal(new MarkdownDocument("Acta", "Un **punto**  y [enlace](https://example.com)\n\n1. primero\n  - viñeta\n\n| A |\n| --- |"), odt);

        var epub = DocumentConversions.Read("libro.epub", Zip.Of(
            ("META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/book.opf\"/></rootfiles></container>"),
            ("OEBPS/book.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><metadata><dc:title>El libro</dc:title></metadata>"
                + "<manifest><item id=\"c1\" href=\"c1.xhtml\"/><item id=\"c2\" href=\"c2.xhtml\"/></manifest><spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>"),
            ("OEBPS/c1.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>c1</title></head><body><h1>Uno</h1><p>Había una vez</p></body></html>"),
            ("OEBPS/c2.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p>Fin</p></body></html>")));
        // Chapters are read in spine order and joined with "---". The first h1 becomes the title
        // in place of dc:title or the chapter's head title.
        Assert.Equal(new MarkdownDocument("Uno", "Había una vez\n\n---\n\nFin"), epub);
    }

    [Fact]
    public void Writes_each_target()
    {
        var document = new MarkdownDocument("Lista", Body);

        // Markdown output puts the title as a "# " heading. Text output underlines the five-letter
        // title with five "=", and writes tasks as ☐ and ☒.
        Assert.StartsWith("# Lista\n\n## Compras\n", Utf8(DocumentConversions.Write(document, FileConversions.Md, Now)));
        var text = Utf8(DocumentConversions.Write(document, FileConversions.Txt, Now));
        Assert.StartsWith("Lista\n=====\n\nCompras\n", text);
        Assert.Contains("☐ pendiente\n☒ hecha", text);

        var html = Utf8(DocumentConversions.Write(document, FileConversions.Html, Now));
        Assert.Contains("<title>Lista</title>", html);
        // Newlines are removed before matching, so the assert holds however the writer breaks
        // lines inside a paragraph.
        Assert.Contains("<p>Leche y <strong>pan</strong> con <a href=\"https://example.com/a\">enlace</a>.</p>", html.Replace("\n", ""));
        Assert.Contains("<ol>\n<li>primero</li>\n<li>segundo</li>\n</ol>", html);
        Assert.Contains("<input type=\"checkbox\" disabled checked /> hecha", html);
        Assert.Contains("<tr><th>Nombre</th><th>Edad</th></tr>\n<tr><td>Ana</td><td>30</td></tr>", html);
        Assert.Contains("<pre><code>x &lt; 1</code></pre>", html);

        var print = DocumentConversions.PrintHtml(document, Now);
        Assert.Contains("@page", print);
        Assert.Contains("2026-03-14", print);

        // DOCX output is a zip archive starting with "PK", and RTF starts with {\rtf1. EPUB is not
        // a write target, so Write throws.
        Assert.StartsWith("PK", Encoding.ASCII.GetString(DocumentConversions.Write(document, FileConversions.Docx, Now), 0, 2));
        Assert.StartsWith(@"{\rtf1", Encoding.ASCII.GetString(DocumentConversions.Write(document, FileConversions.Rtf, Now)));
        Assert.Throws<ArgumentException>(() => DocumentConversions.Write(document, FileConversions.Epub, Now));
    }

    [Fact]
    public void A_heading_a_list_and_a_table_come_back_from_docx()
    {
        var document = new MarkdownDocument("Informe", "## Resumen\n\nTexto *suave* y [sitio](https://example.com/x).\n\n1. uno\n2. dos\n\n- a\n\n> cita\n\n| A | B |\n| --- | --- |\n| 1 | 2 |");

        var back = DocumentConversions.Read("informe.docx", DocumentConversions.Write(document, FileConversions.Docx, Now));

        // Coming back from DOCX, the numbered items both read "1.", the bullet follows with no
        // blank line, and the header cells are bold.
        Assert.Equal(new MarkdownDocument("Informe", "## Resumen\n\nTexto *suave* y [sitio](https://example.com/x).\n\n1. uno\n1. dos\n- a\n\n> cita\n\n| **A** | **B** |\n| --- | --- |\n| 1 | 2 |"), back);
    }

    [Fact]
    public void Control_characters_from_rtf_are_left_out_of_docx()
    {
        // The \'0b escape puts a control character into the text; DOCX writing leaves it out, so
        // reading back joins the two words.
        var rtf = DocumentConversions.Read("c.rtf", Encoding.ASCII.GetBytes(@"{\rtf1\ansi uno\'0bdos\par}"));

        var back = DocumentConversions.Read("c.docx", DocumentConversions.Write(rtf, FileConversions.Docx, Now));

        Assert.Equal("unodos", back.Markdown);
    }

    [Fact]
    public void Relative_links_in_docx_are_external()
    {
        // Each link target (relative file, fragment, root-relative path) must become a hyperlink
        // relationship with TargetMode External, read here from the rels part.
        var docx = DocumentConversions.Write(new MarkdownDocument("", "[a](notas.md) [b](#sec) [c](/x/y)"), FileConversions.Docx, Now);

        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(docx));
        var rels = System.Xml.Linq.XDocument.Load(zip.GetEntry("word/_rels/document.xml.rels")!.Open()).Root!.Elements()
            .Where(r => r.Attribute("Type")!.Value.EndsWith("/hyperlink"));
        Assert.Equal(["notas.md:External", "#sec:External", "/x/y:External"], rels.Select(r => $"{r.Attribute("Target")?.Value}:{r.Attribute("TargetMode")?.Value}"));
    }

    [Fact]
    public void A_heading_and_a_table_come_back_from_rtf_in_any_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // The Swedish culture checks that RTF writing and reading do not depend on culture
        // formatting; finally restores the caller's culture. The title's accented and CJK letters
        // must survive the round trip.
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            var document = new MarkdownDocument("Título 日本語", "## Sección\n\n| A | B |\n| --- | --- |\n| 1 | 2 |");

            var back = DocumentConversions.Read("x.rtf", DocumentConversions.Write(document, FileConversions.Rtf, Now));

            Assert.Equal(new MarkdownDocument("Título 日本語", "## Sección\n\n| **A** | **B** |\n| --- | --- |\n| 1 | 2 |"), back);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Docx_paragraph_with_numbering_removed_is_not_a_list_item()
    {
        const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var docx = Zip.Of(("word/document.xml", $"<w:document xmlns:w=\"{w}\"><w:body>"
            + "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"0\"/></w:numPr></w:pPr><w:r><w:t>normal</w:t></w:r></w:p>"
            + "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"3\"/></w:numPr></w:pPr><w:r><w:t>punto</w:t></w:r></w:p>"
            + "</w:body></w:document>"));

        // numId 0 means numbering was removed, so that paragraph stays plain. A non-zero numId
        // makes a "- " item after a blank line.
        Assert.Equal("normal\n\n- punto", DocumentConversions.Read("d.docx", docx).Markdown);
    }

    [Fact]
    public void Unreadable_files_are_refused()
    {
        // An unknown extension and an image extension both throw ArgumentException. A damaged zip,
        // or an ODT with no content.xml, throws InvalidDataException.
        Assert.Throws<ArgumentException>(() => DocumentConversions.Read("foto.xyz", [1, 2]));
        Assert.Throws<ArgumentException>(() => DocumentConversions.Read("foto.png", [1, 2]));
        Assert.Throws<InvalidDataException>(() => DocumentConversions.Read("roto.docx", [1, 2, 3]));
        Assert.Throws<InvalidDataException>(() => DocumentConversions.Read("vacio.odt", Zip.Of(("mimetype", "x"))));
    }
}
