using Mind.Data.Cloud;

namespace Mind.Platform.Auth;

// CONTRACT (issue 7): _http.Apply(credential) makes the credential the session SessionManager hands to the cloud clients.
public sealed class CloudHttp(SessionManager sessions)
{
    public void Apply(StoredCredential credential) => throw new NotImplementedException();
}
