using Mind.Data.Cloud;

namespace Mind.Platform.Auth;

// CONTRACT (issue 7): the one file of the login; also the SessionManager's store.
public sealed class CredentialStore(string path) : ISessionStore
{
    public Task SaveAsync(StoredCredential credential) => throw new NotImplementedException();

    public StoredCredential? LoadCredential() => throw new NotImplementedException();

    public AuthSession? Load() => throw new NotImplementedException();

    public void Save(AuthSession? session) => throw new NotImplementedException();

    public void Clear() => throw new NotImplementedException();
}
