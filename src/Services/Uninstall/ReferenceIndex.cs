using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// <para>
/// Index of everything present on the machine that still refers to an
/// installed program: file-type associations (also open-with, default
/// programs and right-hooked application verbs), shell extensions and
/// property handlers, COM servers, startup entries, shortcuts, uninstall and
/// event-log registrations, and the traces Windows keeps about frequently used
/// programs (compatibility flags, usage counters, the firewall).
/// </para>
/// <para>
/// The scan is the expensive half of the module — it opens tens of thousands
/// of registry keys — and does not depend on which program is being removed,
/// so it runs once and is reused for every candidate.
/// </para>
/// </summary>
public sealed class ReferenceIndex
{
    /// <summary>One left-behind item discovered on the machine.</summary>
    public sealed record Entry(
        LeftoverKind Kind,
        RegistryHive Hive,
        RegistryView View,
        /// <summary>Path of the key, relative to <see cref="Hive"/> (opened under <see cref="View"/>).</summary>
        string KeyPath,
        /// <summary>Value to delete; null deletes the whole key.</summary>
        string? ValueName,
        /// <summary>Executable paths the entry launches or names.</summary>
        IReadOnlyList<string> Targets,
        string Reason,
        /// <summary>Identity by which dependents refer to the entry.</summary>
        string? Token = null,
        /// <summary>Whether the entry is tied to the program with certainty.</summary>
        bool Certain = true);

    /// <summary>
    /// Something that refers to an entry by its token and would be left
    /// dangling if that entry went away: an open-with proposal naming a
    /// ProgID, a shell handler naming a CLSID, a startup state naming a Run
    /// value.
    /// </summary>
    public sealed record Dependent(
        LeftoverKind Kind,
        RegistryHive Hive,
        RegistryView View,
        string KeyPath,
        string? ValueName,
        string Token,
        string Reason);

    /// <summary>A program link on disk.</summary>
    public sealed record Shortcut(
        /// <summary>Full path of the .lnk file.</summary>
        string Path,
        /// <summary>Executable the link starts.</summary>
        string Target,
        string Reason,
        /// <summary>Whether the link sits in the Start menu.</summary>
        bool InStartMenu);

    /// <summary>
    /// Roots for per-program keys. HKCU is read only in the 64-bit view, and HKLM also in the
    /// 32-bit view, because 32-bit installers write their own copy of SOFTWARE there.
    /// </summary>
    static readonly (RegistryHive Hive, RegistryView View)[] SoftwareRoots =
    [
        (RegistryHive.CurrentUser, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32)
    ];

    // Roots read without the 32-bit view.
    static readonly (RegistryHive Hive, RegistryView View)[] SharedRoots =
    [
        (RegistryHive.CurrentUser, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry64)
    ];

    /// <summary>Shell classes under which handlers and verbs apply to every item of a kind.</summary>
    public static readonly string[] HandlerRoots = ["*", "Directory", "Directory\\Background", "Folder", "Drive", "AllFilesystemObjects"];

    public static readonly string[] HandlerKinds = ["ContextMenuHandlers", "DragDropHandlers", "PropertySheetHandlers"];

    /// <summary>
    /// Always ends with a single backslash, so prefix tests match "C:\Windows\..." but not a
    /// sibling such as "C:\WindowsApps".
    /// </summary>
    static readonly string WindowsDir =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + '\\';

    public List<Entry> Entries { get; } = [];

    public List<Dependent> Dependents { get; } = [];

    public List<Shortcut> Shortcuts { get; } = [];

    const string Classes = @"SOFTWARE\Classes";
    const string CurrentVersion = @"SOFTWARE\Microsoft\Windows\CurrentVersion";

    /// <summary><c>clsid:{69ad4aee-51be-439b-a92c-86ae490e8b30}</c>; tokens are lowercase so that they match without regard to case.</summary>
    public static string ClsidToken(string clsid) => "clsid:" + clsid.ToLowerInvariant();

    public static string ProgIdToken(string progId) => "progid:" + progId.ToLowerInvariant();

    public static string RunToken(string name) => "run:" + name.ToLowerInvariant();

    /// <summary>
    /// Surrounding backslashes are dropped, so "\SOFTWARE\Foo\" and "SOFTWARE\Foo" both give
    /// "key:software\foo".
    /// </summary>
    public static string KeyToken(string keyPath) => "key:" + keyPath.Trim('\\').ToLowerInvariant();

