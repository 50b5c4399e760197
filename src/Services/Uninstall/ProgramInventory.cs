/*
 * Lists installed programs that can be offered for removal. Desktop programs come from the
 * Uninstall keys of three registry views, read in a fixed order, filtered and deduplicated. Store
 * apps come from the package manager for the current user. Each entry's Id encodes its source, and
 * CommandLine.Split supplies an icon fallback from the uninstall command.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Zenvorix.Services.Uninstall;

public static partial class ProgramInventory
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Captures in group 2 the braced 36-character product code that follows msiexec /I or /X.
    /// </summary>
    [GeneratedRegex(@"msiexec(\.exe)?\s+/[IX]\s*(\{[0-9A-Fa-f\-]{36}\})", RegexOptions.IgnoreCase)]
    private static partial Regex MsiCommandPattern();

    [GeneratedRegex(@"^\{[0-9A-Fa-f\-]{36}\}$")]
    private static partial Regex GuidPattern();

    public static IReadOnlyList<InstalledProgram> GetDesktopPrograms()
    {
        var list = new List<InstalledProgram>();
        // The read order matters, because deduplication keeps the first entry per lowercased name
        // and exact version (null versions group together). A 64-bit machine-wide entry therefore
        // wins over its 32-bit and per-user copies.
        Read(list, RegistryHive.LocalMachine, RegistryView.Registry64);
        Read(list, RegistryHive.LocalMachine, RegistryView.Registry32);
        Read(list, RegistryHive.CurrentUser, RegistryView.Registry64);

        // Several instances of the same program can exist (per user, per architecture): kept only once.
        return list
            .GroupBy(p => (p.Name.ToLowerInvariant(), p.Version))
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// An unreadable subkey is skipped on its own. If the hive or the Uninstall key can't be
    /// opened, the list is left as it was.
    /// </summary>
    private static void Read(List<InstalledProgram> programs, RegistryHive hive, RegistryView view)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(UninstallKey);
            if (key is null)
                return;

            foreach (var subName in key.GetSubKeyNames())
            {
                try
                {
                    using var sub = key.OpenSubKey(subName);
                    if (sub is null)
                        continue;

                    var program = Parse(sub, subName, hive, view);
                    if (program is not null)
                        programs.Add(program);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Returns null for entries that have no display name, are system components, update another
    /// entry, or offer no way to uninstall.
    /// </summary>
    private static InstalledProgram? Parse(RegistryKey key, string subName, RegistryHive hive, RegistryView view)
    {
        var name = (key.GetValue("DisplayName") as string)?.Trim();
        if (string.IsNullOrEmpty(name))
            return null;

        if (key.GetValue("SystemComponent") is int sc && sc == 1)
            return null;

        // "Update" entries belong to the program they patch, not listed on their own.
        if (key.GetValue("ParentKeyName") is string)
            return null;

        var releaseType = key.GetValue("ReleaseType") as string;
        if (releaseType is not null
            && (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase)
                || releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase)))
            return null;

        var uninstall = (key.GetValue("UninstallString") as string)?.Trim();
        string? msiCode = null;
        // With WindowsInstaller set to 1 and a subkey named like a product code, that name becomes
        // the code. Otherwise the code is taken from an msiexec uninstall command.
        if (key.GetValue("WindowsInstaller") is int wi && wi == 1 && GuidPattern().IsMatch(subName))
            msiCode = subName;
        else if (uninstall is not null)
        {
            var match = MsiCommandPattern().Match(uninstall);
            if (match.Success)
                msiCode = match.Groups[2].Value;
        }

        if (string.IsNullOrEmpty(uninstall) && msiCode is null)
            return null;

        // EstimatedSize is in kilobytes, and the long multiply avoids int overflow: 3,000,000 KB
        // gives 3,072,000,000 bytes, which is past int.MaxValue.
        long? size = key.GetValue("EstimatedSize") is int kb && kb > 0 ? kb * 1024L : null;

        DateTime? installDate = null;
        if (key.GetValue("InstallDate") is string rawDate
            && DateTime.TryParseExact(rawDate.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            installDate = parsed;

        // Hive and view in the Id keep the same subkey from different views apart, e.g.
        // "LocalMachine|Registry64|App".
        return new InstalledProgram
        {
            Id = $"{hive}|{view}|{subName}",
            Kind = ProgramKind.Desktop,
            Name = name,
            Publisher = (key.GetValue("Publisher") as string)?.Trim() is { Length: > 0 } p ? p : null,
            Version = (key.GetValue("DisplayVersion") as string)?.Trim(),
            InstallDate = installDate,
            SizeBytes = size,
            InstallLocation = CleanPath(key.GetValue("InstallLocation") as string),
            IconPath = CleanIconPath(key.GetValue("DisplayIcon") as string) ?? CommandLine.Split(uninstall ?? "").exe,
            UninstallString = uninstall,
            MsiProductCode = msiCode,
            Hive = hive,
            View = view,
            RegistryKeyPath = $@"{UninstallKey}\{subName}"
        };
    }

    /// <summary>
    /// An empty user SID selects the current user. Frameworks, resource packages, bundles,
    /// system-signed packages and unresolved ms-resource names are skipped. A failing package is
    /// skipped alone, and any other failure is logged while the partial list is still returned.
    /// </summary>
    public static IReadOnlyList<InstalledProgram> GetStoreApps()
    {
        var list = new List<InstalledProgram>();
        try
        {
            var manager = new PackageManager();
            foreach (var package in manager.FindPackagesForUser(string.Empty))
            {
                try
                {
                    if (package.IsFramework || package.IsResourcePackage || package.IsBundle)
                        continue;
                    // System packages cannot be removed from here: they would only ever fail.
                    if (package.SignatureKind == PackageSignatureKind.System)
                        continue;

                    var displayName = package.DisplayName;
                    if (string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var v = package.Id.Version;
                    list.Add(new InstalledProgram
                    {
                        Id = "store|" + package.Id.FullName,
                        Kind = ProgramKind.Store,
                        Name = displayName.Trim(),
                        Publisher = package.PublisherDisplayName,
                        Version = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}",
                        InstallDate = package.InstalledDate.LocalDateTime,
                        InstallLocation = package.InstalledPath,
                        IconPath = package.Logo?.LocalPath,
                        PackageFullName = package.Id.FullName
                    });
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or IOException or ArgumentException)
                {
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Inventaire des applications du Store", ex);
        }

        return list;
    }

    private static string? CleanPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Quotes and trailing backslashes are removed, so "C:\" shrinks to "C:" and is rejected by
        // the length test.
        var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')).TrimEnd('\\');
        return expanded.Length <= 3 ? null : expanded; // Never offered as a deletable folder
    }

    private static string? CleanIconPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var path = value.Trim();
        var comma = path.LastIndexOf(',');
        // "C:\App\app.exe,0" loses ",0". The test needs a numeric suffix after a comma past index
        // 2, and negative ids such as ",-101" also parse. A file that doesn't exist gives null, so
        // the caller falls back.
        if (comma > 2 && int.TryParse(path[(comma + 1)..].Trim(), out _))
            path = path[..comma]; // Strips the ",0" icon index suffix

        path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        return File.Exists(path) ? path : null;
    }
}

public static class CommandLine
{
    /// <summary>Splits a command line into its executable and its arguments.</summary>
    public static (string? exe, string args) Split(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        if (text.Length == 0)
            return (null, "");

        if (text[0] == '"')
        {
            var end = text.IndexOf('"', 1);
            return end > 1 ? (text[1..end], text[(end + 1)..].Trim()) : (null, "");
        }

        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0)
            return (text[..(exe + 4)], text[(exe + 4)..].Trim());

        var space = text.IndexOf(' ');
        return space > 0 ? (text[..space], text[(space + 1)..].Trim()) : (text, "");
    }
}
