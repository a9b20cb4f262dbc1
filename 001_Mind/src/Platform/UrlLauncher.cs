using System.Diagnostics;

namespace Mind.Platform;

/// <summary>Abre un enlace o un fichero con el programa que el sistema tiene para él.</summary>
public static class UrlLauncher
{
    public static void Open(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
