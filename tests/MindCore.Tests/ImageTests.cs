/*
 * Tests the image helpers. DetectExtension picks an extension from leading bytes. Name derives a
 * 32-hex-digit file name from the content. ImagePage wraps an image in an HTML page as a data URI.
 * IcoWriter packs PNG images behind an icon directory.
 */
using Mind.Core.Files;

namespace Mind.Core.Tests;

public class ImageTests
{
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    [Fact]
    public void Detects_names_and_wraps_images()
    {
        Assert.Equal(".png", ImageFiles.DetectExtension(Png));
        Assert.Equal(".jpg", ImageFiles.DetectExtension([0xFF, 0xD8, 0xFF, 0]));
        Assert.Equal(".gif", ImageFiles.DetectExtension("GIF89a.."u8));
        Assert.Equal(".webp", ImageFiles.DetectExtension("RIFF\0\0\0\0WEBP"u8));
        // Unrecognised leading bytes give null, and Name then reports an error.
        Assert.Null(ImageFiles.DetectExtension("BM"u8));

        var (name, error) = ImageFiles.Name(Png);
        Assert.Null(error);
        Assert.Matches("^[0-9a-f]{32}\\.png$", name);
        // The name depends only on the bytes, so a copy of the array gets the same name.
        Assert.Equal(name, ImageFiles.Name(Png.ToArray()).Name);
        Assert.Equal("La imagen está vacía.", ImageFiles.Name([]).Error);
        Assert.NotNull(ImageFiles.Name("BMxx"u8).Error);

        var html = ImagePage.Html("foto <1>.png", Png);
        // The page title drops the extension and HTML-escapes the rest.
        Assert.Contains("<title>foto &lt;1&gt;</title>", html);
        Assert.Contains("src=\"data:image/png;base64," + Convert.ToBase64String(Png) + "\"", html);
    }

    [Fact]
    public void Ico_holds_each_png_after_its_directory()
    {
        byte[] big = [.. Png, 9, 9];
        var ico = IcoWriter.Build([(16, Png), (256, big)]);

        // The 6-byte header ends with the image count, here 2.
        Assert.Equal([0, 0, 1, 0, 2, 0], ico[..6]);
        // Each directory entry is 16 bytes. Its first byte is the width, 16 for the first image
        // and 0 for the 256-pixel one. The offset at byte 12 of the first entry is 6 + 2 × 16 =
        // 38, right after the directory.
        Assert.Equal(16, ico[6]);
        Assert.Equal(0, ico[6 + 16]);
        Assert.Equal(6 + 32, BitConverter.ToInt32(ico, 6 + 12));
        Assert.Equal(Png, ico[38..(38 + Png.Length)]);
        Assert.Equal(big, ico[^big.Length..]);
        // An empty list and a size over 256 are both refused.
        Assert.Throws<ArgumentException>(() => IcoWriter.Build([]));
        Assert.Throws<ArgumentOutOfRangeException>(() => IcoWriter.Build([(300, Png)]));
    }
}
