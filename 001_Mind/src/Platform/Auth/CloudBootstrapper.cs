using System.Reflection;
using System.Runtime.InteropServices;
using Mind.Core.Persistence;
using Mind.Core.Sync;
using Mind.Data.Cloud;

namespace Mind.Platform.Auth;

/// <summary>
/// La puesta en marcha con la Nube tras entrar: junta los espacios de este equipo y los de la Nube, sube los que la
/// Nube no tiene, guarda la lista junta en los ajustes y apunta este equipo. No se espera: registra sus fallos y nunca lanza.
/// </summary>
/// <param name="paths">La carpeta de datos: el inicio guardado y los ajustes.</param>
/// <param name="cloudUrl">La dirección con la que se entró, para el registro de fallos.</param>
public sealed class CloudBootstrapper(AppPaths paths, string cloudUrl)
{
    public async Task RunAsync()
    {
        try
        {
            var store = new CredentialStore(paths.CredentialsPath);
            if (store.Load() is null) return;

            var database = CloudAddresses.FromEnvironment().Database;
            var clock = TimeProvider.System;
            using var http = new HttpClient();
            var remote = new SupabaseSyncRemote(http, database, new SessionManager(new SupabaseAuthClient(http, database, clock), store, clock));

            var plan = WorkspaceSync.Plan(AppSettingsStore.Load(paths.SettingsPath), await remote.ListWorkspacesAsync(), clock.GetUtcNow());
            foreach (var workspace in plan.ToCreateOnServer) await remote.UpsertWorkspaceAsync(workspace);
            var merged = WorkspaceSync.MarkUploaded(plan.Merged, plan.ToCreateOnServer);
            AppSettingsStore.Save(paths.SettingsPath, merged);

            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
            await remote.ReportDeviceAsync(new DeviceInfo(merged.DeviceId, Environment.MachineName, version, RuntimeInformation.OSDescription),
                clock.GetUtcNow(), synced: false);
        }
        catch (Exception ex)
        {
            ErrorLog.Record("Cloud", ex, $"starting the cloud ({cloudUrl})");
        }
    }
}
