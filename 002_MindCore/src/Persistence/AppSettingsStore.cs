using System.Text.Json;
using Mind.Core.Settings;

namespace Mind.Core.Persistence;

/// <summary>
/// Lee y guarda los ajustes de la app en JSON. Un fichero que falta o no se puede leer da los ajustes por defecto:
/// un espacio y una identidad nueva para este equipo.
/// </summary>
public static class AppSettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load(string path)
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(path)) settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            settings = null;
        }

        return Workspaces.EnsureDefault(settings ?? new AppSettings());
    }

    public static void Save(string path, AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
    }
}
