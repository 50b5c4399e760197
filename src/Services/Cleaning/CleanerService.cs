/*
 * Builds the list of disk-cleaning targets, scans each one into files to delete, and deletes what
 * a scan found. GetTargets returns targets whose scan delegates call ScanFolders, ScanSingleFile,
 * Merge or ScanRecycleBin when invoked with a cancellation token. Each delegate produces a
 * CleanScan holding files, allowed roots and an optional warning. Clean then takes one such scan
 * and deletes only files lying under its recorded roots. Afterwards it prunes emptied subfolders
 * of the scan's prune roots. The recycle bin has no file list and goes through the shell query and
 * empty calls instead.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Zenvorix.Models;

namespace Zenvorix.Services.Cleaning;

public static class CleanerService
{
    /// <summary>
    /// Known folders are resolved once, on first use of the class, and are shared by every target's
    /// scan delegate.
    /// </summary>
    private static readonly string Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    /// <summary>
    /// Environment.SpecialFolder has no LocalLow entry, so the path is built from the user profile.
    /// </summary>
    private static readonly string LocalLow = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");

    private static readonly TimeSpan OneDay = TimeSpan.FromDays(1);
    private static readonly string[] ChromiumCacheFolders = ["Cache", "Code Cache", "GPUCache"];

    /// <summary>
    /// Setting AttributesToSkip to ReparsePoint replaces the default of Hidden and System. Hidden
    /// and system files are therefore included, while symbolic links and junctions are not
    /// followed. IgnoreInaccessible skips entries that would throw access errors.
    /// </summary>
    private static readonly EnumerationOptions Recursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    private static readonly EnumerationOptions TopLevel = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Each target's last argument is a scan delegate. Apart from the browser folder checks,
    /// nothing is read from disk here; scanning happens only when a delegate is invoked.
    /// </summary>
    public static IReadOnlyList<CleanTarget> GetTargets()
    {
        var targets = new List<CleanTarget>
        {
            new("user-temp", "Fichiers temporaires",
                "Fichiers laissés par les applications dans votre dossier temporaire (plus de 24 h).",
                "\uE7C3", false, true, null,
                ct => ScanFolders([Path.GetTempPath()], "*", true, OneDay, ct)),

            new("windows-temp", "Fichiers temporaires de Windows",
                "Dossier temporaire du système (plus de 24 h).",
                "\uE7C3", true, true, null,
                ct => ScanFolders([Path.Combine(Windows, "Temp")], "*", true, OneDay, ct)),
        };

        // thumbcache_*.db is matched only at the top level of the Explorer folder, with no age
        // limit.
        targets.Add(new CleanTarget(
            "thumbnails", "Cache des miniatures",
            "Aperçus d'images de l'Explorateur. Windows les recrée au besoin.",
            "\uE8B9", false, true,
            "Une partie est utilisée par l'Explorateur et sera ignorée.",
            ct => ScanFolders([Path.Combine(Local, "Microsoft", "Windows", "Explorer")], "thumbcache_*.db",
                false, TimeSpan.Zero, ct)));

        targets.Add(new CleanTarget(
            "error-reports", "Rapports d'erreurs",
            "Rapports de plantage conservés par Windows après envoi ou abandon.",
            "\uE783", false, true, null,
            ct => ScanFolders(
                [
                    Path.Combine(Local, "Microsoft", "Windows", "WER"),
                    Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportArchive"),
                    Path.Combine(ProgramData, "Microsoft", "Windows", "WER", "ReportQueue"),
                ],
                "*", true, TimeSpan.Zero, ct)));

        // ScanSingleFile contributes an empty prune list, so the merged scan never prunes the
        // Windows folder that holds MEMORY.DMP.
        targets.Add(new CleanTarget(
            "crash-dumps", "Vidages mémoire",
            "Fichiers de diagnostic créés lors des plantages d'applications ou de Windows.",
            "\uE7BA", false, true,
            "Utiles uniquement pour diagnostiquer un plantage récent.",
            ct => Merge(
                ScanFolders(
                    [Path.Combine(Local, "CrashDumps"), Path.Combine(Windows, "Minidump")],
                    "*", true, TimeSpan.Zero, ct),
                ScanSingleFile(Path.Combine(Windows, "MEMORY.DMP")))));

        targets.Add(new CleanTarget(
            "windows-logs", "Journaux de Windows",
            "Anciens fichiers journaux du système (plus de 7 jours).",
            "\uE9F9", true, true, null,
            ct => ScanFolders([Path.Combine(Windows, "Logs")], "*.log", true, TimeSpan.FromDays(7), ct)));

        // The recycle bin scan ignores the token and yields no file list. Its totals come from the
        // shell query.
        targets.Add(new CleanTarget(
            "recycle-bin", "Corbeille",
            "Vide la Corbeille de tous les lecteurs.",
            "\uE74D", false, false,
            "Suppression définitive. Décoché par défaut car la Corbeille sert aussi de filet de sécurité à la désinstallation.",
            _ => ScanRecycleBin()));

        targets.Add(new CleanTarget(
            "shader-cache", "Cache des shaders (jeux)",
            "Shaders DirectX / OpenGL précompilés par le pilote graphique.",
            "\uE7FC", false, false,
            "Les jeux recompileront leurs shaders : les premiers lancements seront un peu plus lents.",
            ct => ScanFolders(
                [
                    Path.Combine(Local, "D3DSCache"),
                    Path.Combine(Local, "NVIDIA", "DXCache"),
                    Path.Combine(Local, "NVIDIA", "GLCache"),
                    Path.Combine(LocalLow, "NVIDIA", "PerDriverVersion", "DXCache"),
                    Path.Combine(Local, "AMD", "DxCache"),
                    Path.Combine(Local, "AMD", "DxcCache"),
                    Path.Combine(Local, "AMD", "GLCache"),
                ],
                "*", true, TimeSpan.Zero, ct)));

        targets.Add(new CleanTarget(
            "windows-update", "Téléchargements Windows Update",
            "Fichiers d'installation déjà utilisés par Windows Update.",
            "\uE895", true, false,
            "Si une mise à jour est en cours de téléchargement, elle sera simplement téléchargée à nouveau.",
            ct => ScanFolders([Path.Combine(Windows, "SoftwareDistribution", "Download")], "*",
                true, TimeSpan.Zero, ct)));

        // Browser targets go in at index 3, after user temp, Windows temp and thumbnails and
        // before error reports. BrowserTargets is enumerated here, so its folder existence checks
        // run on every call to GetTargets.
        targets.InsertRange(3, BrowserTargets());
        return targets;
    }

    /// <summary>
    /// Only browsers whose data folder exists when this sequence is enumerated produce a target.
    /// Each scan delegate then checks at scan time whether the browser's process is running.
    /// </summary>
    private static IEnumerable<CleanTarget> BrowserTargets()
    {
        // Chromium : User Data et User Data/*/Cache|Code Cache|GPUCache
        // Firefox/Gecko : Profiles/*/cache2
        (string Name, string UserData, string Process)[] chromium =
        [
            ("Google Chrome", Path.Combine(Local, "Google", "Chrome", "User Data"), "chrome"),
            ("Microsoft Edge", Path.Combine(Local, "Microsoft", "Edge", "User Data"), "msedge"),
            ("Brave", Path.Combine(Local, "BraveSoftware", "Brave-Browser", "User Data"), "brave"),
            ("Vivaldi", Path.Combine(Local, "Vivaldi", "User Data"), "vivaldi"),
            ("Opera", Path.Combine(Local, "Opera Software", "Opera Stable"), "opera"),
            ("Opera GX", Path.Combine(Local, "Opera Software", "Opera GX Stable"), "opera"),
        ];

        (string Name, string Profiles, string Process)[] gecko =
        [
            ("Mozilla Firefox", Path.Combine(Local, "Mozilla", "Firefox", "Profiles"), "firefox"),
            ("LibreWolf", Path.Combine(Local, "librewolf", "Profiles"), "librewolf"),
            ("Waterfox", Path.Combine(Local, "Waterfox", "Profiles"), "waterfox"),
        ];

        // The id includes the display name because Opera and Opera GX share the process name
        // opera; the second one yields browser-opera-Opera GX.
        foreach (var (name, userData, process) in chromium.Where(b => Directory.Exists(b.UserData)))
            yield return new CleanTarget(
                $"browser-{process}-{name}", Loc.F($"Cache de {name}"),
                "Pages et images mises en cache. Cookies, historique et mots de passe ne sont jamais touchés.",
                "\uE774", false, true, null,
                ct => WithRunningWarning(
                    ScanFolders(ChromiumCacheDirs(userData), "*", true, TimeSpan.Zero, ct), name, process));

        // Each Firefox-style profile folder contributes its cache2 subfolder. Ids use the process
        // name alone, which differs across the three entries.
        foreach (var (name, profiles, process) in gecko.Where(b => Directory.Exists(b.Profiles)))
            yield return new CleanTarget(
                $"browser-{process}", Loc.F($"Cache de {name}"),
                "Pages et images mises en cache. Cookies, historique et mots de passe ne sont jamais touchés.",
                "\uE774", false, true, null,
                ct => WithRunningWarning(
                    ScanFolders(SafeSubdirectories(profiles).Select(p => Path.Combine(p, "cache2")).ToList(),
                        "*", true, TimeSpan.Zero, ct), name, process));
    }

    /// Le dossier racine User Data et chaque profil (contenant un fichier Preferences).
    private static List<string> ChromiumCacheDirs(string userData)
    {
        // Example: userData holds Default, which has a Preferences file, and another folder
        // without one. The result is six paths: Cache, Code Cache and GPUCache under userData and
        // under Default. Paths that don't exist are skipped later by ScanFolders.
        var baseDirs = new List<string> { userData };
        baseDirs.AddRange(SafeSubdirectories(userData).Where(d => File.Exists(Path.Combine(d, "Preferences"))));
        return baseDirs.SelectMany(p => ChromiumCacheFolders.Select(c => Path.Combine(p, c))).ToList();
    }

    /// <summary>
    /// The process is looked up by name when the scan runs. If any instance is found, the scan
    /// keeps its files and roots and only its warning is replaced.
    /// </summary>
    private static CleanScan WithRunningWarning(CleanScan scan, string browser, string process) =>
        Process.GetProcessesByName(process).Length > 0
            ? new CleanScan(scan.Files, scan.Roots,
                Loc.F($"{browser} est ouvert : fermez-le pour un nettoyage complet."))
            : scan;

    private static CleanScan ScanFolders(IReadOnlyList<string> roots, string pattern,
        bool recursive, TimeSpan minAge, CancellationToken ct)
    {
        var files = new List<CleanFile>();
        var existing = new List<string>();
        // Files written after the cutoff are too recent. With a one-day minimum, a file last
        // written 30 hours ago is collected and one written 2 hours ago is skipped. A zero minimum
        // turns the check off entirely.
        var cutoff = DateTime.UtcNow - minAge;

        foreach (var root in roots)
        {
            // Only roots that exist and are not links are recorded. Clean later refuses any file
            // outside these recorded roots.
            if (!Directory.Exists(root) || IsReparsePoint(root)) continue;
            existing.Add(root);

            // An IO or access error ends enumeration of this root only. Files already collected
            // from it and from other roots are kept.
            try
            {
                foreach (var info in new DirectoryInfo(root).EnumerateFiles(
                    pattern, recursive ? Recursive : TopLevel))
                {
                    // Cancellation is not caught here and propagates out of the scan.
                    ct.ThrowIfCancellationRequested();
                    if (minAge > TimeSpan.Zero && info.LastWriteTimeUtc > cutoff) continue;
                    files.Add(new CleanFile(info.FullName, info.Length));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return new CleanScan(files, existing, null);
    }

    private static CleanScan ScanSingleFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The file's folder is recorded as a root so that Clean accepts the path. The empty
            // PruneRoots keeps that folder out of pruning.
            return info.Exists
                ? new CleanScan([new CleanFile(info.FullName, info.Length)],
                    [Path.GetDirectoryName(path)!], null) { PruneRoots = [] }
                : CleanScan.Empty;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return CleanScan.Empty;
        }
    }

    /// <summary>
    /// Warnings are not combined: when both scans have one, the first scan's warning wins.
    /// </summary>
    private static CleanScan Merge(CleanScan a, CleanScan b) =>
        new([.. a.Files, .. b.Files], [.. a.Roots, .. b.Roots], a.Warning ?? b.Warning)
        {
            PruneRoots = [.. a.PruneRoots, .. b.PruneRoots],
        };

    private static CleanScan ScanRecycleBin()
    {
        var info = new NativeMethods.SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.SHQUERYRBINFO>() };
        // A nonzero result from the query counts as failure and gives an empty scan.
        if (NativeMethods.SHQueryRecycleBin(null, ref info) != 0) return CleanScan.Empty;

        return new CleanScan([], [], null)
        {
            Size = info.i64Size,
            Count = info.i64NumItems,
            IsRecycleBin = true,
        };
    }

    /// <summary>
    /// The list is built inside the try, so enumeration errors are caught here and become an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<string> SafeSubdirectories(string path)
    {
        try
        {
            return new DirectoryInfo(path).EnumerateDirectories("*", TopLevel)
                .Select(d => d.FullName)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// A folder whose attributes can't be read counts as a reparse point, so ScanFolders skips it.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    public static CleanResult Clean(CleanScan scan, IProgress<long>? progress, CancellationToken ct)
    {
        TestSafety.Guard("CleanerService.Clean");
        if (scan.IsRecycleBin)
        {
            // An empty bin returns zero counts without calling the shell. Size and count come from
            // the scan, not from a new query, so they describe the bin at scan time. On failure,
            // every item is counted as skipped.
            if (scan.Count == 0) return new CleanResult(0, 0, 0);
            // Sans confirmation, sans fenêtre de progression, sans son.
            return NativeMethods.SHEmptyRecycleBin(0, null, 7u) == 0
                ? new CleanResult(scan.Size, (int)scan.Count, 0)
                : new CleanResult(0, 0, (int)scan.Count);
        }

        // The trailing separator stops matches on sibling folders. With root C:\Temp the prefix is
        // C:\Temp\, which matches C:\Temp\a.txt but not C:\Temp2\a.txt.
        var rootPrefixes = scan.Roots.Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)) + Path.DirectorySeparatorChar).ToList();
        long freed = 0;
        int deleted = 0, skipped = 0;

        foreach (var file in scan.Files)
        {
            ct.ThrowIfCancellationRequested();
            // GetFullPath resolves segments such as .. before the prefix check, so a path that
            // climbs out of a root is counted as skipped.
            var full = Path.GetFullPath(file.Path);

            // Filet de sécurité : ne jamais supprimer hors des racines scannées.
            if (!rootPrefixes.Any(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
            {
                skipped++;
                continue;
            }

            try
            {
                var info = new FileInfo(full);
                // A file that has vanished since the scan is counted neither as deleted nor as
                // skipped.
                if (!info.Exists) continue;
                // FileInfo.Delete fails on read-only files, so the read-only attribute is cleared
                // first.
                if (info.Attributes.HasFlag(FileAttributes.ReadOnly)) info.Attributes &= ~FileAttributes.ReadOnly;
                info.Delete();
                // Freed bytes and progress use the size recorded at scan time, not the file's
                // current size.
                freed += file.Size;
                deleted++;
                progress?.Report(file.Size);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        // Empty folders are pruned only after all files are handled, and a root itself is never
        // removed, only its emptied subfolders. A single file's folder is not pruned.
        foreach (var root in scan.PruneRoots) RemoveEmptyDirectories(root, isRoot: true);

        return new CleanResult(freed, deleted, skipped);
    }

    /// <summary>
    /// Folders are handled depth first. With root\a\b both empty, b is deleted before a is checked,
    /// so a is then empty and is deleted too.
    /// </summary>
    private static void RemoveEmptyDirectories(string directory, bool isRoot)
    {
        try
        {
            foreach (var subDir in new DirectoryInfo(directory).EnumerateDirectories("*", TopLevel))
                RemoveEmptyDirectories(subDir.FullName, isRoot: false);

            // An IO or access error in a folder skips the rest of that folder, including its own
            // deletion. The caller then continues with the next sibling.
            if (!isRoot && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
