using System.IO.Compression;
using System.Text;

namespace Mind.Core.Tests;

/// <summary>Un ZIP hecho a mano con las partes que se le pasan, para los formatos de oficina.</summary>
internal static class Zip
{
    public static byte[] Of(params (string Path, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, text) in entries)
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        }

        return stream.ToArray();
    }
}