    /// <summary>Scans the whole machine once.</summary>
    public static ReferenceIndex Build(CancellationToken ct)
    {
        // The order of the scans only decides the order of the lists. No scan reads what another
        // one has added.
        var index = new ReferenceIndex();
        index.ScanClasses(ct);
        ct.ThrowIfCancellationRequested();
        index.ScanComponents(ct);
        ct.ThrowIfCancellationRequested();
        index.ScanWindowsTraces();
        index.ScanStartup();
        index.ScanSystemRegistrations();
        ct.ThrowIfCancellationRequested();
        index.ScanShortcuts(ct);
        return index;
    }

    /// <summary>Everything Explorer names by program: file types, protocols,
    /// verbs hooked to either, the verbs an application registers for
    /// itself, and the shell extensions that depend on a COM class.</summary>
    void ScanClasses(CancellationToken ct)
    {
        // SOFTWARE\Classes is shared between the two views, so reading the 32-bit view as well
        // would only list the same keys twice.
        foreach (var (hive, view) in SharedRoots)
        {
            using var classes = Open(hive, view, Classes);
            if (classes is null) continue;

            foreach (var name in SubKeys(classes))
            {
                ct.ThrowIfCancellationRequested();

                // An extension key is only recorded through its OpenWithProgids names and is never
                // an entry itself. Skipping it here keeps a ".txt" key from being listed for
                // deletion.
                if (name.StartsWith('.'))
                {
                    // An extension's OpenWithProgids only names ProgIDs: each
                    // name depends on the ProgID it points at.
                    var openWith = $@"{Classes}\{name}\OpenWithProgids";
                    // Every value name is a ProgID. The empty default value is skipped because it
                    // names nothing.
                    using (var progIds = Open(hive, view, openWith))
                        foreach (var progId in ValueNames(progIds))
                            if (progId.Length > 0)
                                Dependents.Add(new Dependent(LeftoverKind.RegistryValue, hive, view, openWith, progId,
                                    ProgIdToken(progId), @"Proposition « Ouvrir avec » du programme"));

                    continue;
                }

                // Protected class names are checked before the key is opened. They never become
                // entries, even when their verbs launch the program.
                if (PathSafety.IsProtectedClassName(name)) continue;

                using (var key = OpenSub(classes, name))
                {
                    // Only a class with at least one shell\<verb>\command counts as opened by a
                    // program. A ProgID that has no commands yields no entry.
                    var commands = ShellCommands(key);
                    if (commands.Count > 0)
                        Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                            $@"{Classes}\{name}", null, commands,
                            "Type de fichier ou protocole ouvert par le programme",
                            ProgIdToken(name), Certain: true));
                }
            }

