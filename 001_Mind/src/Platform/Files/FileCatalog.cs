using Mind.Core.Files;
using Mind.Core.Persistence;

namespace Mind.Platform;

/// <summary>Un fichero traído del equipo: su copia en la carpeta de datos, su nombre, su extensión canónica y lo que pesa.</summary>
public sealed record FileEntry(Guid Id, string Name, string Extension, string Path, long Size);

/// <summary>
/// Los ficheros traídos a la carpeta de datos (<see cref="AppPaths.FilesDirectory"/>) y el portapapeles de
/// los que se han elegido, copiados o cortados.
/// </summary>
public sealed class FileCatalog(AppPaths paths)
{
    private readonly Dictionary<Guid, FileEntry> _entries = [];
    private IReadOnlyList<FileEntry> _clipboard = [];

    /// <summary>Copies the file into the data folder; a file over FileConversions.MaxBytes is refused with a message.</summary>
    public FileEntry UploadLocalFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException($"No se encuentra «{path}».", path);
        // Checked before copying, so nothing of a refused file reaches the data folder.
        if (info.Length > FileConversions.MaxBytes)
            throw new InvalidOperationException(
                $"«{info.Name}» pesa {FileConversions.DescribeSize(info.Length)}; el tope es {FileConversions.DescribeSize(FileConversions.MaxBytes)}.");

        // Each file gets its own folder, so two files with the same name keep it.
        var id = Guid.NewGuid();
        var folder = Directory.CreateDirectory(Path.Combine(paths.FilesDirectory, id.ToString("N")));
        var copy = Path.Combine(folder.FullName, info.Name);
        File.Copy(info.FullName, copy);
        var entry = new FileEntry(id, info.Name, FileConversions.Normalize(info.Extension), copy, info.Length);
        lock (_entries) _entries[id] = entry;
        return entry;
    }

    /// <summary>Deja en el portapapeles los ficheros de esos ids; los que no se conocen se saltan.</summary>
    public void SetClipboard(IReadOnlyList<Guid> ids, bool cut)
    {
        lock (_entries)
        {
            _clipboard = [.. ids.Where(_entries.ContainsKey).Select(id => _entries[id])];
        }
    }

    /// <summary>Lo que hay en el portapapeles, en el orden en que se eligió.</summary>
    public IReadOnlyList<FileEntry> Clipboard => _clipboard;
}
