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
    /// An access that expires within this time is renewed before it is used.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);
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
        try
        {
            if (session is not null)
                await auth.SignOutAsync(session.AccessToken, ct);
        }
        catch (CloudException)
        {
            // Offline or refused: the session still ends on this device.
        }
        await SignOutLocallyAsync();
    }

    /// <summary>
    /// La sesión con un acceso en vigor. Si caduca pronto, o si se pide, se renueva una sola vez aunque la pidan
    /// varios a la vez; si el servidor rechaza la renovación, se sale de la sesión.
    /// </summary>
    public async Task<AuthSession> GetValidSessionAsync(bool forceRefresh, CancellationToken ct = default)
    {
        var session = _session ?? throw new CloudException("Inicia sesión para usar la Nube.", 401);
        if (!forceRefresh && session.ExpiresAt - clock.GetUtcNow() > RefreshMargin)
            return session;

        await _refreshGate.WaitAsync(ct);
        try
        {
            // Another caller may have refreshed, or signed out, while this one waited.
            if (!ReferenceEquals(_session, session))
                return _session ?? throw new CloudException("Inicia sesión para usar la Nube.", 401);

            AuthSession fresh;
            try
            {
                fresh = await auth.RefreshAsync(session.RefreshToken, ct);
            }
            catch (CloudException ex) when (ex.StatusCode is 400 or 401)
            {
                await SignOutLocallyAsync();
                throw new CloudException("Tu sesión caducó. Vuelve a iniciar sesión.", 401, ex);
            }

            Set(fresh);
            return fresh;
        }
        finally
        {
            _refreshGate.Release();
        }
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
