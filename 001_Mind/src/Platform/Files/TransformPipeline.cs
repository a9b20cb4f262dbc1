using Mind.Core.Persistence;

namespace Mind.Platform;

// CONTRACT (issue 9)
public sealed record TransformJob(Guid Session, Task<string> Output);

public sealed record RecentConversion(Guid Session, string SourceName, string OutputPath, DateTimeOffset At);

public sealed class TransformPipeline(AppPaths paths, TimeProvider clock)
{
    public TransformJob Start(FileEntry source, string targetExtension, CancellationToken ct = default) => throw new NotImplementedException();

    /// <summary>The finished file of a session, or null.</summary>
    public string? OutputPath(Guid? session) => throw new NotImplementedException();

    public IReadOnlyList<RecentConversion> Recent => throw new NotImplementedException();

    public void CancelPending() => throw new NotImplementedException();
}
