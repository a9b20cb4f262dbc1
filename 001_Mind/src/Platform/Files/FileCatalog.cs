using Mind.Core.Persistence;

namespace Mind.Platform;

// CONTRACT (issue 9)
public sealed record FileEntry(Guid Id, string Name, string Extension, string Path, long Size);

public sealed class FileCatalog(AppPaths paths)
{
    /// <summary>Copies the file into the data folder; a file over FileConversions.MaxBytes is refused with a message.</summary>
    public FileEntry UploadLocalFile(string path) => throw new NotImplementedException();

    public void SetClipboard(IReadOnlyList<Guid> ids, bool cut) => throw new NotImplementedException();

    public IReadOnlyList<FileEntry> Clipboard => throw new NotImplementedException();

    public bool IsCut => throw new NotImplementedException();
}
