using System.Text.Json;
using Mind.Data.Ai;

namespace Mind.Ai;

/// <summary>
/// La conversación con la IA guardada como JSON en el archivo dado (la app usa AppPaths.AiConversationPath), para
/// seguirla al abrir el panel.
/// </summary>
public sealed class AiConversation(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Los turnos guardados; ninguno si aún no hay archivo o no se puede leer.</summary>
    public IReadOnlyList<AiTurn> Load()
    {
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<AiTurn>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Sustituye lo guardado por estos turnos; crea la carpeta si falta.</summary>
    public async Task SaveAsync(IReadOnlyList<AiTurn> turns, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await using FileStream file = File.Create(path);
        await JsonSerializer.SerializeAsync(file, turns, Json, ct);
    }
}
