using System.Diagnostics;
using Zenvorix.Services.Uninstall;

namespace Zenvorix.Services.Updates;

/// <summary>
/// Finds which processes are keeping a folder busy — the one that explains why an update failed.
/// </summary>
public static class LockingProcessFinder
{
    /// <summary>
    /// Where is this program installed? Found through Zenvorix's own inventory of installed programs.
    /// </summary>
    /// <remarks>WinGet keeps no install location of its own, so it has to be asked of the machine.</remarks>
    public static string? FindInstallDir(string wingetName)
    {
        // Both sides go through the same cleaning and normalizing, so a WinGet name matches the
        // inventory name only after that.
        string target = LeftoverScanner.Normalize(LeftoverScanner.CleanProductName(wingetName));
        // Names shorter than three characters once cleaned are too short to match on, so no folder
        // is returned.
        if (target.Length < 3) return null;

        return ProgramInventory.GetDesktopPrograms()
            .Where(p => LeftoverScanner.Normalize(LeftoverScanner.CleanProductName(p.Name)) == target)
            .Select(p => LeftoverScanner.GuessInstallDir(p))
            .FirstOrDefault(d => d is not null && Directory.Exists(d));
    }

    /// <summary>
    /// Every process running out of <paramref name="folder"/>, named after what the user sees in the
    /// Task Manager (its file description when it has one, else its process name).
    /// </summary>
    public static IReadOnlyList<string> Find(string folder)
    {
        // The trailing separator stops "C:\App" from matching processes in "C:\App2".
        string prefix = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        // The sorted set removes duplicates case-insensitively, so several processes sharing one
        // description show once.
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);

        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId) continue; // Zenvorix itself

                    bool inside =
                        (process.MainModule?.FileName?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        process.Modules.Cast<ProcessModule>()
                            .Any(m => m.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                    if (!inside) continue;

                    string? described = process.MainModule?.FileVersionInfo.FileDescription;
                    names.Add(string.IsNullOrWhiteSpace(described) ? process.ProcessName : described.Trim());
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Protected or 32-bit processes are opaque to an elevated reader: skip them.
                }
            }
        }
        return names.ToList();
    }
}
