using Mind.Core.Files;
using Mind.Core.Persistence;

namespace Mind.Platform;

/// <summary>Una conversión en marcha: su sesión y la ruta del fichero que sale cuando termina.</summary>
public sealed record TransformJob(Guid Session, Task<string> Output);

/// <summary>Una conversión terminada, para volver a abrirla.</summary>
public sealed record RecentConversion(Guid Session, string SourceName, string OutputPath, DateTimeOffset At);

/// <summary>
/// Convierte un fichero traído por cualquiera de las rutas de <see cref="FileConversions"/> y deja el resultado
/// en <see cref="AppPaths.ConvertedDirectory"/>. Cada conversión se nombra por su sesión y se puede cancelar.
/// </summary>
public sealed class TransformPipeline(AppPaths paths, TimeProvider clock)
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _pending = [];
    private readonly Dictionary<Guid, string> _outputs = [];
    private readonly List<RecentConversion> _recent = [];

    /// <summary>
    /// Empieza a convertir <paramref name="source"/> a <paramref name="targetExtension"/>. Una ruta que la tabla
    /// no tiene se rechaza aquí mismo; lo demás falla o se cancela en <see cref="TransformJob.Output"/>.
    /// </summary>
    public TransformJob Start(FileEntry source, string targetExtension, CancellationToken ct = default)
    {
        var target = FileConversions.TargetsFor(source.Extension)
            .FirstOrDefault(format => format.Extension == FileConversions.Normalize(targetExtension))
            ?? throw new ArgumentException($"Un .{source.Extension} no se convierte a .{FileConversions.Normalize(targetExtension)}.", nameof(targetExtension));
        var session = Guid.NewGuid();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_gate) _pending[session] = cts;
        return new TransformJob(session, Task.Run(() => RunAsync(session, source, target, cts), CancellationToken.None));
    }

    /// <summary>The finished file of a session, or null.</summary>
    public string? OutputPath(Guid? session)
    {
        lock (_gate) return session is { } id ? _outputs.GetValueOrDefault(id) : null;
    }

    /// <summary>Las conversiones terminadas, la última primero.</summary>
    public IReadOnlyList<RecentConversion> Recent
    {
        get { lock (_gate) return [.. _recent]; }
    }

    /// <summary>Cancela las conversiones que siguen en marcha.</summary>
    public void CancelPending()
    {
        lock (_gate)
        {
            foreach (var cts in _pending.Values) cts.Cancel();
        }
    }

    private async Task<string> RunAsync(Guid session, FileEntry source, FileFormat target, CancellationTokenSource cts)
    {
        string? output = null;
        try
        {
            output = FreePath(source, target);
            await Converters.ConvertAsync(source, target, output, clock.GetUtcNow(), cts.Token);
            cts.Token.ThrowIfCancellationRequested();
            lock (_gate)
            {
                _outputs[session] = output;
                _recent.Insert(0, new RecentConversion(session, source.Name, output, clock.GetUtcNow()));
            }
            return output;
        }
        catch
        {
            // A cancelled or failed conversion leaves no half-written file behind, and a cancelled one ends as
            // cancelled whatever the engine threw when it was stopped.
            if (output is not null) File.Delete(output);
            cts.Token.ThrowIfCancellationRequested();
            throw;
        }
        finally
        {
            lock (_gate) _pending.Remove(session);
            cts.Dispose();
        }
    }

    /// <summary>The source's name with the target's extension, numbered when that name is taken.</summary>
    private string FreePath(FileEntry source, FileFormat target)
    {
        var folder = Directory.CreateDirectory(paths.ConvertedDirectory).FullName;
        var name = Path.GetFileNameWithoutExtension(source.Name);
        var path = Path.Combine(folder, $"{name}.{target.Extension}");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).{target.Extension}");
        // The name is taken at once, so two conversions started together don't pick the same one.
        File.Create(path).Dispose();
        return path;
    }
}
