using Mind.Data.Cloud;

namespace Mind.Platform.Auth;

/// <summary>Lo que las llamadas a la Nube llevan de sesión: la de <see cref="SessionManager"/>, que sus clientes piden en cada llamada.</summary>
public sealed class CloudHttp(SessionManager sessions)
{
    /// <summary>Makes the credential the session SessionManager hands to the cloud clients (and saves it in its store).</summary>
    public void Apply(StoredCredential credential) =>
        sessions.Set(credential.ToSession() ?? throw new ArgumentException("The credential has no access token or user id.", nameof(credential)));
}
