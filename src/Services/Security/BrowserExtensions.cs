/*
 * Finds browser extensions by reading browser profile folders on disk and rates how risky each one
 * looks, with the reasons in plain French. GetAll visits known Chromium-family and Gecko-family
 * profile roots. For each profile it calls ReadChromiumProfile or ReadGeckoProfile, and both pass
 * the collected permissions to Evaluate. It then asks FindBrowser once per executable whether the
 * browser can be found, and sorts the results. ReadJson and SafeDirectories turn missing, locked,
 * unreadable or malformed files and folders into null or an empty list, so a broken profile or
 * extension is skipped rather than failing the whole scan. OpenManager is the only action: it
 * launches the browser on its own extensions page.
 */
namespace Zenvorix.Services.Security;

using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

/// <summary>
/// Extensions de navigateur : celles que Zenvorix ne voit pas dans le registre.
/// Chrome, Edge, Firefox et les autres les rangent dans leur <em>profil</em> ; c'est là
/// qu'il faut aller les lire.
/// <para>
/// <b>Deux lectures, une par famille.</b> Chez Chromium, les permissions viennent du
/// <i>manifeste</i> de l'extension. Chez Firefox, elles viennent de
/// <c>userPermissions</c> dans <c>extensions.json</c>.
/// </para>
/// <para>
/// <b>Localisation.</b> Un manifeste avec <c>__MSG_nom__</c> ne donne pas son nom en
/// clair : on le traduit dans l'ordre de préférence (français, langue de l'extension,
/// anglais), et on retombe sur la clé.
/// </para>
/// <para>
/// <b>Écriture : aucune.</b> On ouvre la page de gestion du navigateur
/// (<see cref="OpenManager"/>) ; c'est l'utilisateur qui retire l'extension.
/// </para>
/// </summary>
public static class BrowserExtensions
{
    /// <summary>
    /// Resolved once when the type is initialized. Most Chromium roots are under Local, while Opera
    /// and the Gecko profiles are under Roaming. FindBrowser also probes Local\Programs.
    /// </summary>
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    // Lecture tolérante : virgules finales et commentaires acceptés.
    private static readonly JsonDocumentOptions JsonOptions =
        new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    // Motifs qui couvrent tous les sites.
    private static readonly string[] AllSites = ["<all_urls>", "*://*/*", "http://*/*", "https://*/*", "*://*/"];

    /// <summary>
    /// Lookup uses the default string comparer, so names must match exactly and case-sensitively.
    /// In Evaluate every match adds its text to the reasons, but only High entries raise the risk;
    /// Medium and Low entries are informational only.
    /// </summary>
    private static readonly Dictionary<string, (string Text, FindingSeverity Severity)> Permissions =
        new()
        {
            ["debugger"] = ("Peut contrôler entièrement le navigateur (débogueur)", FindingSeverity.High),
            ["proxy"] = ("Peut faire passer votre navigation par un autre serveur", FindingSeverity.High),
            ["nativeMessaging"] = ("Peut communiquer avec des programmes installés sur le PC", FindingSeverity.High),
            ["management"] = ("Peut gérer (et désactiver) vos autres extensions", FindingSeverity.High),
            ["webRequestBlocking"] = ("Peut intercepter et modifier votre trafic web", FindingSeverity.High),
            ["privacy"] = ("Peut modifier vos réglages de confidentialité", FindingSeverity.High),
            ["cookies"] = ("Accède à vos cookies (sessions de connexion)", FindingSeverity.Medium),
            ["history"] = ("Accède à votre historique de navigation", FindingSeverity.Medium),
            ["webRequest"] = ("Observe votre trafic web", FindingSeverity.Medium),
            ["tabs"] = ("Voit les adresses et titres de vos onglets", FindingSeverity.Medium),
            ["downloads"] = ("Gère vos téléchargements", FindingSeverity.Medium),
            ["clipboardRead"] = ("Peut lire votre presse-papiers", FindingSeverity.Medium),
            ["webNavigation"] = ("Suit les pages que vous visitez", FindingSeverity.Medium),
            ["bookmarks"] = ("Accède à vos favoris", FindingSeverity.Low),
            ["declarativeNetRequest"] = ("Peut bloquer ou filtrer des requêtes (bloqueurs de pub)", FindingSeverity.Low),
        };

    // ── Énumération ──────────────────────────────────────────────────────

