using Mind.Data.Cloud;

namespace Mind.Platform;

/// <summary>
/// Las direcciones de la Nube, leídas del entorno: la web (<c>/app/pro</c>, <c>/api/auth</c>, <c>/api/ai</c>,
/// <c>/api/updates</c>), la base de datos con su clave pública y la API del modelo para quien usa su propia clave.
/// Sin variables apuntan a la suplente de la Nube en este equipo (<c>stubs/CloudStandIn</c>).
/// </summary>
public sealed record CloudAddresses(string Url, SupabaseConfig Database, Uri ModelApiUrl)
{
    public const string UrlVariable = "MIND_CLOUD_URL";
    public const string DatabaseUrlVariable = "MIND_SUPABASE_URL";
    public const string DatabaseKeyVariable = "MIND_SUPABASE_KEY";
    public const string ModelApiUrlVariable = "MIND_MODEL_API_URL";

    /// <summary>La dirección y la clave con que arranca la suplente de la Nube.</summary>
    public const string DefaultUrl = "http://127.0.0.1:54321";
    public const string DefaultDatabaseKey = "stand-in-publishable-key";

    /// <summary>La API pública del proveedor del modelo.</summary>
    public const string DefaultModelApiUrl = "https://api.anthropic.com/";

    public static CloudAddresses FromEnvironment()
    {
        var url = Read(UrlVariable) ?? DefaultUrl;
        var database = Read(DatabaseUrlVariable) ?? url;
        return new CloudAddresses(
            url.TrimEnd('/'),
            new SupabaseConfig(new Uri(database.TrimEnd('/') + "/"), Read(DatabaseKeyVariable) ?? DefaultDatabaseKey),
            new Uri((Read(ModelApiUrlVariable) ?? DefaultModelApiUrl).TrimEnd('/') + "/"));
    }

    private static string? Read(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
