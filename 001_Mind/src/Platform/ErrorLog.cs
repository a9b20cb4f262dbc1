using Mind.Core.Persistence;

namespace Mind.Platform;

/// <summary>El registro local de fallos: cada uno se añade al fichero con la hora, la zona de la app y lo que se hacía.</summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    /// <summary>El fichero del registro; sin él, el de <see cref="AppPaths.FromEnvironment"/>.</summary>
    public static string? Path { get; set; }

    public static void Record(string area, Exception ex) => Write($"[{area}] {ex}");

    public static void Record(string area, Exception ex, string context) => Write($"[{area}] {context}: {ex}");

    /// <summary>Nunca lanza: un registro que no se puede escribir no debe tumbar a quien lo llama.</summary>
    private static void Write(string entry)
    {
        try
        {
            var path = Path ?? AppPaths.FromEnvironment().ErrorLogPath;
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
                File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {entry}{Environment.NewLine}");
            }
        }
        catch
        {
            // Nothing is left to report to.
        }
    }
}
