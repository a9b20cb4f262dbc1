using System.Text.Json;

namespace Mind.Data.Cloud;

/// <summary>Guarda la sesión en un fichero JSON; <c>Save(null)</c> lo deja vacío y <c>Clear</c> lo borra.</summary>
public sealed class FileSessionStore(string path) : ISessionStore
{
    public AuthSession? Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(AuthSession? session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(session));
    }

    public void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
