using System.Security.Cryptography;

namespace Mind.Core.Files;

/// <summary>
/// Imágenes pegadas, nombradas por su huella.
/// </summary>
/// <remarks>
/// El mismo nombre para lo mismo: tres pegadas con el mismo dibujo dan un único
/// nombre en vez de tres. Sin base de datos.
/// </remarks>
public static class ImageFiles
{
    public const int MaxBytes = 10 * 1024 * 1024;

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static string? DetectExtension(ReadOnlySpan<byte> data)
    {
        // Checks only the leading signature bytes; the rest of the file is not validated.
        if (data.Length >= 8 && data[..8].SequenceEqual(PngSignature))
        {
            return ".png";
        }
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return ".jpg";
        }
        if (data.Length >= 6 && (data[..6].SequenceEqual("GIF87a"u8) || data[..6].SequenceEqual("GIF89a"u8)))
        {
            return ".gif";
        }
        // WebP needs both RIFF at 0 and WEBP at 8, bytes 4 to 7 being the chunk size.
        if (data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8))
        {
            return ".webp";
        }
        return null;
    }

    public static (string? Name, string? Error) Name(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return (null, "La imagen está vacía.");
        }
        // Checked before hashing, so oversized pastes are never hashed.
        if (data.Length > MaxBytes)
        {
            return (null, "La imagen supera los 10 MB.");
        }

        string? extension = DetectExtension(data);
        if (extension is null)
        {
            return (null, "Solo se pueden pegar imágenes PNG, JPG, GIF o WebP.");
        }

        // First 32 hex characters of SHA-256, that is 128 bits; identical bytes always give the
        // same name, so repeated pastes collapse.
        return (Convert.ToHexStringLower(SHA256.HashData(data))[..32] + extension, null);
    }
}
