/*
 * Runs the file conversion pipeline end to end. Each test writes a source to a temp folder,
 * uploads it through the catalog, puts it on the clipboard, converts it and checks the output
 * bytes. Outputs are sometimes uploaded again as new sources, so chains such as Markdown to PDF to
 * text go through the same catalog and pipeline. Other tests cover cancelling a job, the upload
 * size cap and a pair of formats the pipeline has no route for.
 */
using System.Text;
using ImageMagick;
using Mind.Core.Files;
using Mind.Core.Persistence;

namespace Mind.Platform.Tests;

public class FileTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary app folder,
    /// catalog and pipeline, and sees no other test's uploads or recent list.
    /// </summary>
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory("mind-files").FullName);
    private readonly FileCatalog _catalog;
    private readonly TransformPipeline _pipeline;

    public FileTests()
    {
        _catalog = new FileCatalog(_paths);
        _pipeline = new TransformPipeline(_paths, TimeProvider.System);
    }

    /// <summary>A file written by the test, taken in and put on the clipboard as the window does.</summary>
    private FileEntry Take(string name, byte[] data)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mind-source").FullName, name);
        File.WriteAllBytes(path, data);
        // Uploads the file, then sets the clipboard to that single id as a copy (cut: false). The
        // first clipboard entry is returned as the file the window would convert.
        _catalog.SetClipboard([_catalog.UploadLocalFile(path).Id], cut: false);
        return _catalog.Clipboard[0];
    }

    private async Task<byte[]> ConvertAsync(FileEntry source, string target)
    {
        var job = _pipeline.Start(source, target);
        var output = await job.Output;
        // Once the job finishes, the pipeline must report the same output path for the job's
        // session.
        Assert.Equal(output, _pipeline.OutputPath(job.Session));
        return await File.ReadAllBytesAsync(output);
    }

    /// <summary>
    /// Builds a RIFF/WAVE file in memory: 8000 Hz, mono, 16-bit PCM holding a 440 Hz sine at
    /// amplitude 8000. One second gives 8000 samples, 16000 data bytes and a RIFF size of 36 +
    /// 16000 = 16036.
    /// </summary>
    private static byte[] Wav(int seconds)
    {
        const int rate = 8000;
        var samples = rate * seconds;
        using var buffer = new MemoryStream();
        using var w = new BinaryWriter(buffer);
        w.Write("RIFF"u8); w.Write(36 + (samples * 2)); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 2 * Math.PI * 440 / rate) * 8000));
        w.Flush();
        return buffer.ToArray();
    }

    [Fact]
    public async Task A_document_goes_to_word_pdf_and_png_and_the_pdf_comes_back_as_text()
    {
        var note = Take("acta.md", Encoding.UTF8.GetBytes("# Acta de la reunión\n\nSe aprobó el presupuesto de marzo.\n\n- Revisar la búsqueda\n"));

        var docx = await ConvertAsync(note, "docx");
        Assert.Contains("presupuesto de marzo", DocumentConversions.Read("acta.docx", docx).Markdown);
        Assert.Equal(".png", ImageFiles.DetectExtension(await ConvertAsync(note, "png")));

        var pdf = Take("acta.pdf", await ConvertAsync(note, "pdf"));
        var text = Encoding.UTF8.GetString(await ConvertAsync(pdf, "txt"));
        Assert.Contains("Acta de la reunión", text);
        Assert.Contains("Se aprobó el presupuesto de marzo.", text);
        // Four conversions ran, and pdf to txt ran last. The recent list names that one first, so
        // the list is ordered newest first.
        Assert.Equal(["acta.pdf", "acta.md", "acta.md", "acta.md"], _pipeline.Recent.Select(r => r.SourceName));
    }

    [Fact]
    public async Task A_sheet_goes_to_xlsx()
    {
        var xlsx = await ConvertAsync(Take("gastos.csv", "Mes,Importe\nenero,120\nfebrero,95\n"u8.ToArray()), "xlsx");
        Assert.Equal(["febrero", "95"], SheetConversions.Read("gastos.xlsx", xlsx).Rows[2]);
    }

    [Fact]
    public async Task Images_go_to_jpeg_and_ico_and_webp_comes_in()
    {
        using var red = new MagickImage(MagickColors.Red, 40, 30);
        var png = Take("logo.png", red.ToByteArray(MagickFormat.Png));

        Assert.Equal(".jpg", ImageFiles.DetectExtension(await ConvertAsync(png, "jpeg")));
        var ico = await ConvertAsync(png, "ico");
        // An icon of a 40-pixel picture holds the sizes up to 40: 16, 24 and 32.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 3, 0, 16 }, ico[..7]);

        var webp = Take("foto.webp", red.ToByteArray(MagickFormat.WebP));
        using var back = new MagickImage(await ConvertAsync(webp, "png"));
        Assert.Equal((40u, 30u, MagickFormat.Png), (back.Width, back.Height, back.Format));
    }

    [Fact]
    public async Task A_two_tone_picture_goes_to_pdf_and_its_icon_comes_back_at_the_largest_size()
    {
        using var code = new MagickImage(MagickColors.Black, 128, 128);
        code.Extent(256, 256, Gravity.Center, MagickColors.White);
        var png = Take("qr.png", code.ToByteArray(MagickFormat.Png));

        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(await ConvertAsync(png, "pdf")))
            Assert.Single(pdf.GetPage(1).GetImages());
        // Round trip from png to ico and back to png. The decoded icon comes back at 256 by 256,
        // the largest size it holds.
        using var back = new MagickImage(await ConvertAsync(Take("qr.ico", await ConvertAsync(png, "ico")), "png"));
        Assert.Equal((256u, 256u), (back.Width, back.Height));
    }

    [Fact]
    public async Task A_wav_goes_to_mp3()
    {
        var mp3 = await ConvertAsync(Take("nota de voz.wav", Wav(1)), "mp3");
        // An MP3 starts either with an ID3 tag or with a frame whose first sync byte is 0xFF.
        Assert.True(mp3.AsSpan().StartsWith("ID3"u8) || mp3[0] == 0xFF, "not an MP3");
    }

    [Fact]
    public async Task A_cancelled_conversion_leaves_nothing()
    {
        // A 120-second source has 1,920,000 data bytes, which keeps the FLAC job running long
        // enough for the cancel to land before it finishes.
        var job = _pipeline.Start(Take("largo.wav", Wav(120)), "flac");
        _pipeline.CancelPending();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job.Output);
        // After the cancel, no output is recorded for the session, nothing enters the recent list
        // and no partial file is left in the converted folder.
        Assert.Null(_pipeline.OutputPath(job.Session));
        Assert.Empty(_pipeline.Recent);
        Assert.Empty(Directory.GetFiles(_paths.ConvertedDirectory));
    }

    [Fact]
    public void A_file_over_the_limit_and_a_route_the_table_lacks_are_refused()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mind-big").FullName, "enorme.mp4");
        // SetLength grows the file to one byte over the cap without writing its contents.
        using (var file = File.Create(path)) file.SetLength(FileConversions.MaxBytes + 1);

        var error = Assert.Throws<InvalidOperationException>(() => _catalog.UploadLocalFile(path));
        Assert.Equal("«enorme.mp4» pesa 2 GB; el tope es 2 GB.", error.Message);
        // The refused upload must leave the files folder absent or empty, so nothing is stored
        // before the size check.
        Assert.False(Directory.Exists(_paths.FilesDirectory) && Directory.EnumerateFileSystemEntries(_paths.FilesDirectory).Any());
        // The pipeline has no route from CSV to mp3, so Start throws ArgumentException.
        Assert.Throws<ArgumentException>(() => _pipeline.Start(Take("hoja.csv", "a\n"u8.ToArray()), "mp3"));
    }
}
