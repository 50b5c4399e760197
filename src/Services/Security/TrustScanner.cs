/*
 * Collects programs that run in the background from four sources (startup entries, Windows
 * services, scheduled task commands and running processes) into one list of entries, each reduced
 * to an executable path where possible. A second pass checks every entry's command line for
 * script-host abuse, then checks the file's signature, building findings graded High, Medium or
 * Low. Two case-insensitive sets carry state across that pass: one counts distinct verified paths,
 * the other stops the same command or file from being reported twice. Findings come back sorted by
 * severity, then by title.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Zenvorix.Services.Uninstall;
using Microsoft.Win32;

namespace Zenvorix.Services.Security;

/// <summary>
/// Les programmes lancés en arrière-plan : ceux au démarrage, les services
/// Windows, les tâches planifiées et les processus en cours. Chaque programme
/// est extrait de sa commande (les fichiers .lnk sont ouverts) et vérifié.
/// </summary>
public static partial class TrustScanner
{
    /// <summary>
    /// Checked is the number of distinct paths passed to signature verification, signed ones
    /// included; Findings is already sorted.
    /// </summary>
    public sealed record TrustReport(int Checked, IReadOnlyList<Finding> Findings);

    /// <summary>Hôtes de script souvent détournés pour lancer du code caché.</summary>
    private static readonly string[] ScriptHosts =
    {
        "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "rundll32.exe", "regsvr32.exe", "cmd.exe"
    };

    /// <summary>Commande powershell masquée : -enc suivi d'une longue suite base64.</summary>
    [GeneratedRegex(@"-e(nc|ncodedcommand)?\s+[A-Za-z0-9+/=]{20,}", RegexOptions.IgnoreCase)]
    private static partial Regex EncodedPowerShell();

    /// <summary>
    /// Runs synchronously; cancellation is only checked in the verification loop, not while the
    /// four sources are being collected.
    /// </summary>
    public static TrustReport Scan(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var entries = new List<Entry>();

        progress?.Report("Programmes au démarrage…");
        foreach (var entry in StartupService.GetEntries())
        {
            // Entries carrying a TaskPath or StoreTaskKey are left out of this list entirely.
            if (entry.TaskPath != null || entry.StoreTaskKey != null)
            {
                continue;
            }

            // A command that names an existing file (such as a shortcut) is taken as a file and
            // shortcuts are followed; anything else is parsed as a command line.
            var path = File.Exists(entry.Command) ? ResolveShortcut(entry.Command) : ExePath(entry.Command);
            // ResolveShortcut hands back the .lnk itself when it cannot read the target, so a
            // leftover .lnk means no checkable program; the command text is still checked.
            if (path is not null && path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                path = null;
            }

            // Registry-backed entries point at the value through ApprovedValueName, hive, view and
            // key; an empty or null SourceKey falls back to targeting the command as a file.
            var target = entry.SourceKey is { Length: > 0 } sourceKey
                ? new FindingTarget(TargetKind.StartupValue, entry.ApprovedValueName, entry.SourceHive, entry.SourceView, sourceKey)
                : new FindingTarget(TargetKind.StartupFile, entry.Command, default, RegistryView.Default, null);
            entries.Add(new Entry("Démarrage", entry.Name, path, entry.Command, target));
        }

        progress?.Report("Services…");
        entries.AddRange(Services());

        progress?.Report("Tâches planifiées…");
        // Every command of a task becomes its own entry, all sharing the task path as target.
        foreach (var (taskPath, taskName, commands) in Uninstall.ScheduledTasks.Enumerate())
        {
            foreach (var command in commands)
            {
                entries.Add(new Entry("Tâche planifiée", taskName, ExePath(command), command,
                    new FindingTarget(TargetKind.ScheduledTask, taskPath, default, RegistryView.Default, null)));
            }
        }

        progress?.Report("Processus en cours…");
        foreach (var p in Process.GetProcesses())
        {
            // Disposes each Process object, including the ones skipped just below.
            using var process = p;
            // Ids 0 and 4 are the idle and System pseudo-processes, which have no image file to
            // check.
            if (process.Id <= 4)
            {
                continue;
            }

            var path = ProcessInfoResolver.GetImagePath(process.Id);
            if (path is not null)
            {
                // Process entries get no Target, so their findings carry none either.
                entries.Add(new Entry("Processus", process.ProcessName, path, path));
            }
        }

        var findings = new List<Finding>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var self = Environment.ProcessPath;
        // The trailing backslash keeps the prefix test to files inside WindowsApps and not a
        // folder that merely starts with that name.
        var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps") + @"\";

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();

            var path = entry.File;
            // The scanner's own executable and packaged apps are skipped before any check, the
            // command check included.
            if (path is not null &&
                (path.Equals(self, StringComparison.OrdinalIgnoreCase) ||
                 path.StartsWith(windowsApps, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var risky = SuspiciousCommand(entry.Command);
            // The "cmd|" prefix keeps command keys apart from path keys in the shared set; a
            // repeated command is reported once.
            if (risky is not null && reported.Add("cmd|" + entry.Command))
            {
                // A suspicious command is always High, whatever the file's signature turns out to
                // be.
                findings.Add(new Finding(entry.Source, entry.Name, $"{risky}\n{entry.Command}", FindingSeverity.High, entry.File));
            }

            // Entries without a resolved path stop here, after the command check only.
            if (path is null)
            {
                continue;
            }

            progress?.Report(Loc.F($"Vérification : {Path.GetFileName(path)}"));
            // Added before verification, so signed files also count toward Checked.
            seen.Add(path);

            var signature = SignatureVerifier.Verify(path);

            // Un fichier supprimé laisse une entrée «démarrage» fantôme : noté une fois.
            var stateKey = signature.State == SignatureState.Missing ? $"{entry.Source}|{entry.Name}|{path}" : path;
            // A missing file is keyed by source, name and path, so each orphaned entry gets its
            // own cleanup finding. Any other state is keyed by path alone, so a file started by
            // several entries is reported once. Signed files are never reported.
            if (signature.State == SignatureState.Signed || !reported.Add(stateKey))
            {
                continue;
            }

            // A risky location overrides approval, so an approved unsigned file there is still
            // reported.
            var inRiskyLocation = IsRiskyLocation(path);

            // Un programme non signé déjà approuvé, hors d'un dossier à risque,
            // n'est plus signalé.
            if (signature.State != SignatureState.Unsigned || inRiskyLocation || !ApprovedFiles.IsApproved(path))
            {
                var publisher = DeclaredPublisher(path);
                // Invalid gives High; Missing gives Low with a fix only when the entry has a
                // target; any other unsigned state gives High if in a risky folder and Medium
                // otherwise, both reviewable.
                findings.Add(signature.State switch
                {
                    SignatureState.Invalid => new Finding(entry.Source, entry.Name,
                        Loc.F($"Signature invalide : le fichier a pu être modifié après sa publication{(signature.Signer is not null ? Loc.F($" (signataire annoncé : {signature.Signer})") : "")}.\n{path}"),
                        FindingSeverity.High, path),
                    SignatureState.Missing => new Finding(entry.Source, entry.Name,
                        Loc.F($"Le programme lancé par cette entrée a été supprimé : l'entrée ne sert plus à rien et peut être nettoyée.\n{path}"),
                        FindingSeverity.Low, path, entry.Target, HasFix: entry.Target is not null),
                    _ when inRiskyLocation => new Finding(entry.Source, entry.Name,
                        Loc.F($"Programme non signé lancé depuis un dossier temporaire ou de téléchargement : emplacement typique des logiciels malveillants.{publisher}\n{path}"),
                        FindingSeverity.High, path, entry.Target, Reviewable: true),
                    _ => new Finding(entry.Source, entry.Name,
                        Loc.F($"Programme non signé : son éditeur ne peut pas être vérifié. Courant pour les petits logiciels.{publisher}\n{path}"),
                        FindingSeverity.Medium, path, entry.Target, Reviewable: true),
                });
            }
        }

        // Severity sorts by the enum's underlying order; titles use current-culture,
        // case-insensitive comparison.
        var ordered = findings
            .OrderBy(f => f.Severity)
            .ThenBy(f => f.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new TrustReport(seen.Count, ordered);
    }

    /// <summary>
    /// Le programme se présente-t-il lui-même comme un logiciel (Éditeur,
    /// Description du fichier) ? «Non signé, mais il se décrit comme venant
    /// de quelqu'un» est très différent de «non signé et muet» : c'est le cas
    /// des petits utilitaires courants, pas des logiciels malveillants, qui
    /// soignent rarement leurs métadonnées.
    /// </summary>
    private static string DeclaredPublisher(string file)
    {
        // Returns text with a leading space, to be appended after a sentence; a missing or
        // unreadable file yields an empty string so the message ends cleanly.
        try
        {
            if (!File.Exists(file))
            {
                return "";
            }

            var versionInfo = FileVersionInfo.GetVersionInfo(file);
            // Blank values are dropped, the rest trimmed and exact duplicates removed, e.g.
            // company "Foo", description "Foo", version "1.0" give " Déclaré par le fichier : Foo
            // · 1.0.".
            var pieces = new[] { versionInfo.CompanyName, versionInfo.FileDescription, versionInfo.ProductVersion }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim())
                .Distinct()
                .ToList();

            return pieces.Count > 0 ? Loc.F($" Déclaré par le fichier : {string.Join(" · ", pieces)}.") : " Aucun éditeur déclaré dans le fichier.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// Lazy iterator: the Services key stays open until the caller finishes enumerating.
    /// </summary>
    private static IEnumerable<Entry> Services()
    {
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (services is null)
        {
            yield break;
        }

        foreach (var name in services.GetSubKeyNames())
        {
            // The entry is built inside the try and yielded after it, because C# does not allow
            // yield return inside a try that has a catch.
            Entry? entry = null;
            try
            {
                using var service = services.OpenSubKey(name);

                // 0x10 / 0x20 : services qui exécutent leur propre processus, donc
                // ceux que l'on peut vérifier. Les pilotes ne sont pas retenus.
                if (service?.GetValue("Type") is not int type || (type & 0x10) == 0 && (type & 0x20) == 0)
                {
                    continue;
                }

                if (service.GetValue("ImagePath") is not string rawPath)
                {
                    continue;
                }

                var path = ExePath(rawPath);

                // Les services hébergés dans svchost ont un ImagePath = svchost ;
                // la vraie bibliothèque est dans Parameters\ServiceDll.
                if (path is not null && Path.GetFileName(path).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
                {
                    using var parameters = service.OpenSubKey("Parameters");
                    // Without a ServiceDll value the path stays svchost.exe.
                    if (parameters?.GetValue("ServiceDll") is string dll)
                    {
                        path = Environment.ExpandEnvironmentVariables(dll);
                    }
                }

                var label = service.GetValue("DisplayName") as string;
                // Command keeps the raw ImagePath for the script-host checks, while the target is
                // the service key name.
                entry = new Entry(
                    "Service",
                    label is { Length: > 0 } && !label.StartsWith('@') ? label : name,
                    path, rawPath, new FindingTarget(TargetKind.Service, name, default, RegistryView.Default, null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Service illisible (protégé ou supprimé en cours de route).
            }

            if (entry is not null)
            {
                yield return entry;
            }
        }
    }

    /// <summary>Extrait le chemin de l'exécutable d'une commande ("c:\a.exe" -x).</summary>
    private static string? ExePath(string command)
    {
        // Returns null for an empty command or a path that stays relative, and otherwise a rooted
        // path that may not exist, which later becomes a Missing finding.
        var (file, _) = CommandLine.Split(command);
        if (string.IsNullOrWhiteSpace(file))
        {
            return null;
        }

        file = Environment.ExpandEnvironmentVariables(file.Trim());
        // Strips the four-character NT object prefix that some ImagePath values carry.
        if (file.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            file = file[4..];
        }

        if (file.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            // "\SystemRoot\" is 12 characters, so "\SystemRoot\System32\drivers\x.sys" becomes the
            // Windows folder plus "System32\drivers\x.sys".
            file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), file[12..]);
        }

        if (file.StartsWith("system32\\", StringComparison.OrdinalIgnoreCase))
        {
            file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), file);
        }

        // ImagePath d'un service : souvent juste le nom d'un pilote.
        if (!Path.IsPathRooted(file))
        {
            // A bare name is tried under System32 and kept there only if the file exists.
            var inSystem32 = Path.Combine(Environment.SystemDirectory, file);
            file = File.Exists(inSystem32) ? inSystem32 : file;
        }

        if (!Path.IsPathRooted(file))
        {
            return null;
        }

        // A System32 path that does not exist is retried under the 32-bit system folder with the
        // same relative part; if that also fails, the original path is returned.
        if (!File.Exists(file) && file.StartsWith(Environment.SystemDirectory + @"\", StringComparison.OrdinalIgnoreCase))
        {
            var x86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                file[(Environment.SystemDirectory.Length + 1)..]);
            if (File.Exists(x86))
            {
                return x86;
            }
        }

        return file;
    }

    /// <summary>Un .lnk désigne le programme réel : c'est lui qu'il faut vérifier.</summary>
    private static string? ResolveShortcut(string path)
    {
        // Non-shortcut paths pass through unchanged.
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null)
            {
                return path;
            }

            // Late-bound COM call through the WScript.Shell object; only COM and binder errors are
            // caught, and they return the .lnk path, as does an empty target.
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic shortcut = shell.CreateShortcut(path);
            string target = shortcut.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? path : Environment.ExpandEnvironmentVariables(target);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return path;
        }
    }

    /// <summary>
    /// Comportement typique d'un logiciel malveillant lancé au démarrage :
    /// PowerShell masqué, script lancé depuis un dossier temporaire.
    /// </summary>
    private static string? SuspiciousCommand(string command)
    {
        // The regex runs on the original text with IgnoreCase; the substring tests use the
        // lowercased copy.
        var lower = command.ToLowerInvariant();

        // Needs both the regex and a powershell or pwsh mention; "-e" alone also matches, since
        // the enc part of the pattern is optional.
        if (EncodedPowerShell().IsMatch(command) && (lower.Contains("powershell") || lower.Contains("pwsh")))
        {
            return "PowerShell lancé avec une commande encodée (cachée) : technique très utilisée par les logiciels malveillants.";
        }

        // Picks the first host in array order that appears anywhere, so "cmd.exe /c powershell.exe
        // …" yields powershell.exe.
        var host = ScriptHosts.FirstOrDefault(h => lower.Contains(h));
        if (host is null)
        {
            return null;
        }

        var temp = Path.GetTempPath().ToLowerInvariant();
        if (lower.Contains(temp) ||
            lower.Contains(@"\appdata\local\temp\") ||
            lower.Contains(@"\downloads\") ||
            lower.Contains(@"\users\public\"))
        {
            return Loc.F($"{host} exécute un script depuis un dossier temporaire ou de téléchargement.");
        }

        // Only tested when mshta.exe was the host picked above, so a command that also contains an
        // earlier host never reaches this rule.
        if (host == "mshta.exe" && (lower.Contains("http:") || lower.Contains("https:") || lower.Contains("javascript:") || lower.Contains("vbscript:")))
        {
            return "mshta exécute du code provenant d'Internet ou d'un script intégré.";
        }

        return null;
    }

    private static bool IsRiskyLocation(string file)
    {
        // Substring match on the lowercased path against folder prefixes that end in a separator;
        // the public-users entry is fixed to drive C.
        var lower = file.ToLowerInvariant();
        string[] risky =
        {
            Path.GetTempPath().ToLowerInvariant(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLowerInvariant() + @"\",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory).ToLowerInvariant() + @"\",
            @"c:\users\public\",
            @"\$recycle.bin\",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp").ToLowerInvariant() + @"\",
        };

        if (risky.Any(r => lower.Contains(r)))
        {
            return true;
        }

        // Files directly inside roaming AppData or ProgramData are risky, e.g.
        // "…\AppData\Roaming\x.exe", while "…\AppData\Roaming\Foo\x.exe" is not.
        var directory = Path.GetDirectoryName(file) ?? "";
        return directory.Equals(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringComparison.OrdinalIgnoreCase) ||
               directory.Equals(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// File is null when no checkable program was found; Command is the raw text used for the
    /// script-host checks.
    /// </summary>
    private sealed record Entry(string Source, string Name, string? File, string Command, FindingTarget? Target = null);
}