            // Applications\<exe> entries carry no token, because no dependent refers to them by
            // name.
            using (var applications = OpenSub(classes, "Applications"))
                foreach (var name in SubKeys(applications))
                    using (var key = OpenSub(applications, name))
                    {
                        var commands = ShellCommands(key);
                        if (commands.Count > 0)
                            Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                                $@"{Classes}\Applications\{name}", null, commands,
                                "Programme inscrit dans « Ouvrir avec »"));
                    }

            // Shell extensions registered for every file, folder or drive:
            // each depends on the COM class it names.
            foreach (var root in HandlerRoots)
                foreach (var kind in HandlerKinds)
                {
                    var path = $@"{Classes}\{root}\shellex\{kind}";
                    using var handlers = Open(hive, view, path);
                    foreach (var name in SubKeys(handlers))
                        using (var key = OpenSub(handlers, name))
                        {
                            // The default value, when it holds a GUID, names
                            // the class; otherwise the key name does.
                            var value = key?.GetValue("") as string;
                            // The GUID in the default value wins over the key name. A key named
                            // after its product still resolves to the class it loads.
                            var clsid = value is not null && IsGuid(value.Trim()) ? value.Trim() : name;

                            // A handler that names no GUID either way is skipped, because it can
                            // point at no COM entry.
                            if (IsGuid(clsid))
                                Dependents.Add(new Dependent(LeftoverKind.RegistryKey, hive, view,
                                    path + "\\" + name, null, ClsidToken(clsid),
                                    @"Entrée du clic droit ajoutée par le programme"));
                        }
                }

            // Verbs hooked at a root ("*", "Folder", "Drive") rather than on a
            // type the program owns: their command line is the program.
            foreach (var root in HandlerRoots)
            {
                var path = Classes + "\\" + root + "\\shell";
                using var shell = Open(hive, view, path);
                // Opening "<verb>\command" in one call skips verbs that have no command subkey.
                foreach (var name in SubKeys(shell))
                    using (var key = OpenSub(shell, name + @"\command"))
                        if (key?.GetValue("") is string raw)
                            Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                                path + "\\" + name, null,
                                [PathOf(raw, commandLine: true) ?? ""],
                                "Commande du clic droit ajoutée par le programme",
                                Certain: true));
            }
        }

        // Explorer's list of approved shell extensions names each by its CLSID.
        foreach (var (hive, view) in SoftwareRoots.Where(r => r.Hive == RegistryHive.LocalMachine))
        {
            // Approved lives only under HKLM, and both views are read because 32-bit registrations
            // may sit in the redirected copy.
            const string approved = CurrentVersion + @"\Shell Extensions\Approved";
            using var key = Open(hive, view, approved);
            foreach (var clsid in ValueNames(key).Where(IsGuid))
                Dependents.Add(new Dependent(LeftoverKind.RegistryValue, hive, view, approved, clsid,
                    ClsidToken(clsid), "Extension de l'Explorateur du programme"));
        }
    }

    /// <summary>
    /// Unreadable or empty commands are left out. A non-empty command with no usable path adds "",
    /// so Count stays &gt; 0 and the class is still recorded.
    /// </summary>
    static List<string> ShellCommands(RegistryKey? key)
    {
        var commands = new List<string>();
        using (var shell = OpenSub(key, "shell"))
            foreach (var verb in SubKeys(shell))
                using (var command = OpenSub(shell, verb + @"\command"))
                    if (command?.GetValue("") is string raw && raw.Trim().Length > 0)
                        commands.Add(PathOf(raw, commandLine: true) ?? "");

        return commands;
    }

    void ScanComponents(CancellationToken ct)
    {
        foreach (var (hive, view) in SoftwareRoots)
        {
            // CLSID is read in all three roots, because 32-bit servers register under the
            // redirected HKLM copy.
            const string subKey = Classes + @"\CLSID";
            using var clsids = Open(hive, view, subKey);
            foreach (var clsid in SubKeys(clsids))
            {
                ct.ThrowIfCancellationRequested();
                if (!IsGuid(clsid)) continue;

                using var key = OpenSub(clsids, clsid);
                // An in-process server value is a bare path and gets environment variables
                // expanded. A local server value is a command line, so its arguments are cut off.
                var server = PathOf(DefaultValue(key, "InprocServer32"), commandLine: false)
                             ?? PathOf(DefaultValue(key, "LocalServer32"), commandLine: true);

                // Servers of the Windows directory belong to the system.
                if (server is null || server.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase)) continue;
                // The CLSID token lets shell-extension and Approved dependents be tied to this
                // class.
                Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                    subKey + @"\" + clsid, null, [server], "Composant enregistré par le programme",
                    ClsidToken(clsid), Certain: true));
            }
        }
    }

    /// <summary>
    /// Traces Windows keeps about programs that ran or were installed: their
    /// names, compatibility flags, usage counters, Installer folders,
    /// shared-DLL counters and firewall rules.
    /// </summary>
    void ScanWindowsTraces()
    {
        // Both use the 64-bit view. These keys are read once, and the hive alone decides which
        // copy is seen.
        var hkcu = (RegistryHive.CurrentUser, RegistryView.Registry64);
        var hklm = (RegistryHive.LocalMachine, RegistryView.Registry64);

        // The user's own keys remember the programs they ran.
        AddValueNames(hkcu, @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
            "Nom du programme mémorisé par Windows");
        AddValueNames(hkcu, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store",
            "Trace de l'assistant de compatibilité");
        AddValueNames(hkcu, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
            "Réglage de compatibilité du programme");
        AddValueNames(hklm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
            "Réglage de compatibilité du programme");
        foreach (var counter in new[] { "AppSwitched", "AppLaunch", "ShowJumpView", "AppBadgeUpdated" })
            AddValueNames(hkcu, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FeatureUsage\{counter}",
                "Mémoire de l'Explorateur sur ce programme");
        // Installer\Folders value names are folder paths, so a folder inside the program directory
        // counts as a target.
        AddValueNames(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders",
            "Dossier déclaré à Windows Installer");

        // Shared-DLL reference counts name files by full path.
        foreach (var root in SoftwareRoots.Where(r => r.Hive == RegistryHive.LocalMachine))
            AddValueNames(root, @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs",
                "Compteur de fichier partagé");

        // The firewall's rule strings name the program's own executable.
        using var rules = Open(RegistryHive.LocalMachine, RegistryView.Registry64,
                               @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
        // The App field can appear anywhere among the pipe-separated fields. Rules that have no
        // App field, such as port-only rules, are skipped.
        foreach (var name in ValueNames(rules))
        {
            // The `!` holds because ValueNames returns no names for a null key.
            if (rules!.GetValue(name) is not string rule) continue;
            var app = rule.Split('|').FirstOrDefault(p => p.StartsWith("App=", StringComparison.OrdinalIgnoreCase));
            if (app is null) continue;
            // Example: "App=C:\Tools\x.exe" gives "C:\Tools\x.exe" once the four-character "App="
            // prefix is cut.
            var target = PathOf(app[4..], commandLine: false);
            if (target is not null)
                Entries.Add(new Entry(LeftoverKind.RegistryValue, RegistryHive.LocalMachine, RegistryView.Registry64,
                    @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
                    name, [target], "Règle du pare-feu Windows pour ce programme", Certain: true));
        }
    }

    /// <summary>
    /// For keys whose value names are themselves the paths. The data is not read, and names that
    /// are not drive-rooted paths are dropped.
    /// </summary>
    void AddValueNames((RegistryHive Hive, RegistryView View) root, string keyPath, string reason)
    {
        using var key = Open(root.Hive, root.View, keyPath);
        foreach (var name in ValueNames(key))
        {
            var target = PathOf(name, commandLine: false);
            if (target is not null)
                Entries.Add(new Entry(LeftoverKind.RegistryValue, root.Hive, root.View, keyPath, name,
                    [target], reason, Certain: true));
        }
    }

    /// <summary>
    /// Each Run value carries a token built from its name, so StartupApproved states with the same
    /// name become its dependents.
    /// </summary>
    void ScanStartup()
    {
        foreach (var (hive, view) in SoftwareRoots)
        {
            // Run and RunOnce in each hive and view.
            foreach (var sub in new[] { "Run", "RunOnce" })
            {
                var path = CurrentVersion + @"\" + sub;
                using var key = Open(hive, view, path);
                foreach (var name in ValueNames(key))
                    if (key!.GetValue(name) is string raw)
                    {
                        var target = PathOf(raw, commandLine: true);
                        if (target is not null)
                            Entries.Add(new Entry(LeftoverKind.RegistryValue, hive, view, path, name,
                                [target], "Lancement automatique au démarrage", RunToken(name)));
                    }
            }
        }

        // Explorer's StartupApproved keeps the enabled state of each Run value
        // under the same name.
        foreach (var (hive, view) in SharedRoots)
            foreach (var sub in new[] { "Run", "Run32" })
            {
                // The Run32 state is kept in the 64-bit view. That is why only shared roots are
                // read here, even though Run values come from all three.
                var path = $@"{CurrentVersion}\Explorer\StartupApproved\{sub}";
                using var key = Open(hive, view, path);
                foreach (var name in ValueNames(key))
                    Dependents.Add(new Dependent(LeftoverKind.RegistryValue, hive, view, path, name,
                        RunToken(name), "État du lancement au démarrage"));
            }
    }

    void ScanSystemRegistrations()
    {
        foreach (var (hive, view) in SoftwareRoots)
        {
            // The uncertainty comes from InstallLocation. Any component installed into the same
            // folder also matches, so such entries need confirmation.
            var uninstall = CurrentVersion + @"\Uninstall";
            using (var apps = Open(hive, view, uninstall))
                foreach (var name in SubKeys(apps))
                    using (var key = OpenSub(apps, name))
                    {
                        // InstallLocation is tried first because it is the install folder itself.
                        // UninstallString is read as a command line, so its switches are cut off.
                        var target = PathOf(key?.GetValue("InstallLocation") as string, commandLine: false)
                                     ?? PathOf(key?.GetValue("UninstallString") as string, commandLine: true);

                        if (target is not null)
                            Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                                uninstall + @"\" + name, null, [target],
                                "Déclaration d'un composant installé dans le dossier du programme",
                                Certain: false));
                    }

            // The name under which the program asks Windows to list it among
            // default apps; the value is the path of its capabilities key.
            const string registeredApplications = @"SOFTWARE\RegisteredApplications";
            // The capability path is tokenized as a key. A dependent matches only an entry whose
            // KeyToken is built from the same path.
            using (var registered = Open(hive, view, registeredApplications))
                foreach (var name in ValueNames(registered))
                    if (registered!.GetValue(name) is string capability && capability.Trim().Length > 0)
                        Dependents.Add(new Dependent(LeftoverKind.RegistryValue, hive, view,
                            registeredApplications, name, KeyToken(capability),
                            @"Programme proposé dans « Applications par défaut »"));

            // Active Setup launches its StubPath at every new user logon.
            if (hive == RegistryHive.LocalMachine)
            {
                const string setup = @"SOFTWARE\Microsoft\Active Setup\Installed Components";
                using var components = Open(hive, view, setup);
                foreach (var name in SubKeys(components))
                    using (var key = OpenSub(components, name))
                    {
                        var target = PathOf(key?.GetValue("StubPath") as string, commandLine: true);
                        if (target is not null)
                            Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                                setup + @"\" + name, null, [target],
                                "Réglage appliqué à chaque nouvel utilisateur"));
                    }

                // Event sources whose message file lies outside the Windows
                // directory. The 32-bit view has no separate services key.
                if (view != RegistryView.Registry32)
                {
                    // The Services key sits under SYSTEM and not under SOFTWARE, so the 64-bit
                    // view already sees every event source.
                    const string logs = @"SYSTEM\CurrentControlSet\Services\EventLog";
                    using var eventLog = Open(hive, view, logs);
                    foreach (var logName in SubKeys(eventLog))
                    using (var sources = OpenSub(eventLog, logName))
                        foreach (var source in SubKeys(sources))
                            using (var key = OpenSub(sources, source))
                            {
                                // EventMessageFile may list several DLLs separated by ';'. Only
                                // the first one is matched.
                                var dll = (key?.GetValue("EventMessageFile") as string)?.Split(';').FirstOrDefault();
                                var target = PathOf(dll, commandLine: false);

                                if (target is not null && !target.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase))
                                    Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                                        $@"{logs}\{logName}\{source}", null, [target],
                                        "Source du journal d'événements du programme", Certain: true));
                            }
                }
            }
        }

        foreach (var (hive, view) in SharedRoots)
        {
            // App Paths values are plain executable paths, so the default value is read without
            // command-line splitting.
            const string appPaths = CurrentVersion + @"\App Paths";
            using var apps = Open(hive, view, appPaths);
            foreach (var name in SubKeys(apps))
                using (var key = OpenSub(apps, name))
                {
                    var target = PathOf(key?.GetValue("") as string, commandLine: false);

                    if (target is not null)
                        Entries.Add(new Entry(LeftoverKind.RegistryKey, hive, view,
                            appPaths + @"\" + name, null, [target],
                            "Raccourci de lancement (App Paths)", Certain: true));
                }
        }
    }

    void ScanShortcuts(CancellationToken ct)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var roots = new[]
        {
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.Programs), Recurse: true,
                Reason: "Raccourci du menu Démarrer vers le programme", StartMenu: true),
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Recurse: true,
                Reason: "Raccourci du menu Démarrer vers le programme", StartMenu: true),
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Recurse: false,
                Reason: "Raccourci du Bureau vers le programme", StartMenu: false),
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Recurse: false,
                Reason: "Raccourci du Bureau vers le programme", StartMenu: false),
            (Folder: Path.Combine(appData, "Microsoft", "Internet Explorer", "Quick Launch"), Recurse: true,
                Reason: "Raccourci épinglé vers le programme", StartMenu: false),
            (Folder: Environment.GetFolderPath(Environment.SpecialFolder.SendTo), Recurse: false,
                Reason: "Raccourci « Envoyer vers » du programme", StartMenu: false)
        };

        // Link targets are resolved through the WScript.Shell COM object. If it cannot be created,
        // the shortcut scan yields nothing and the rest of the index stands.
        dynamic? shell;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            shell = Activator.CreateInstance(type);
        }
        catch (Exception ex) when (ex is COMException or MissingMethodException or InvalidOperationException)
        {
            return;
        }

        // Reparse points are skipped so that a junction cannot make a recursive walk loop or leave
        // the root.
        var walk = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // The same link can be reached from two roots, for example Desktop and CommonDesktop when
        // they share a folder. The first root to reach it decides its reason.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (folder, recurse, reason, startMenu) in roots)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            // A single options object is reused across roots, so recursion has to be set again for
            // each root.
            walk.RecurseSubdirectories = recurse;

            List<string> links;
            // The list is materialized inside the try, so errors raised during enumeration are
            // caught too, and not only errors raised when it starts.
            try { links = [.. Directory.EnumerateFiles(folder, "*.lnk", walk)]; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (var link in links.Where(seen.Add))
            {
                ct.ThrowIfCancellationRequested();

                try
                {
                    // TargetPath comes back as a dynamic value. A link that points at a shell item
                    // rather than at a file gives an empty or non-drive path, which is dropped.
                    var target = PathOf((string)shell!.CreateShortcut(link).TargetPath, commandLine: false);
                    if (target is not null) Shortcuts.Add(new Shortcut(link, target, reason, startMenu));
                }
                catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or ArgumentException)
                {
                    // A link that cannot be read offers nothing.
                }
            }
        }
    }

    /// <summary>Extracts the program path from a registry value, stopping at
    /// the first argument of a command line. Only drive-rooted paths count,
    /// with any NT <c>\??\</c> prefix removed.</summary>
    /// <param name="expandDriverSyntax">La valeur est l'ImagePath d'un service : une ligne de
    /// commande, ou le chemin sans arguments d'un pilote (<c>\SystemRoot\…</c>,
    /// <c>system32\drivers\…</c>, <c>\??\C:\…</c>).</param>
    public static string? PathOf(string? raw, bool commandLine = false, bool expandDriverSyntax = false)
    {
        // A null, empty or whitespace value yields null instead of a path.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        if (expandDriverSyntax)
        {
            // Syntaxe des pilotes : un chemin NT entier, jamais coupé à un espace.
            var driver = raw.Trim();
            if (driver.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                return PathOf(WindowsDir + driver[@"\SystemRoot\".Length..]);
            if (driver.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase))
                return PathOf(WindowsDir + driver);
            if (driver.StartsWith(@"\??\", StringComparison.Ordinal))
                return PathOf(driver);
            // Sinon, l'ImagePath d'un service est une ligne de commande.
            commandLine = true;
        }

        // Plain paths may hold environment variables; command lines are split
        // first so that their arguments are left out.
        var text = commandLine ? CommandLine.Split(raw).exe : Environment.ExpandEnvironmentVariables(raw.Trim());
        if (text is null) return null;
        text = text.Trim().Trim('"').Trim();
        // The "\??\" prefix is removed after the quotes are trimmed, so "\??\C:\x.exe" gives
        // "C:\x.exe".
        if (text.StartsWith(@"\??\", StringComparison.Ordinal)) text = text[4..];

        // Example: "C:\a" passes, while "C:\" (length 3), "\\server\share\x" and "x.exe" return
        // null.
        return text.Length > 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && text[2] == '\\'
            ? text
            : null;
    }

    /// <summary>
    /// Only the 38-character braced form is accepted. "{...}" must wrap a GUID that TryParse can
    /// read.
    /// </summary>
    public static bool IsGuid(string value) =>
        value.Length == 38 && value[0] == '{' && value[^1] == '}' && Guid.TryParse(value, out _);

    /// <summary>
    /// A key that is missing or denied gives null. Every helper below accepts null and treats it as
    /// empty, so the callers never need to check.
    /// </summary>
    static RegistryKey? Open(RegistryHive hive, RegistryView view, string path)
    {
        try
        {
            // The base key can be disposed once the subkey is open. The returned subkey is owned
            // by the caller.
            using var root = RegistryKey.OpenBaseKey(hive, view);
            return root.OpenSubKey(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    static RegistryKey? OpenSub(RegistryKey? key, string path)
    {
        try { return key?.OpenSubKey(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    static string[] SubKeys(RegistryKey? key)
    {
        try { return key?.GetSubKeyNames() ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return []; }
    }

    static string[] ValueNames(RegistryKey? key)
    {
        try { return key?.GetValueNames() ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return []; }
    }

    static string? DefaultValue(RegistryKey? key, string subKey)
    {
        using var sub = OpenSub(key, subKey);
        try { return sub?.GetValue("") as string; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }
}
