using System.Text;

namespace Mind.Core.Files;

/// <summary>
/// Abrir texto plano no tiene ninguna ciencia – salvo cuando el archivo no viene
/// en la codificación con la que te han educado.
/// </summary>
/// <remarks>
/// Escuela y ayuntamientos mandan CSV y TXT en Latin-1, que guarda la ñ y los
/// acentos en un único byte. Leerlo con un decodificador de UTF-8 daría mojibake
/// (<c>año</c> sale como <c>a├▒o</c>); leyéndolo en secreto como Windows-1252 un
/// CSV en UTF-8 de verdad se enseñaría mal, así que se desconfía: si hay BOM manda
/// el BOM, si el texto es UTF-8 estricto manda UTF-8, y solo si UTF-8 no lo
/// entiende se relee todo como 1252.
/// </remarks>
public static class TextDecoding
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// The provider must be registered before GetEncoding(1252), which is why it lives in the
    /// static constructor.
    /// </summary>
    static TextDecoding() =>
        /* 1252 no viene incluido en .NET, hay que registrar el provider. */
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static string Decode(byte[] data)
    {
        // A BOM always wins over content sniffing, and its bytes are dropped from the text.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        }

        // Strict UTF-8 throws on the first invalid byte, which is what sends Latin-1 files to the
        // 1252 fallback; pure ASCII decodes the same either way.
        try
        {
            return StrictUtf8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Windows-1252 maps every byte value, so this branch returns text for any input.
            return Encoding.GetEncoding(1252).GetString(data);
        }
    }
}
