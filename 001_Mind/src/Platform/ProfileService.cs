using Mind.Core.Profile;
using Mind.Data.Cloud;

namespace Mind.Platform;

// CONTRACT (issue 7): the profile row with its hat resolved through HatCatalog.
public sealed record UserProfile(ProfileRow Row, Hat? Hat);

public sealed class ProfileService(SupabaseSyncRemote remote)
{
    public Task<UserProfile> LoadAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
