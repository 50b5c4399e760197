/*
 * Decides whether a folder, file or registry key may be removed during uninstall cleanup, using
 * fixed deny rules. Folder and file checks first normalize every path to absolute, without a
 * trailing separator and lowercased, then use plain ordinal matches against a protected list built
 * once when the type initializes. Registry checks split the key into segments and accept only
 * narrow shapes under SOFTWARE, the Classes tree or EventLog sources. Class keys also consult
 * ReferenceIndex for handler roots, handler kinds and GUID syntax.
 */
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

public static class PathSafety
{
    // Critical folders that must never be deleted, not even to "clean".
    private static readonly string[] ProtectedFolders = BuildProtectedFolders();

    /// <summary>
    /// Adds well-known subfolders of the profile and the application-data folders to the special
    /// folders, plus the profile's parent, the users root, with C:\Users used when the profile has
    /// no parent.
    /// </summary>
    private static string[] BuildProtectedFolders()
    {
        Environment.SpecialFolder[] special =
        [
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.CommonDocuments,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.StartMenu,
            Environment.SpecialFolder.CommonStartMenu,
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.Startup,
            Environment.SpecialFolder.CommonStartup,
            Environment.SpecialFolder.Fonts,
            Environment.SpecialFolder.Templates
        ];

        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = special.Select(Environment.GetFolderPath).ToList();
        folders.Add(Path.Combine(user, "AppData"));
        folders.Add(Path.Combine(user, "AppData", "LocalLow"));
        folders.Add(Path.Combine(user, "Downloads"));
        folders.Add(Path.GetDirectoryName(user) ?? @"C:\Users");
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft"));
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft"));
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft"));
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"));
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"));
        folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"));

        // Special folders that don't exist on this machine come back as empty strings and are
        // dropped. Normalizing before Distinct merges entries that differ only by case or by a
        // trailing separator.
        return folders
            .Where(f => !string.IsNullOrEmpty(f))
            .Select(Normalize)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Lowercasing here is what makes the ordinal comparisons in this class case-insensitive.
    /// GetFullPath throws on null, empty or malformed input, and callers catch that.
    /// </summary>
    private static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToLowerInvariant();

    /// <summary>
    /// Both arguments must already be normalized. The appended separator keeps sibling prefixes
    /// apart: "c:\program files (x86)" is not under "c:\program files".
    /// </summary>
    private static bool IsSameOrUnder(string path, string folder)
        => path == folder || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    /// <summary>True if the folder can be deleted by the user without doing any damage.</summary>
    public static bool IsDeletableFolder(string? path, IEnumerable<string> otherInstallDirs)
    {
        string folder;
        try
        {
            // A null path makes Normalize throw ArgumentNullException, which is an
            // ArgumentException, so null input returns false like malformed input.
            folder = Normalize(path!);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        if (!Path.IsPathFullyQualified(folder))
            return false;

        // A drive root is never deletable.
        var root = Path.GetPathRoot(folder);
        // A drive root keeps its separator after trimming, so "c:\" equals its own normalized root
        // and is refused.
        if (root is null || Normalize(root) == folder)
            return false;

        foreach (var protectedFolder in ProtectedFolders)
            if (folder == protectedFolder || IsSameOrUnder(protectedFolder, folder))
                return false;

        // Unlike the other protected folders, everything inside the Windows folder is refused, not
        // only the folder itself and its ancestors.
        var windows = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (IsSameOrUnder(folder, windows))
            return false;

        // Windows Store applications: managed by the MSIX infrastructure, not by us.
        if (folder.Contains("\\windowsapps", StringComparison.Ordinal))
            return false;

        // If another program is installed in there, this is a shared folder.
        foreach (var other in otherInstallDirs)
        {
            // Any other program's install directory at or below the candidate marks it as shared.
            // An entry that can't be parsed is skipped rather than blocking the folder.
            try
            {
                if (IsSameOrUnder(Normalize(other), folder))
                    return false;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }
        }

        return true;
    }

    /// <summary>True if the file can be deleted by the user without doing any damage.</summary>
    public static bool IsDeletableFile(string? path)
    {
        // Files get a lighter check than folders: any fully qualified path outside the Windows
        // folder passes unless it names a protected folder exactly, so files inside Program Files
        // or the profile are accepted.
        try
        {
            var file = Normalize(path!);
            var windows = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            return Path.IsPathFullyQualified(file)
                && !IsSameOrUnder(file, windows)
                && !ProtectedFolders.Contains(file);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    // Class keys that belong to the system and are never deleted.
    private static readonly HashSet<string> ProtectedClassNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "*", "Directory", "Folder", "Drive", "AllFilesystemObjects", "exefile", "dllfile", "lnkfile",
        "batfile", "cmdfile", "comfile", "piffile", "scrfile", "regfile", "inffile", "inifile", "txtfile",
        "htmlfile", "sysfile", "http", "https", "ftp", "file", "mailto", "unknown", "CLSID", "Interface",
        "TypeLib", "AppID", "Applications", "SystemFileAssociations", "Local Settings", "Extensions",
        "ActivatableClasses", "PackagedCom", "Wow6432Node", "MIME", "Component Categories", "Installer",
        "Record", "Protocols", "Media Type", "DirectShow", "Network", "Printers", "Stack", "Search", "Launcher",
        "DesktopBackground", "LibraryLocation", "UserLibraryFolder", "AudioCD", "DVD", "jpegfile", "pngfile",
        "giffile", "icofile", "curfile", "anifile", "themefile", "fonfile", "ttffile", "otffile", "ttcfile",
        "cplfile", "mscfile", "chm.file", "hlpfile", "rtffile", "xmlfile", "xslfile", "jsfile", "jsefile",
        "vbsfile", "vbefile", "wsffile", "wshfile", "htafile", "mhtmlfile", "shtmlfile", "svgfile",
        "InternetShortcut", "CompressedFolder", "CABFolder", "evtfile", "evtxfile", "msi.package", "msi.patch",
        "textfile", "drvfile", "ocxfile", "vxdfile", "scriptletfile", "paint.picture", "wordpad.document.1",
        "tel", "telnet", "callto", "news", "nntp", "snews", "ldap", "res", "about", "javascript", "vbscript",
        "search-ms", "shell", "tn3270", "rlogin"
    };

    /// <summary>
    /// Refuses empty names, names starting with a dot (extension keys such as ".txt"), names in the
    /// fixed list, and names with any listed prefix, all compared case-insensitively.
    /// </summary>
    public static bool IsProtectedClassName(string name)
        => name.Length == 0 || name[0] == '.' || ProtectedClassNames.Contains(name)
           || name.StartsWith("ms-", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("microsoft.", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("windows.", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("wmp", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("appx", StringComparison.OrdinalIgnoreCase);

    // Verbs of the built-in system menu: deleting them breaks the shell.
    private static readonly HashSet<string> SystemVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "open", "explore", "find", "opennewwindow", "opennewprocess", "opennewtab", "cmd", "powershell",
        "runas", "runasuser", "print", "printto", "edit", "pintohome", "pintohomefile", "pintostartscreen",
        "includeinlibrary", "encrypt-bde", "encrypt-bde-elev", "manage-bde", "unlock-bde", "resume-bde",
        "change-passphrase", "change-pin", "updateencryptionsettings", "anycode", "wsl", "sharing", "properties"
    };

    // Shared roots of the registry that are never deleted.
    private static readonly HashSet<string> ProtectedRegistryKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "software", @"software\microsoft", @"software\classes", @"software\policies", @"software\wow6432node",
        @"software\wow6432node\microsoft", @"software\wow6432node\classes", @"software\wow6432node\policies",
        @"software\clients", @"software\registeredapplications"
    };

    /// <summary>
    /// Only HKCU and HKLM qualify. The path is relative to the hive, outer backslashes are ignored
    /// and segments compare case-insensitively.
    /// </summary>
    public static bool IsDeletableRegistryKey(RegistryHive hive, string keyPath)
    {
        if (hive is not (RegistryHive.CurrentUser or RegistryHive.LocalMachine))
            return false;

        var key = keyPath.Trim('\\');
        // Empty segments are dropped. For example,
        // system\currentcontrolset\services\eventlog\application\myapp gives six segments, the
        // only EventLog depth accepted below.
        var parts = key.Split('\\', StringSplitOptions.RemoveEmptyEntries);

        // A key must be at least two levels deep.
        if (parts.Length < 2)
            return false;

        // Under EventLog, only an event source (EventLog\<log>\<source>) may go, never a whole log.
        if (hive == RegistryHive.LocalMachine
            && key.StartsWith(@"system\currentcontrolset\services\eventlog\", StringComparison.OrdinalIgnoreCase))
            return parts.Length == 6;

        // After the EventLog case only SOFTWARE keys count. A Wow6432Node key is re-checked
        // without that segment, so software\wow6432node\vendor is judged as software\vendor, and a
        // bare software\wow6432node fails the three-segment test.
        if (!string.Equals(parts[0], "SOFTWARE", StringComparison.OrdinalIgnoreCase))
            return false;

        // The 32-bit view is judged as the same key without Wow6432Node.
        if (string.Equals(parts[1], "Wow6432Node", StringComparison.OrdinalIgnoreCase))
            return parts.Length >= 3 && IsDeletableRegistryKey(hive, @"software\" + string.Join('\\', parts[2..]));

        if (ProtectedRegistryKeys.Contains(key))
            return false;

        if (string.Equals(parts[1], "Classes", StringComparison.OrdinalIgnoreCase))
            return IsDeletableClassKey(parts);

        // Uninstall entries and app paths are, by definition, program-owned (and are
        // safe to go once the program has uninstalled itself).
        if (key.StartsWith(@"software\microsoft\windows\currentversion\uninstall\", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith(@"software\microsoft\windows\currentversion\app paths\", StringComparison.OrdinalIgnoreCase))
            return parts.Length >= 6;

        // The installed local components are named after a program or a GUID: safe to remove.
        if (key.StartsWith(@"software\microsoft\active setup\installed components\", StringComparison.OrdinalIgnoreCase))
            return parts.Length == 5;

        return !string.Equals(parts[1], "Microsoft", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Receives the segments of a key under software\classes, so parts[2] is the class name.
    /// </summary>
    private static bool IsDeletableClassKey(string[] parts)
    {
        if (parts.Length < 3)
            return false;

        var className = parts[2];

        // A ProgID: removable as a whole unless it belongs to the system.
        if (parts.Length == 3)
            return !IsProtectedClassName(className);

        // Applications\<exe>: only the application's own key.
        if (string.Equals(className, "Applications", StringComparison.OrdinalIgnoreCase))
            return parts.Length == 4;

        // CLSID\<guid>: only a well-formed class id.
        if (string.Equals(className, "CLSID", StringComparison.OrdinalIgnoreCase))
            return parts.Length == 4 && ReferenceIndex.IsGuid(parts[3]);

        // A shell verb or shell extension under a known handler root.
        foreach (var root in ReferenceIndex.HandlerRoots)
        {
            // A root from ReferenceIndex.HandlerRoots can span several segments, and at least two
            // more must follow it. With a one-segment root R, software\classes\R\shell\myverb has
            // 2+1+2 = 5 segments.
            var rootParts = root.Split('\\');
            if (parts.Length < 2 + rootParts.Length + 2)
                continue;

            if (!parts.AsSpan(2, rootParts.Length).SequenceEqual(rootParts, StringComparer.OrdinalIgnoreCase))
                continue;

            var under = parts[(2 + rootParts.Length)..];
            // Under shell, only a direct verb key is accepted, never the shell key itself or
            // deeper subkeys, and built-in verbs are refused.
            if (under[0].Equals("shell", StringComparison.OrdinalIgnoreCase))
                return under.Length == 2 && !SystemVerbs.Contains(under[1]);
            // Under shellex, only shellex\<kind>\<entry> is accepted, with a kind from
            // ReferenceIndex.HandlerKinds. Any other subkey falls through to the next root.
            if (under[0].Equals("shellex", StringComparison.OrdinalIgnoreCase))
                return under.Length == 3 && ReferenceIndex.HandlerKinds.Contains(under[1], StringComparer.OrdinalIgnoreCase);
        }

        // A class key that matches no accepted shape, such as a subkey of a ProgID outside the
        // known roots, is refused.
        return false;
    }
}
