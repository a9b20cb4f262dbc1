using Mind.Data.Cloud;

namespace Mind.Platform;

// CONTRACT (issue 7): signatures fixed; bodies to be written. Url is the site (/app/pro, /api/auth, /api/ai, /api/updates).
public sealed record CloudAddresses(string Url, SupabaseConfig Database, Uri ModelApiUrl)
{
    public static CloudAddresses FromEnvironment() => throw new NotImplementedException();
}
