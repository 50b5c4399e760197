using Zenvorix.Services.Cleaning;

namespace Zenvorix.Tests;

public sealed class CleanerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so no test sees another's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zenvorix-clean-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Create(string relative, int size)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    [Fact]
    public void Clean_deletes_the_scanned_files_prunes_empty_folders_and_keeps_the_root()
    {
        var temp = Path.Combine(_root, "Temp");
        var plain = Create("Temp/a.tmp", 10);
        var readOnly = Create("Temp/sub/deep/b.tmp", 20);
        // The read-only file must still be deleted. The 30 below is 10 + 20 bytes from the 2
        // files.
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        var reported = new List<long>();

        var result = CleanerService.Clean(
            new CleanScan([new CleanFile(plain, 10), new CleanFile(readOnly, 20)], [temp]),
            new SyncProgress<long>(reported.Add), CancellationToken.None);

        Assert.Equal(new CleanResult(30, 2, 0), result);
        // SyncProgress delivers the sizes before Clean returns, one per deleted file, in order.
        Assert.Equal([10L, 20L], reported);
        // The folders sub and sub/deep became empty and are pruned, while the scanned root stays
        // even when emptied.
        Assert.False(Directory.Exists(Path.Combine(temp, "sub")));
        Assert.True(Directory.Exists(temp));
    }

    [Fact]
    public void Clean_refuses_files_outside_the_scanned_roots_even_in_a_sibling_with_the_same_prefix()
    {
        var temp = Path.Combine(_root, "Temp");
        Directory.CreateDirectory(temp);
        // "TempOld" starts with the text of the Temp root, so a plain prefix test would accept it.
        var sibling = Create("TempOld/keep.tmp", 5);
        var escaping = Create("outside.tmp", 5);

        // The second path is written under temp, but ".." leads out of it. Both refusals give (0,
        // 0, 2).
        var result = CleanerService.Clean(
            new CleanScan([new CleanFile(sibling, 5), new CleanFile(Path.Combine(temp, "..", "outside.tmp"), 5)], [temp]),
            null, CancellationToken.None);

        Assert.Equal(new CleanResult(0, 0, 2), result);
        Assert.True(File.Exists(sibling));
        Assert.True(File.Exists(escaping));
    }
}

/// <summary>Relevé synchrone : Progress&lt;T&gt; livrerait ses valeurs plus tard, sur un autre fil.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
