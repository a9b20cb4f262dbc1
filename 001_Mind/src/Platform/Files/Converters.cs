using System.Text;
using FFMpegCore;
using ImageMagick;
using Mind.Core.Files;
using Mind.Core.Files.Sheets;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

namespace Mind.Platform;

/// <summary>
/// Una conversión de las que lista <see cref="FileConversions"/>, con un motor por clase de ruta: los lectores y
/// escritores de documentos y hojas del núcleo, PdfPig para el PDF, Magick.NET para las imágenes (el .ico con
/// <see cref="IcoWriter"/>) y ffmpeg, a través de FFMpegCore, para el audio y el vídeo.
/// </summary>
internal static class Converters
{
    public static async Task ConvertAsync(FileEntry source, FileFormat target, string output, DateTimeOffset now, CancellationToken ct)
    {
        var group = FileConversions.Find(source.Extension)!.Group;
        // ffmpeg reads and writes the files itself, so only audio and video pass the in-memory cap.
        if (group is FileGroup.Audio or FileGroup.Video)
        {
            await FFMpegArguments.FromFileInput(source.Path)
                .OutputToFile(output, true, options =>
                {
                    // A video going to an audio format keeps only its sound track.
                    if (target.Group == FileGroup.Audio) options.WithCustomArgument("-vn");
                })
                .CancellableThrough(ct)
                .ProcessAsynchronously();
            return;
        }

        if (source.Size > FileConversions.MaxInMemoryBytes)
            throw new InvalidOperationException(
                $"«{source.Name}» es demasiado grande para convertirlo de una vez: el tope es {FileConversions.DescribeSize(FileConversions.MaxInMemoryBytes)}.");
        var data = await File.ReadAllBytesAsync(source.Path, ct);
        var result = group switch
        {
            FileGroup.Imagen => Image(source, data, target),
            FileGroup.Documento => Document(source, data, target, now),
            _ => Sheet(source, data, target),
        };
        ct.ThrowIfCancellationRequested();
        await File.WriteAllBytesAsync(output, result, ct);
    }

    private static byte[] Document(FileEntry source, byte[] data, FileFormat target, DateTimeOffset now)
    {
        var document = source.Extension == FileConversions.Pdf.Extension ? ReadPdf(source.Name, data) : DocumentConversions.Read(source.Name, data);
        return target.Extension switch
        {
            "pdf" => WritePdf(PlainText(document, now)),
            "png" or "jpg" => RenderText(PlainText(document, now), target),
            _ => DocumentConversions.Write(document, target, now),
        };
    }

    private static byte[] Sheet(FileEntry source, byte[] data, FileFormat target)
    {
        var sheet = SheetConversions.Read(source.Name, data);
        return target == FileConversions.Pdf
            ? WritePdf($"{sheet.Name}\n\n{SheetExport.Markdown(sheet)}")
            : SheetConversions.Write(sheet, target);
    }

    private static string PlainText(MarkdownDocument document, DateTimeOffset now) =>
        Encoding.UTF8.GetString(DocumentConversions.Write(document, FileConversions.Txt, now));

    // ---- Images ----

    private static readonly Dictionary<string, MagickFormat> Raster = new()
    {
        ["png"] = MagickFormat.Png, ["jpg"] = MagickFormat.Jpeg, ["gif"] = MagickFormat.Gif,
        ["bmp"] = MagickFormat.Bmp, ["tiff"] = MagickFormat.Tiff,
    };

    private static byte[] Image(FileEntry source, byte[] data, FileFormat target)
    {
        using var image = source.Extension == FileConversions.Ico.Extension ? LargestIcon(data) : new MagickImage(data);
        image.AutoOrient();
        return target.Extension switch
        {
            "ico" => Icon(image),
            // PdfPig can't read the 1- or 2-bit grey PNG that a two-tone picture would be written as.
            "pdf" => PicturePdf(image.ToByteArray(MagickFormat.Png32), image.Width, image.Height),
            _ => Encode(image, target),
        };
    }

    /// <summary>An icon has no signature that ImageMagick knows it by, so it is told; of its sizes, the largest is read.</summary>
    private static MagickImage LargestIcon(byte[] data)
    {
        using var frames = new MagickImageCollection(data, new MagickReadSettings { Format = MagickFormat.Ico });
        return (MagickImage)frames.MaxBy(frame => frame.Width * frame.Height)!.Clone();
    }

