namespace Mind.Data.Cloud;

/// <summary>Guarda la sesión en marcha.</summary>
/// <param name="auth">Cliente que habla con el servidor de cuentas.</param>
/// <param name="store">Lugar donde queda guardada la sesión.</param>
/// <param name="clock">Reloj desde el que se cuentan los acceso.</param>
public sealed class SessionManager(
    SupabaseAuthClient auth, ISessionStore store, TimeProvider clock)
{
    /// <summary>
    /// One slot, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// The saved session is loaded once when the manager is built; later changes go through Set,
    /// which also saves.
    /// </summary>
    private AuthSession? _session = store.Load();

    /// <summary>Se produce si la sesión deja de ser válida y hay que salir.</summary>
    public event EventHandler? SignedOut;

    /// <summary>Sesión actual. Queda vacía si nadie la ha iniciado.</summary>
    public AuthSession? Current => _session;

    /// <summary>Si hay una cuenta con la sesión abierta.</summary>
    public bool IsSignedIn => _session is not null;

    /// <summary>Sustituye la sesión y la guarda.</summary>
    public void Set(AuthSession? session)
    {
        _session = session;
        // Saving null is passed to the store as is, so Set(null) and SignOutLocallyAsync can leave
        // storage in different states.
        store.Save(session);
    }

    /// <summary>Cierra la sesión, en el servidor si es posible.</summary>
    public async Task SignOutAsync(CancellationToken ct = default) {
        var session = _session;
        if (session is not null)
            await auth.SignOutAsync(session.AccessToken, ct);
        await SignOutLocallyAsync();
    }

    private Task SignOutLocallyAsync()
    {
        _session = null;
        store.Clear();
        // Raised after the store is cleared so handlers already see IsSignedIn as false.
        SignedOut?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
