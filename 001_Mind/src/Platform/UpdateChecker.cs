using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Mind.Platform;

/// <summary>La versión más nueva que ofrece la web, si es posterior a la de la app y dónde bajarla.</summary>
public sealed record UpdateInfo(Version Latest, bool IsNewer, string? DownloadUrl);

/// <summary>Pregunta a <c>{web}/api/updates</c> por la última versión y la compara con la de la app.</summary>
public sealed class UpdateChecker(HttpClient http, string siteUrl, Version current)
{
    public async Task<UpdateInfo> CheckAsync(CancellationToken ct = default)
    {
        var body = await http.GetFromJsonAsync<JsonObject>($"{siteUrl.TrimEnd('/')}/api/updates", ct)
                   ?? throw new InvalidOperationException("The update server sent no answer.");
        var latest = Version.Parse((string?)body["version"] ?? throw new InvalidOperationException("The update server sent no version."));
        return new UpdateInfo(latest, Full(latest) > Full(current), (string?)body["url"]);
    }

    /// <summary>"1.2" and "1.2.0.0" are the same version: missing parts count as 0.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
