namespace Mind.Platform;

// CONTRACT (issue 7)
public sealed record UpdateInfo(Version Latest, bool IsNewer, string? DownloadUrl);

public sealed class UpdateChecker(HttpClient http, string siteUrl, Version current)
{
    public Task<UpdateInfo> CheckAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