    private static byte[] Encode(MagickImage image, FileFormat target)
    {
        // JPEG and BMP have no transparency: what was transparent turns white, not black.
        if (target == FileConversions.Jpg || target == FileConversions.Bmp)
        {
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaAction.Remove);
        }

        return image.ToByteArray(Raster[target.Extension]);
    }

    /// <summary>One square PNG per icon size up to the picture's own, centred on a transparent square.</summary>
    private static byte[] Icon(MagickImage image)
    {
        var largest = Math.Max(image.Width, image.Height);
        return IcoWriter.Build([.. IcoWriter.Sizes.Where(size => size <= largest).DefaultIfEmpty(IcoWriter.Sizes[0]).Select(size =>
        {
            using var icon = image.Clone();
            icon.Resize((uint)size, (uint)size);
            icon.Extent((uint)size, (uint)size, Gravity.Center, MagickColors.Transparent);
            return (size, icon.ToByteArray(MagickFormat.Png));
        })]);
    }

    /// <summary>A document's text drawn on a white page as wide as an A4 at 150 ppp.</summary>
    private static byte[] RenderText(string text, FileFormat target)
    {
        var settings = new MagickReadSettings
        {
            Width = 1240, FontPointsize = 24, BackgroundColor = MagickColors.White, FillColor = MagickColors.Black,
            // ImageMagick has no font of its own: a plain one of the system's.
            Font = MagickNET.FontNames.FirstOrDefault(name => name is "Arial" or "DejaVu-Sans") ?? MagickNET.FontNames.FirstOrDefault(),
        };
        // caption: reads a leading @ as a file name and % as an escape; both are taken literally here.
        var caption = text.Replace("\\", "\\\\").Replace("%", "%%");
        using var image = new MagickImage("caption:" + (caption.StartsWith('@') ? "\\" + caption : caption), settings);
        image.BorderColor = MagickColors.White;
        image.Border(60);
        return image.ToByteArray(Raster[target.Extension]);
    }

    // ---- PDF ----

    private static MarkdownDocument ReadPdf(string name, byte[] data)
    {
        using var pdf = PdfDocument.Open(data);
        var text = string.Join("\n\n", pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
        return DocumentConversions.FromMarkdown(name, text, pdf.Information.Title);
    }

    private const double Margin = 56, FontSize = 11, Leading = 15;
    private const int LineWidth = 90;

    /// <summary>The system's plain font that the PDF carries inside: Windows' Arial, or DejaVu Sans elsewhere.</summary>
    private static readonly string[] FontFiles =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
    ];

    /// <summary>Text on A4 pages, long lines wrapped at the spaces.</summary>
    private static byte[] WritePdf(string text)
    {
        var file = FontFiles.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("No hay ninguna fuente en este equipo para escribir el PDF.");
        using var builder = new PdfDocumentBuilder();
        var font = builder.AddTrueTypeFont(File.ReadAllBytes(file));
        PdfPageBuilder? page = null;
        var y = 0d;
        foreach (var line in text.ReplaceLineEndings("\n").Replace('\t', ' ').Split('\n').SelectMany(Wrap))
        {
            if (page is null || y < Margin)
            {
                page = builder.AddPage(PageSize.A4);
                y = page.PageSize.Height - Margin;
            }

            if (line.Length > 0)
            {
                var at = new PdfPoint(Margin, y);
                // A letter the font lacks (an emoji, say) turns the line's foreign letters into question marks.
                try { page.AddText(line, FontSize, at, font); }
                catch (InvalidOperationException) { page.AddText(string.Concat(line.Select(c => c is >= ' ' and <= '\u00FF' ? c : '?')), FontSize, at, font); }
            }

            y -= Leading;
        }

        if (page is null) builder.AddPage(PageSize.A4);
        return builder.Build();
    }

    private static IEnumerable<string> Wrap(string line)
    {
        while (line.Length > LineWidth)
        {
            var cut = line.LastIndexOf(' ', LineWidth);
            if (cut <= 0) cut = LineWidth;
            yield return line[..cut];
            line = line[cut..].TrimStart();
        }

        yield return line;
    }

    /// <summary>One page the size of the picture (at 96 ppp), the picture filling it.</summary>
    private static byte[] PicturePdf(byte[] png, uint width, uint height)
    {
        using var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(width * 0.75, height * 0.75);
        page.AddPng(png, new PdfRectangle(0, 0, width * 0.75, height * 0.75));
        return builder.Build();
    }
}
