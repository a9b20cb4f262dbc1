using Mind.Core.Sync;
using Mind.Data;
using Mind.Data.Cloud;

namespace Mind.Platform;

/// <summary>
/// Sincroniza el espacio activo (su base local y la Nube) para la ventana: una pasada a la vez, sin lanzar nunca;
/// lo que hizo o por qué falló queda en <see cref="StatusText"/> y se avisa con <see cref="StatusChanged"/>.
/// </summary>
public sealed class SyncCoordinator(SqlitePageRepository local, SupabaseSyncRemote remote, SessionManager sessions, Guid workspaceId, TimeProvider clock)
{
    private readonly SyncEngine _engine = new(local, remote, clock);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource _stop = new();

    /// <summary>For the window's status text: what the last run pushed, pulled and conflicted, or why it failed.</summary>
    public string StatusText { get; private set; } = "";

    public SyncReport? LastReport { get; private set; }

    public event EventHandler? StatusChanged;

    /// <summary>After sign-in or start-up: brings the cloud's changes (the engine sends this device's first).</summary>
    public Task RefreshAndPullAsync() => RunAsync();

    public Task SyncNowAsync() => RunAsync();

    /// <summary>Cancels a run in progress (sign-out).</summary>
    public void Stop()
    {
        Interlocked.Exchange(ref _stop, new CancellationTokenSource()).Cancel();
    }

    private async Task RunAsync()
    {
        if (!sessions.IsSignedIn)
        {
            Report("Not signed in: sign in to sync with the cloud.");
            return;
        }

        var ct = _stop.Token;
        try
        {
            await _gate.WaitAsync(ct);
            try
            {
                Report("Syncing…");
                var report = await _engine.SyncAsync(workspaceId, ct);
                LastReport = report;
                Report($"Synced: {report.Pushed} sent, {report.Pulled} received, {report.Conflicts} conflicts.");
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            Report("Sync stopped.");
        }
        catch (Exception ex)
        {
            ErrorLog.Record("Sync", ex);
            Report($"Sync failed: {ex.Message}");
        }
    }

    private void Report(string text)
    {
        StatusText = text;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
