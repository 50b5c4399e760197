namespace Zenvorix.Services.Cleaning;

/// <summary>A single file planned for deletion, with its size at scan time.</summary>
public sealed record CleanFile(string Path, long Size);

/// <summary>The result of scanning one cleanup target.</summary>
public sealed class CleanScan
{
    /// <summary>
    /// Shared instance with no files and no roots, so its Size and Count are zero.
    /// </summary>
    public static readonly CleanScan Empty = new([], []);

    public CleanScan(IReadOnlyList<CleanFile> files, IReadOnlyList<string> roots, string? warning = null)
    {
        Files = files;
        Roots = roots;
        Warning = warning;
        PruneRoots = roots;
        // Size and Count come from the list passed in; both are init-settable, so an object
        // initializer can overwrite them and they may then disagree with Files.
        Size = files.Sum(f => f.Size);
        Count = files.Count;
    }

    public IReadOnlyList<CleanFile> Files { get; }
    public IReadOnlyList<string> Roots { get; }

    /// <summary>
    /// Roots whose emptied subfolders Clean removes. A single file's folder is a root without
    /// being one of them.
    /// </summary>
    public IReadOnlyList<string> PruneRoots { get; init; }

    /// <summary>Optional warning attached to the scan.</summary>
    public string? Warning { get; }

    public long Size { get; init; }
    public long Count { get; init; }

    /// <summary>True for the Recycle Bin target.</summary>
    public bool IsRecycleBin { get; init; }
}

/// <summary>The outcome of a cleanup pass.</summary>
public sealed record CleanResult(long FreedBytes, int DeletedFiles, int SkippedFiles);
