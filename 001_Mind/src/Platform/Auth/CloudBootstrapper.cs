using Mind.Core.Persistence;

namespace Mind.Platform.Auth;

// CONTRACT (issue 7): not awaited by its caller; logs its failures and never throws.
public sealed class CloudBootstrapper(AppPaths paths, string cloudUrl)
{
    public Task RunAsync() => throw new NotImplementedException();
}