    public static IReadOnlyList<BrowserExtension> GetAll()
    {
        // Collects extensions from every browser and profile; BrowserInstalled is filled in only
        // at the end, once per executable.
        List<BrowserExtension> found = [];

        // Each candidate gives the display name, profile root, executable searched by FindBrowser
        // and URL scheme of the manager page. Opera and Opera GX share opera.exe and the "opera"
        // scheme. Roots that do not exist are skipped.
        foreach ((string name, string root, string exe, string scheme) in
                 new[]
                 {
                     ("Google Chrome", Path.Combine(Local, "Google", "Chrome", "User Data"), "chrome.exe", "chrome"),
                     ("Microsoft Edge", Path.Combine(Local, "Microsoft", "Edge", "User Data"), "msedge.exe", "edge"),
                     ("Brave", Path.Combine(Local, "BraveSoftware", "Brave-Browser", "User Data"), "brave.exe", "brave"),
                     ("Vivaldi", Path.Combine(Local, "Vivaldi", "User Data"), "vivaldi.exe", "vivaldi"),
                     ("Opera", Path.Combine(Roaming, "Opera Software", "Opera Stable"), "opera.exe", "opera"),
                     ("Opera GX", Path.Combine(Roaming, "Opera Software", "Opera GX Stable"), "opera.exe", "opera"),
                 }.Where(c => Directory.Exists(c.Item2)))
        {
            // Dossiers du type Default, Profile 1… Un Chromium sans profil de travail
            // n'a pas de sous-dossier : son profil *est* le dossier User Data.
            var profiles = Directory.EnumerateDirectories(root)
                .Where(d => File.Exists(Path.Combine(d, "Preferences")))
                .ToList();

            // The root cannot also appear among its own subdirectories, so adding it here never
            // lists a profile twice.
            if (File.Exists(Path.Combine(root, "Preferences")))
                profiles.Add(root);

            // The profile folder name is appended only when several profiles were found; with
            // "Default" and "Profile 1" the owners become "Google Chrome (Default)" and "Google
            // Chrome (Profile 1)", while a lone profile gives just "Google Chrome".
            foreach (var profile in profiles)
                found.AddRange(ReadChromiumProfile(
                    name, profile, profiles.Count > 1 ? Path.GetFileName(profile) : null, exe, scheme));
        }

        // Every Profiles subfolder holding extensions.json is read. No profile name is appended,
        // so two Firefox profiles both report "Mozilla Firefox".
        foreach ((string name, string root, string exe) in
                 new[]
                 {
                     ("Mozilla Firefox", Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles"), "firefox.exe"),
                     ("LibreWolf", Path.Combine(Roaming, "librewolf", "Profiles"), "librewolf.exe"),
                     ("Waterfox", Path.Combine(Roaming, "Waterfox", "Profiles"), "waterfox.exe"),
                 }.Where(c => Directory.Exists(c.Item2)))
        {
            // ToList runs the directory scan to completion before any profile is read.
            foreach (var profile in Directory.EnumerateDirectories(root)
                         .Where(d => File.Exists(Path.Combine(d, "extensions.json"))).ToList())
                found.AddRange(ReadGeckoProfile(name, profile, exe));
        }

        // La présence du navigateur se mesure une fois par programme, pas une fois par
        // extension.
        var installed = found
            .Select(extension => extension.BrowserExe)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(exe => exe, exe => FindBrowser(exe) is not null, StringComparer.OrdinalIgnoreCase);

        // The lookup cannot miss, because the dictionary keys were taken from these same
        // extensions. Sorting follows the numeric order of Risk, then the name, case-insensitively
        // in the current culture.
        return found.Select(extension => extension with { BrowserInstalled = installed[extension.BrowserExe] })
                    .OrderBy(e => e.Risk).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
    }

    /// <summary>
    /// Returns an empty list when the profile has no Extensions folder. Otherwise it yields one
    /// entry per extension folder that has a readable manifest.
    /// </summary>
    internal static IEnumerable<BrowserExtension> ReadChromiumProfile(
        string browser, string profile, string? profileName, string exe, string scheme)
    {
        // The folders under Extensions are named by extension id, and each holds one or more
        // version folders.
        string folder = Path.Combine(profile, "Extensions");
        if (!Directory.Exists(folder))
            return [];

        // Secure Preferences d'abord, Preferences à défaut.
        JsonObject? settings = (ReadJson(Path.Combine(profile, "Secure Preferences"))?["extensions"]?["settings"]
                                as JsonObject)
                               ?? (ReadJson(Path.Combine(profile, "Preferences"))?["extensions"]?["settings"]
                                   as JsonObject);

        // For example, with profileName "Profile 1" the owner is "Google Chrome (Profile 1)".
        string owner = profileName is null ? browser : $"{browser} ({profileName})";
        List<BrowserExtension> extensions = [];

        foreach (var dir in SafeDirectories(folder))
        {
            // The folder name is the id. It is the key into the settings and also ends up in the
            // manager URL.
            string id = Path.GetFileName(dir);
            // The version folder used is the highest version: each number of "1.10.0_0" is
            // compared as a number, so 1.10 beats 1.9. If it has no readable manifest, the
            // extension is skipped.
            string? versionFolder = SafeDirectories(dir)
                .OrderByDescending(d => System.Text.RegularExpressions.Regex.Replace(
                    Path.GetFileName(d).Replace('_', ' '), @"\d+", m => m.Value.PadLeft(10, '0')), StringComparer.Ordinal)
                .FirstOrDefault();
            // Extensions with no version folder, or whose manifest is missing, unreadable or not a
            // JSON object, are silently skipped.
            if (versionFolder is null || ReadJson(Path.Combine(versionFolder, "manifest.json")) is not JsonObject manifest)
                continue;

            // A null state means neither preferences file lists this id. Such an extension counts
            // as enabled and escapes the location checks. Otherwise it is enabled only when
            // "state" is 1 or absent. For example, state 0 is disabled, and state 1 with
            // disable_reasons [1] is also disabled.
            JsonNode? state = settings?[id];

            // Entries whose location is 5 or 10 are left out entirely; a missing or non-integer
            // location does not skip the extension.
            if (state?["location"].AsInt() is 5 or 10)
                continue;

            // Un tableau disable_reasons *vide* signifie que l'extension tourne : la
            // simple présence du champ ne suffit pas.
            bool enabled = state is null ||
                           state["state"].AsInt() is 1 or null &&
                           state["disable_reasons"] switch
                           {
                               null => true,
                               JsonArray disableReasons => disableReasons.Count == 0,
                               var other => other.AsInt() is null or 0,
                           };

            // Strings keeps only string entries, so object-shaped permissions are dropped.
            List<string> permissions = [..Strings(manifest["permissions"]), ..Strings(manifest["host_permissions"])];
            // Content-script match patterns count as host access even when no host permission is
            // declared.
            List<string> hosts = [.. manifest["content_scripts"] is JsonArray scripts
                       ? scripts.SelectMany(cs => Strings(cs?["matches"]))
                       : []];
            bool allSites = permissions.Concat(hosts).Any(p => AllSites.Contains(p));

            List<string> reasons = [];
            // Evaluate fills reasons and returns only Low or Medium, which the location rule below
            // may raise.
            FindingSeverity risk = Evaluate(permissions, allSites, reasons);

            // Locations 2, 3, 4, 6 and 8 share one branch. Here state cannot be null, since AsInt
            // returned a value.
            switch (state?["location"].AsInt())
            {
                case 2 or 3:
                case 4:
                case 6:
                case 8:
                    // Inserted first so this reason is shown ahead of the permission reasons.
                    reasons.Insert(0, state["location"].AsInt() is 4
                        ? "Installée manuellement (mode développeur), hors du magasin officiel"
                        : "Installée par un programme, pas depuis le magasin officiel du navigateur");
                    // Raises the level by one step: Medium becomes High, and Low becomes Medium.
                    risk = risk is FindingSeverity.Medium ? FindingSeverity.High : FindingSeverity.Medium;
                    break;
            }

            // The name falls back to the id when the manifest has no string name. That fallback is
            // then passed through Localize unchanged.
            string name = Localize(manifest["name"].AsString() ?? id, manifest, versionFolder);

            extensions.Add(new BrowserExtension(
                owner,
                name,
                manifest["version"].AsString() ?? "",
                enabled,
                risk,
                reasons,
                versionFolder,
                exe,
                $"{scheme}://extensions/?id={id}"));
        }

        return extensions;
    }

    /// <summary>
    /// <c>__MSG_nom__</c> dans l'ordre : fr, la langue déclarée par l'extension, puis
    /// l'anglais. À défaut, la clé elle-même.
    /// </summary>
    private static string Localize(string value, JsonObject manifest, string folder)
    {
        // Only values both starting with "__MSG_" and ending with "__" are placeholders; anything
        // else is returned as is.
        if (!value.StartsWith("__MSG_", StringComparison.Ordinal) || !value.EndsWith("__", StringComparison.Ordinal))
            return value;

        // For example, "__MSG_appName__" gives the key "appName".
        string key = value[6..^2];

        // OfType drops a missing default_locale. If default_locale is "fr", that folder is simply
        // read twice.
        foreach (string locale in new[] { "fr", manifest["default_locale"].AsString(), "en", "en_US" }.OfType<string>())
        {
            if (ReadJson(Path.Combine(folder, "_locales", locale, "messages.json")) is not JsonObject messages)
                continue;

            // Keys match case-insensitively, and an empty message does not count, so the search
            // moves on to the next locale.
            if (messages.FirstOrDefault(m => m.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value?["message"].AsString() is { Length: > 0 } found)
                return found;
        }

        // Returns the bare key rather than the placeholder, for example "appName".
        return key;
    }

    internal static IEnumerable<BrowserExtension> ReadGeckoProfile(string browser, string profile, string exe)
    {
        // Returns an empty list when extensions.json is unreadable or has no "addons" array.
        if (ReadJson(Path.Combine(profile, "extensions.json"))?["addons"] is not JsonArray addons)
            return [];

        List<BrowserExtension> extensions = [];

        // Add-ons of any type other than "extension" are skipped.
        foreach (var addon in addons.OfType<JsonObject>().Where(a => a["type"].AsString() == "extension"))
        {
            // A missing location becomes "", which matches none of the location rules below.
            string location = addon["location"].AsString() ?? "";

            // Les modules système et intégrés font partie du navigateur lui-même.
            if (location.StartsWith("app-system", StringComparison.Ordinal) ||
                location.StartsWith("app-builtin", StringComparison.Ordinal))
                continue;

            // The flags count only when they are literally true; a missing flag or a non-boolean
            // value does not skip the add-on.
            if (addon["isSystem"].AsBool() == true || addon["isBuiltin"].AsBool() == true)
                continue;

            List<string> permissions = [.. Strings(addon["userPermissions"]?["permissions"])];
            List<string> hosts = [.. Strings(addon["userPermissions"]?["origins"])];
            // Unlike the Chromium path, only the granted origins decide all-site access.
            bool allSites = hosts.Any(o => AllSites.Contains(o));

            List<string> reasons = [];
            FindingSeverity risk = Evaluate(permissions.Concat(hosts).ToList(), allSites, reasons);

            // Applies only to add-ons in the profile that have an integer signedState below 1.
            // Risk is forced to High whatever Evaluate returned.
            if (addon["signedState"].AsInt() is { } sign && sign < 1 && location == "app-profile")
            {
                reasons.Insert(0, "Extension non signée par Mozilla");
                risk = FindingSeverity.High;
            }

            // Its locations never equal "app-profile", so at most one of these two High rules
            // applies to an add-on.
            if (location is "app-system-share" or "app-global" or "winreg-app-global" or "winreg-app-user")
            {
                reasons.Insert(0, "Installée par un programme, pas depuis le site officiel des modules");
                risk = FindingSeverity.High;
            }

            // Falls back to the id, then to "Extension", when no default-locale name is stored.
            string name = addon["defaultLocale"]?["name"].AsString() ?? addon["id"].AsString() ?? "Extension";

            // Enabled only when "active" is true. Every Gecko browser opens "about:addons",
            // whatever its name.
            extensions.Add(new BrowserExtension(
                browser,
                name,
                addon["version"].AsString() ?? "",
                addon["active"].AsBool() == true,
                risk,
                reasons,
                Path.Combine(profile, "extensions"), // dossier → l'Explorateur le propose
                exe,
                "about:addons"));
        }

        return extensions;
    }

    /// <summary>
    /// Returns only Low or Medium. For example, ["tabs", "cookies"] adds two reasons and stays Low,
    /// while ["proxy"] or all-site access gives Medium. Both callers pass a fresh list, so an empty
    /// list at the end means no permission matched the table.
    /// </summary>
    private static FindingSeverity Evaluate(
        IReadOnlyList<string> permissions, bool allSites, List<string> reasons)
    {
        // Par défaut le risque est faible ; il monte si l'extension couvre tous les
        // sites ou demande une permission sensible.
        var risk = FindingSeverity.Low;

        if (allSites)
            reasons.Add("Peut lire et modifier toutes les pages web que vous visitez");

        // Distinct prevents the same text from being added twice when a permission is declared in
        // two places.
        foreach (string p in permissions.Distinct())
            if (Permissions.TryGetValue(p, out var given))
                reasons.Add(given.Text);

        if (allSites || permissions.Any(p => Permissions.TryGetValue(p, out var g) && g.Severity == FindingSeverity.High))
            risk = FindingSeverity.Medium;

        if (reasons.Count == 0)
            reasons.Add("Permissions limitées");

        return risk;
    }

    // ── Gestion : ouvrir la page du navigateur ───────────────────────────

    /// <summary>
    /// Ouvre la page des extensions du navigateur concerné, où l'utilisateur peut
    /// retirer l'extension. Renvoie <c>false</c> si le navigateur est introuvable.
    /// </summary>
    public static bool OpenManager(BrowserExtension extension)
    {
        // Runs before the browser lookup and any launch.
        TestSafety.Guard("BrowserExtensions.OpenManager");

        // Returns false when the browser cannot be located now, even if it was found during the
        // scan.
        if (FindBrowser(extension.BrowserExe) is not { } exe)
            return false;

        // The URL is quoted so the browser receives it as a single argument.
        Process.Start(new ProcessStartInfo(exe, $"\"{extension.ManagerUrl}\"") { UseShellExecute = true });
        return true;
    }

    // On consulte d'abord App Paths, puis les chemins d'installation les plus probables.
    private static string? FindBrowser(string exe)
    {
        // The current user is checked before the machine, so a per-user registration takes
        // precedence.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{exe}");
                // Reads the key's default value. Surrounding quotes are trimmed, and the path is
                // returned only if the file exists.
                if (key?.GetValue("") is string target && File.Exists(target.Trim('"')))
                    return target.Trim('"');
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { /* clé illisible */ }
        }

        // The second folder is the 32-bit Program Files, where the Edge path below is probed.
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // The executable name is joined to every candidate folder, so a mismatched pair, such as
        // chrome.exe under the Firefox folder, simply does not exist. Either Opera folder
        // satisfies opera.exe.
        return new[]
        {
            Path.Combine(programFiles, "LibreWolf", exe),
            Path.Combine(programFiles, "Mozilla Firefox", exe),
            Path.Combine(programFiles, "Waterfox", exe),
            Path.Combine(programFiles, "BraveSoftware", "Brave-Browser", "Application", exe),
            Path.Combine(programFiles, "Google", "Chrome", "Application", exe),
            Path.Combine(x86, "Microsoft", "Edge", "Application", exe),
            Path.Combine(Local, "Programs", "Opera", exe),
            Path.Combine(Local, "Programs", "Opera GX", exe),
            Path.Combine(Local, "Vivaldi", "Application", exe),
        }.FirstOrDefault(File.Exists);
    }

    // ── Lecture ──────────────────────────────────────────────────────────

    private static IEnumerable<string> Strings(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null)
                                       .OfType<string>() : [];

    /// <summary>
    /// Returns null for a missing file, an unreadable or locked file, or malformed JSON. Trailing
    /// commas and comments are accepted through JsonOptions.
    /// </summary>
    private static JsonNode? ReadJson(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path), documentOptions: JsonOptions) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; } // fichier verrouillé, illisible ou JSON corrompu
    }

    /// <summary>
    /// ToList forces the enumeration inside the try, so access errors surface here and yield an
    /// empty list instead of escaping later.
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string path)
    {
        try { return Directory.EnumerateDirectories(path).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}

/// <summary>
/// Typed reads that give null for a missing node, a non-value node such as an object or array, or a
/// value of the wrong type.
/// </summary>
internal static class JsonNodeExtensions
{
    /// <summary>
    /// A value that is not an integer, such as a string or a fraction, yields null rather than
    /// throwing.
    /// </summary>
    public static int? AsInt(this JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out int i) ? i : null;

    public static string? AsString(this JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    public static bool? AsBool(this JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;
}
