using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using System.Text.RegularExpressions;
using Zenvorix.Services.Uninstall;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Zenvorix.Services;

/// <summary>Un élément qui démarre avec Windows.</summary>
/// <param name="Name">Nom affiché.</param>
/// <param name="Command">Ligne de commande (ou chaîne de lancement Store).</param>
/// <param name="Publisher">Éditeur lu dans le fichier binaire, null s'il n'y en a pas.</param>
/// <param name="Location">Emplacement décrit pour l'utilisateur.</param>
/// <param name="Scope">Portée du démarrage.</param>
/// <param name="IsEnabled">True s'il démarre encore.</param>
/// <param name="ApprovedHive">Ruche du registre qui garde l'état activé/désactivé propre à Windows.</param>
/// <param name="ApprovedSubKey">Sous-clé StartupApproved correspondante.</param>
/// <param name="ApprovedValueName">Nom de la valeur dans cette clé.</param>
public sealed record StartupEntry(
    string Name,
    string Command,
    string? Publisher,
    string Location,
    StartupScope Scope,
    bool IsEnabled,
    RegistryHive ApprovedHive,
    string ApprovedSubKey,
    string ApprovedValueName)
{
    /// <summary>Ruche du registre où cet élément a été lu.</summary>
    public RegistryHive SourceHive { get; init; }

    /// <summary>Vue du registre (32 ou 64 bits) utilisée pour lire l'élément.</summary>
    public RegistryView SourceView { get; init; }

    /// <summary>Chemin de la clé du registre qui contient l'entrée Run.</summary>
    public string SourceKey { get; init; } = "";

    /// <summary>Chemin de la tâche planifiée lancée au démarrage du PC ou à l'ouverture de session. Se désactive en désactivant la tâche.</summary>
    public string? TaskPath { get; init; }

    /// <summary>Clé du registre qui décrit la tâche de démarrage d'une application du Store. Se désactive en écrivant State.</summary>
    public string? StoreTaskKey { get; init; }

    /// <summary>Chemin du fichier qui donne la vraie icône au lieu de l'icône par défaut. Null s'il n'y en a pas.</summary>
    public string? IconPath { get; init; }
}

