using Mind.Core.Market;
using Mind.Core.Profile;
using Mind.Data.Cloud;

namespace Mind.Platform;

/// <summary>El perfil de la cuenta con su sombrero ya buscado en el catálogo.</summary>
public sealed record UserProfile(ProfileRow Row, Hat? Hat);

/// <summary>Carga el perfil de la cuenta y le pone el sombrero: los de la app y los de la tienda.</summary>
public sealed class ProfileService(SupabaseSyncRemote remote)
{
    public async Task<UserProfile> LoadAsync(CancellationToken ct = default)
    {
        var row = await remote.GetProfileAsync(ct);
        var market = MarketCatalog.InCategory(MarketCategory.Hats).Select(item => item.Hat).OfType<Hat>();
        return new UserProfile(row, HatCatalog.Find(row.HatId ?? HatCatalog.NoneId, market));
    }
}
