namespace Mind.Core.Files;

/// <summary>
/// Un <c>.ico</c> con una imagen PNG por cada tamaño.
/// </summary>
public static class IcoWriter
{
    /// <summary>Los tamaños habituales; el tope lo marca el formato en 256.</summary>
    public static readonly IReadOnlyList<int> Sizes = [16, 24, 32, 48, 64, 128, 256];

    public static byte[] Build(IReadOnlyList<(int Size, byte[] Png)> images)
    {
        if (images.Count == 0)
        {
            throw new ArgumentException("Un icono necesita al menos una imagen.", nameof(images));
        }

        using MemoryStream buffer = new();
        using BinaryWriter writer = new(buffer);

        writer.Write((ushort)0); /* reservado */
        writer.Write((ushort)1); /* tipo icono */
        writer.Write((ushort)images.Count);

        // Header is 6 bytes and each directory entry 16, so with 3 images the first PNG starts at
        // 6 + 48 = 54.
        int offset = 6 + (16 * images.Count);
        // Directory entries and image data are written in the same order, so each stored offset
        // matches its PNG.
        foreach ((int size, byte[] png) in images)
        {
            // A bad size throws after part of the header is written, but the buffer is discarded
            // with the exception.
            if (size is < 1 or > 256)
            {
                throw new ArgumentOutOfRangeException(nameof(images), "Los iconos van de 1 a 256 píxeles.");
            }

            /* 256 no cabe en un byte: el formato lo escribe como 0. */
            byte dimension = (byte)(size == 256 ? 0 : size);
            writer.Write(dimension); /* ancho */
            writer.Write(dimension); /* alto */
            writer.Write((byte)0);   /* paleta (ninguna) */
            writer.Write((byte)0);   /* reservado */
            writer.Write((ushort)1); /* planos */
            writer.Write((ushort)32);/* bits por píxel */
            // Byte length and offset are written as 32-bit ints, as the directory entry expects.
            writer.Write(png.Length);
            writer.Write(offset);
            offset += png.Length;
        }

        foreach ((_, byte[] png) in images)
        {
            writer.Write(png);
        }

        // Flush before ToArray so nothing stays buffered in the writer.
        writer.Flush();
        return buffer.ToArray();
    }
}