/// <summary>Lit les éléments qui démarrent avec Windows et permet de les désactiver.</summary>
public static partial class StartupService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string StoreTasksKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    /// <summary>
    /// These are the values of the Store "State" DWORD. SetStoreTaskEnabled writes only 1 or 2. The
    /// value 4 is declared here but never written.
    /// </summary>
    private const int StoreDisabledByUser = 1;
    private const int StoreEnabled = 2;
    private const int StoreEnabledByPolicy = 4;

    /// <summary>Liste tous les éléments de démarrage : registre, dossier Démarrage, tâches planifiées et applications du Store.</summary>
    /// <returns>Les éléments, triés par nom.</returns>
    public static IReadOnlyList<StartupEntry> GetEntries()
    {
        var entries = new List<StartupEntry>();

        // HKCU has no 32-bit Run entry here. "Run32" pairs only with the LocalMachine Registry32
        // read.
        ReadRunKey(entries, RegistryHive.CurrentUser, RegistryView.Registry64, "Run",
            StartupScope.CurrentUser, "Registre (utilisateur)");
        ReadRunKey(entries, RegistryHive.LocalMachine, RegistryView.Registry64, "Run",
            StartupScope.AllUsers, "Registre (tous les utilisateurs)");
        ReadRunKey(entries, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32",
            StartupScope.AllUsers, "Registre 32 bits (tous les utilisateurs)");

        ReadFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            RegistryHive.CurrentUser, StartupScope.CurrentUser, "Dossier Démarrage (utilisateur)");
        ReadFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            RegistryHive.LocalMachine, StartupScope.AllUsers, "Dossier Démarrage (tous les utilisateurs)");

        ReadScheduledTasks(entries);
        ReadStoreApps(entries);

        // The sort is case-insensitive in the current culture. Entries from all sources are mixed
        // into one list.
        return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Clé stable d'un élément, pour retrouver le même élément après une actualisation de la liste.</summary>
    /// <param name="entry">Élément dont on veut la clé.</param>
    /// <returns>Clé qui identifie l'élément.</returns>
    public static string KeyOf(StartupEntry entry)
        => entry.TaskPath
        ?? entry.StoreTaskKey
        ?? $"{entry.ApprovedHive}|{entry.ApprovedSubKey}|{entry.ApprovedValueName}";

    /// <summary>Active ou désactive un élément de démarrage.</summary>
    /// <param name="entry">Élément à modifier.</param>
    /// <param name="enabled">True pour le réactiver, false pour le désactiver.</param>
    /// <returns>Résultat de l'opération.</returns>
    public static StartupChangeResult SetEnabled(StartupEntry entry, bool enabled)
    {
        // The guard runs before any change is made.
        TestSafety.Guard("StartupService.SetEnabled");
        var result = Apply(entry, enabled);
        // Every toggle is logged with its result, including failures.
        AppLog.Info($"Démarrage « {entry.Name} » ({entry.Location}) : {(enabled ? "activé" : "désactivé")} → {result}");
        return result;
    }

    private static StartupChangeResult Apply(StartupEntry entry, bool enabled)
    {
        // The order of checks matches KeyOf. A task path wins, then a Store key, and only then the
        // StartupApproved value. Task and Store entries carry empty approved fields, so they must
        // never reach the byte write below.
        if (entry.TaskPath is { } taskPath)
            return ScheduledTasks.SetEnabled(taskPath, enabled)
                ? StartupChangeResult.Success
                : StartupChangeResult.Failed;

        if (entry.StoreTaskKey is { } storeTaskKey)
            return SetStoreTaskEnabled(storeTaskKey, enabled);

        var buffer = ApprovedBytes(enabled);

        try
        {
            // The approved key is always opened in the 64-bit view, even for entries read from the
            // 32-bit Run key. Those are kept apart by the "Run32" subkey name, not by the view.
            // IsApproved reads through the same view.
            using var baseKey = RegistryKey.OpenBaseKey(entry.ApprovedHive, RegistryView.Registry64);
            // CreateSubKey makes the StartupApproved key when it does not exist yet, so the first
            // toggle of an entry still succeeds.
            using var key = baseKey.CreateSubKey(entry.ApprovedSubKey, true);
            key.SetValue(entry.ApprovedValueName, buffer, RegistryValueKind.Binary);
            return StartupChangeResult.Success;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return StartupChangeResult.AccessDenied;
        }
        catch (IOException)
        {
            return StartupChangeResult.Failed;
        }
    }

    /// <summary>Valeur StartupApproved écrite pour un état.</summary>
    internal static byte[] ApprovedBytes(bool enabled)
    {
        // The StartupApproved value is always 12 bytes. Byte 0 holds the state, 0x02 for on and
        // 0x03 for off. Bytes 1 to 3 stay zero.
        var buffer = new byte[12];
        buffer[0] = enabled ? (byte)0x02 : (byte)0x03;
        // Only a disabled value carries a timestamp. Enabling leaves bytes 4 to 11 at zero.
        if (!enabled)
        {
            var filetime = DateTime.UtcNow.ToFileTimeUtc();
            // The UTC FILETIME of the moment of disabling fills bytes 4 to 11, in little-endian
            // order on x86 and ARM Windows.
            BitConverter.GetBytes(filetime).CopyTo(buffer, 4);
        }

        return buffer;
    }

    private static void ReadScheduledTasks(List<StartupEntry> entries)
    {
        foreach (var task in ScheduledTasks.EnumerateStartup())
        {
            // Les tâches publiées portent une suite aléatoire (GUID ou empreinte) après leur nom ;
            // seule cette partie est retirée du nom affiché.
            var name = Regex.Replace(task.Name, @"(\{[0-9A-Fa-f\-]{36}\}|_[0-9A-Fa-f]{16,})$", "").Trim();
            // If stripping the suffix leaves nothing, the raw task name is shown so the entry is
            // never nameless.
            entries.Add(new StartupEntry(
                name.Length > 0 ? name : task.Name,
                task.Command,
                GetPublisher(task.Executable),
                task.AtBoot ? "Tâche planifiée (démarrage du PC)" : "Tâche planifiée (ouverture de session)",
                StartupScope.AllUsers,
                task.Enabled,
                default,
                "",
                "")
            {
                TaskPath = task.Path,
                IconPath = task.Executable
            });
        }
    }

    /// <summary>
    /// Tâches de démarrage des applications du Store : sous StoreTasksKey, une sous-clé par
    /// famille de paquets, puis une par tâche portant la valeur State.
    /// </summary>
    private static void ReadStoreApps(List<StartupEntry> entries)
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(StoreTasksKey);
            if (root is null)
                return;

            var packages = StorePackageInfo();
            foreach (var family in root.GetSubKeyNames())
            {
                using var familyKey = root.OpenSubKey(family);
                if (familyKey is null)
                    continue;

                foreach (var task in familyKey.GetSubKeyNames())
                {
                    using var taskKey = familyKey.OpenSubKey(task);
                    // Seules les tâches de démarrage portent State ; les autres sous-clés sont
                    // des données de l'application.
                    if (taskKey?.GetValue("State") is not int state)
                        continue;

                    // Paquet introuvable : son nom de famille, sans le suffixe de l'éditeur.
                    var known = packages.TryGetValue(family, out var package);
                    entries.Add(new StartupEntry(
                        known ? package.Name : family.Split('_')[0],
                        $@"{family}\{task}",
                        known ? package.Publisher : null,
                        "Application du Store",
                        StartupScope.CurrentUser,
                        state is StoreEnabled or StoreEnabledByPolicy,
                        default,
                        "",
                        "")
                    {
                        // Relatif à HKEY_CURRENT_USER, comme l'ouvre SetStoreTaskEnabled.
                        StoreTaskKey = $@"{StoreTasksKey}\{family}\{task}",
                        IconPath = known ? package.Logo : null
                    });
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }

    /// <summary>
    /// Associe chaque famille de paquets à son nom affiché, son éditeur et son fichier de logo.
    /// </summary>
    private static Dictionary<string, (string Name, string? Publisher, string? Logo)> StorePackageInfo()
    {
        var names = new Dictionary<string, (string Name, string? Publisher, string? Logo)>(
            StringComparer.OrdinalIgnoreCase);
        try
        {
            // An empty user SID asks for the packages of the current user.
            var packages = new PackageManager().FindPackagesForUser(string.Empty);
            foreach (var package in packages)
            {
                try
                {
                    var family = package.Id.FamilyName;
                    // When a family appears more than once, the first package with a display name
                    // wins. Packages without one are skipped.
                    if (!names.ContainsKey(family) && !string.IsNullOrWhiteSpace(package.DisplayName))
                        names[family] = (
                            package.DisplayName,
                            package.PublisherDisplayName,
                            Logo(package));
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException)
                {
                    // Seul le paquet en erreur est ignoré, sans entraîner toute la liste.
                }
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
        }

        // Lookup is case-insensitive on the family name. Failures leave the map partial or empty,
        // never thrown.
        return names;
    }

    // Prend le fichier d'icône que le paquet déclare, avant d'essayer de deviner son nom.
    private static string? Logo(Package package)
    {
        try
        {
            var stated = package.Logo?.LocalPath;
            if (stated is null)
                return null;
            if (File.Exists(stated))
                return stated;

            // Le vrai fichier peut porter un suffixe avant l'extension ; le premier qui correspond est pris.
            var directory = Path.GetDirectoryName(stated);
            // A package may declare `logo.png` while the file on disk is `logo.scale-100.png`. The
            // pattern `logo.*.png` matches it, and the first match is used.
            return directory is null || !Directory.Exists(directory)
                ? null
                : Directory.EnumerateFiles(directory,
                    Path.GetFileNameWithoutExtension(stated) + ".*" + Path.GetExtension(stated))
                    .FirstOrDefault();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Any error while finding the logo falls back to no icon.
            return null;
        }
    }

    private static StartupChangeResult SetStoreTaskEnabled(string key, bool enabled)
    {
        try
        {
            // The Store key path is relative to HKEY_CURRENT_USER. A missing key is reported as
            // Failed, not AccessDenied.
            using var subKey = Registry.CurrentUser.OpenSubKey(key, true);
            if (subKey is null)
                return StartupChangeResult.Failed;
            // State is written as a DWORD. Enabling writes 2 and disabling writes 1.
            subKey.SetValue("State", enabled ? StoreEnabled : StoreDisabledByUser, RegistryValueKind.DWord);
            AppLog.Info($"Démarrage de l'application du Store {(enabled ? "activé" : "désactivé")} : {key}");
            return StartupChangeResult.Success;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return StartupChangeResult.AccessDenied;
        }
        catch (IOException)
        {
            return StartupChangeResult.Failed;
        }
    }

    private static void ReadRunKey(List<StartupEntry> entries, RegistryHive hive, RegistryView view,
        string approvedName, StartupScope scope, string location)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var run = baseKey.OpenSubKey(RunKey);
            if (run is null)
                return;

            var approvedKey = ApprovedRoot + approvedName;
            foreach (var valueName in run.GetValueNames())
            {
                // An empty name is the key's default value, which is not a startup entry.
                if (string.IsNullOrEmpty(valueName))
                    continue;

                // Values that are not strings are skipped. A command is required to list the
                // entry.
                if (run.GetValue(valueName) is not string command)
                    continue;

                entries.Add(new StartupEntry(
                    valueName,
                    command,
                    GetPublisher(ExtractExecutable(command)),
                    location,
                    scope,
                    IsApproved(hive, approvedKey, valueName),
                    hive,
                    approvedKey,
                    valueName)
                {
                    SourceHive = hive,
                    SourceView = view,
                    SourceKey = RunKey,
                    IconPath = ExtractExecutable(command)
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }

    private static void ReadFolder(List<StartupEntry> entries, string folder, RegistryHive hive,
        StartupScope scope, string location)
    {
        // GetFolderPath returns an empty string when the folder is not defined, so this case is
        // skipped along with a missing folder.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return;

        try
        {
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var fileName = Path.GetFileName(file);
                // The folder's desktop.ini is shell metadata, not a startup item.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;

                entries.Add(new StartupEntry(
                    Path.GetFileNameWithoutExtension(file),
                    file,
                    GetPublisher(file),
                    location,
                    scope,
                    IsApproved(hive, ApprovedRoot + "StartupFolder", fileName),
                    hive,
                    ApprovedRoot + "StartupFolder",
                    fileName)
                {
                    IconPath = file
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Une valeur StartupApproved fait exactement 12 octets ; le premier vaut 0x02 (activé) ou 0x03
    // (désactivé). Abîmée ou absente → considérée comme activée, comme le fait Windows.
    private static bool IsApproved(RegistryHive hive, string subKey, string valueName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey);
            return IsApprovedValue(key?.GetValue(valueName) as byte[]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // An unreadable approved key also counts as enabled, so read errors never hide an item
            // as disabled.
            return true;
        }
    }

    /// <summary>Lecture d'une valeur StartupApproved : absente ou vide, l'entrée reste active.</summary>
    internal static bool IsApprovedValue(byte[]? value)
    {
        if (value is null || value.Length == 0)
            return true;
        // Only the low bit of the first byte is tested, so 0x02 reads as on and 0x03 as off.
        // Any odd first byte counts as off and any even one as on.
        return (value[0] & 0x01) == 0;
    }

    internal static string? ExtractExecutable(string command)
    {
        // Variables are expanded before the path is extracted, so `%ProgramFiles%\x.exe` can be
        // checked on disk.
        var trimmed = Environment.ExpandEnvironmentVariables(command.Trim());
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // The check end > 1 rejects an empty quoted path (""). An unclosed quote gives -1 and
            // also returns null.
            return end > 1 ? trimmed[1..end] : null;
        }

        var exe = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // For example, `C:\Tools\app.exe -min` gives `C:\Tools\app.exe`. Without ".exe" the first
        // space-separated token is used, so `foo.bat arg` gives `foo.bat`.
        return exe > 0 ? trimmed[..(exe + 4)] : trimmed.Split(' ')[0];
    }

    private static string? GetPublisher(string? path)
    {
        // Missing files give no publisher instead of throwing.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            var company = FileVersionInfo.GetVersionInfo(path).CompanyName;
            // Blank company names become null so the UI can treat them as absent.
            return string.IsNullOrWhiteSpace(company) ? null : company.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
