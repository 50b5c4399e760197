using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Retrouve les restes d'un programme installé sur l'ordinateur après sa
/// désinstallation (dossier, raccourci, clé ou valeur de registre, service,
/// tâche planifiée ou inscription Windows Installer laissés par le programme).
/// Rien n'est supprimé ici : la fonction ne fait que chercher.
/// </summary>
/// <remarks>
/// Deux étapes : on attrape d'abord les éléments évidents à leur nom (le
/// dossier d'installation, les dossiers de l'éditeur), puis les dossiers
/// retenus deviennent des « ancres » : un service, une tâche, un raccourci ou
/// une valeur de registre qui pointe sous une ancre appartient au programme
/// et en reprend la confiance, même si son nom ne le trahit pas.
/// </remarks>
public static partial class LeftoverScanner
{
    /// <summary>
    /// Mots trop communs pour nommer à eux seuls un programme : ils
    /// correspondraient à d'autres programmes, sont donc retirés des
    /// identifiants et seraient des ancres beaucoup trop larges.
    /// </summary>
    private static readonly HashSet<string> GenericNames = new(StringComparer.Ordinal)
    {
        // Éditeurs et maisons de pilotes.
        "microsoft", "microsoftcorporation", "windows", "google", "nvidia", "nvidiacorporation", "intel", "amd", "realtek",
        "apple", "adobe", "mozilla", "oracle",
        // Mots génériques des arborescences.
        "packages", "temp", "tmp", "cache", "common", "commonfiles", "programs", "program", "programfiles", "startup",
        "system", "system32", "update", "updater", "updates", "installer", "installers", "setup", "uninstall",
        "app", "apps", "application", "applications", "data", "software", "classes", "policies", "wow6432node",
        "user", "users", "default", "public", "local", "roaming", "programdata", "documents", "driver", "drivers",
        "runtime", "runtimes", "sdk", "tools", "tool", "games", "game", "launcher", "client", "service", "services",
        "support", "shared", "plugins", "logs", "config", "settings",
        // Composants courants bien trop courts ou banals (un dossier « x64 »
        // ou une valeur « Net » ne disent rien de notre programme).
        "bin", "lib", "x64", "x86", "net", "framework", "helper", "crashpad", "crashreports",
    };

    /// <summary>
    /// Le dossier LocalLow de l'utilisateur. N'existe pas dans
    /// <see cref="Environment.SpecialFolder"/>, donc construit à la main.
    /// </summary>
    private static readonly string LocalLow =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");

    /// <summary>Les racines d'installation de la machine et de l'utilisateur.</summary>
    private static readonly string[] ProgramRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        }
        .Where(r => r.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>Des chemins jamais considérés comme un dossier d'installation.</summary>
    private static readonly string[] NotInstallDirs =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        // Le cache des installeurs : il sert à désinstaller et à réparer
        // d'autres programmes.
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Package Cache"),
    ];

    /// <summary>
    /// Only direct children are listed, inaccessible entries are skipped, and linked folders are
    /// never followed.
    /// </summary>
    private static readonly EnumerationOptions TopLevel = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private static readonly EnumerationOptions Recursive = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// Un dossier de plus de 500 Mo passe en confiance Revue :
    /// l'utilisateur peut avoir stocké ses fichiers dans le dossier du programme.
    /// </summary>
    private const long LargeFolderBytes = 500 * 1024 * 1024;

    /// <summary>La chaîne réduite à ses lettres et chiffres, en minuscules.</summary>
    public static string Normalize(string value) =>
        new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Retire versions, marques de 32/64 bits et parenthèses d'un nom d'affichage.</summary>
    public static string CleanProductName(string displayName)
    {
        var name = BracketsPattern().Replace(displayName, " ");
        name = VersionPattern().Replace(name, " ");
        name = ArchitecturePattern().Replace(name, " ");
        // After the removals, runs of spaces collapse into one, and leftover separators at either
        // end are trimmed. For example, "Acme Paint (x64) 2.4.1" becomes "Acme Paint".
        return Regex.Replace(name, @"\s+", " ").Trim(' ', '-', '–', '_', '.');
    }

    [GeneratedRegex(@"\(.*?\)|\[.*?\]")]
    private static partial Regex BracketsPattern();

    /// <summary>
    /// This matches dotted versions with an optional leading v and one trailing letter, such as
    /// "v2.4", "10.0.1" or "3.2b". A bare "2024" has no dot and stays.
    /// </summary>
    [GeneratedRegex(@"\bv?\d+(\.\d+)+[a-z]?\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionPattern();

    [GeneratedRegex(@"\b(x64|x86|64-bit|32-bit|64 ?bits?|32 ?bits?|amd64|win64|win32|arm64|version)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ArchitecturePattern();

    /// <summary>Retire les formes juridiques (Inc, GmbH, Ltd…) du nom de l'éditeur.</summary>
    public static string? CleanPublisher(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher))
            return null;

        var value = publisher.Trim();
        // Suffixes are stripped repeatedly until nothing changes. For example, "Acme Software,
        // Inc." becomes "Acme Software" and then "Acme".
        while (true)
        {
            var trimmed = CompanySuffixPattern().Replace(value, "").Trim(' ', ',', '.');
            if (trimmed == value)
                break;
            value = trimmed;
        }
        // A publisher made only of legal forms ends up empty and is treated as no publisher at
        // all.
        return value.Length > 0 ? value : null;
    }

    [GeneratedRegex(
        @"[,\s]+(inc|llc|ltd|limited|gmbh|corp|corporation|co|company|s\.?a\.?s?|s\.?r\.?l|ag|b\.?v|oy|ab|pty|plc|technologies|software)\.?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex CompanySuffixPattern();

    /// <summary>
    /// Les « identifiants » du programme pour la recherche : son nom, ainsi que
    /// son nom sans le nom de l'éditeur au début (beaucoup de dossiers
    /// d'installation proviennent de cette chaîne).
    /// </summary>
    private static HashSet<string> BaseNames(InstalledProgram program)
    {
        var name = CleanProductName(program.Name);
        var publisher = CleanPublisher(program.Publisher);

        var names = new HashSet<string>(StringComparer.Ordinal) { Normalize(name) };

        if (publisher is not null && name.StartsWith(publisher + " ", StringComparison.OrdinalIgnoreCase))
        {
            // This adds the name without the publisher prefix. With the publisher "Acme", "Acme
            // Paint" also yields "paint".
            names.Add(Normalize(name[(publisher.Length + 1)..]));
        }

        // Identifiers shorter than 3 characters, or generic ones, are dropped, so the set may end
        // up empty.
        names.RemoveWhere(n => n.Length < 3 || GenericNames.Contains(n));
        return names;
    }

    /// <summary>
    /// Les noms sous lesquels le programme peut apparaître : ses identifiants,
    /// son éditeur, le nom de son dossier d'installation et celui du dossier parent.
    /// </summary>
    public static IEnumerable<string> IdentityNames(InstalledProgram program)
    {
        foreach (var name in BaseNames(program))
            yield return name;

        if (CleanPublisher(program.Publisher) is { } publisher)
        {
            var normalized = Normalize(publisher);
            if (normalized.Length >= 3 && !GenericNames.Contains(normalized))
                yield return normalized;
        }

        var dir = GuessInstallDir(program);
        if (dir is not null)
        {
            var name = Normalize(Path.GetFileName(dir));
            if (name.Length >= 3 && !GenericNames.Contains(name))
                yield return name;

            var parentName = Path.GetDirectoryName(dir) is { } parent
                ? Normalize(Path.GetFileName(parent))
                : null;
            if (parentName is { Length: >= 3 } && !GenericNames.Contains(parentName))
                yield return parentName;
        }
    }

    /// <summary>
    /// Indique si un nom normalisé est trop commun pour désigner un programme.
    /// </summary>
    public static bool IsGenericName(string normalized) =>
        GenericNames.Contains(normalized);

    /// <summary>
    /// Indique si un nom de dossier ou d'entrée de registre ressemble à l'un des
    /// identifiants d'un programme.
    /// </summary>
    public static bool ResemblesAny(string name, IReadOnlyCollection<string> identities) =>
        Resembles(name, identities);

    private static bool Resembles(string folderName, IEnumerable<string> names)
    {
        var folder = Normalize(folderName);
        if (folder.Length < 3 || GenericNames.Contains(folder))
            return false;

        // There are three ways to match: exact equality, the folder starting with an identifier,
        // or an identifier starting with the folder name. The folder name is already at least 3
        // characters long and not generic.
        return names.Any(n =>
            folder == n ||
            // 4 lettres au moins : un identifiant trop court préfixerait
            // n'importe quel nom.
            (n.Length >= 4 && folder.StartsWith(n, StringComparison.Ordinal)) ||
            n.StartsWith(folder, StringComparison.Ordinal));
    }

    /// <summary>
    /// Relève les ancres du programme (dossier d'installation et dossiers
    /// retenus sous les racines d'installation) sans lancer le scan complet.
    /// </summary>
    public static IReadOnlyList<LeftoverAnchor> CaptureAnchors(
        InstalledProgram program,
        IEnumerable<InstalledProgram> otherPrograms,
        CancellationToken ct)
    {
        // These are the same first steps as in Scan, so the captured anchors match those a later
        // Scan would find on its own.
        var (ctx, _) = CreateContext(program, otherPrograms, ct);
        ScanInstallDir(ctx);
        ScanFolders(ctx);
        AddAnchors(ctx);
        return ctx.Anchors.ToList();
    }

    /// <summary>
    /// Scanne les restes du programme. Les autres programmes servent de référence :
    /// un élément qui porte aussi le nom de l'un d'eux passe en Revue, et on ne
    /// propose jamais de supprimer un dossier les contenant.
    /// </summary>
    public static IReadOnlyList<Leftover> Scan(
        InstalledProgram program,
        IEnumerable<InstalledProgram> otherPrograms,
        CancellationToken ct,
        IReadOnlyList<LeftoverAnchor>? captured = null,
        ReferenceIndex? index = null)
    {
        var (ctx, footprint) = CreateContext(program, otherPrograms, ct);

        ScanInstallDir(ctx);
        ct.ThrowIfCancellationRequested();

        ScanFolders(ctx);
        // The anchors must exist before the shortcut, service, task and reference steps, which all
        // test paths against them.
        AddAnchors(ctx, captured);
        ct.ThrowIfCancellationRequested();

        ScanShortcuts(ctx);
        ct.ThrowIfCancellationRequested();

        ScanRegistry(ctx);
        ct.ThrowIfCancellationRequested();

        ScanServices(ctx);
        ct.ThrowIfCancellationRequested();

        ScanTasks(ctx);
        ct.ThrowIfCancellationRequested();

        // Sans ancre, l'index n'a rien où accrocher : inutile de le construire.
        if (ctx.Anchors.Count > 0)
            ScanReferences(ctx, index ?? ReferenceIndex.Build(ct));

        ct.ThrowIfCancellationRequested();

        // The Windows Installer registration is reported only when it still has keys or
        // components.
        if (footprint is not null && !footprint.IsEmpty)
        {
            ctx.Results.Add(new Leftover
            {
                Kind = LeftoverKind.MsiRegistration,
                Confidence = Confidence.Safe,
                DisplayPath = Loc.F($"Inscription Windows Installer {footprint.ProductCode} · {footprint.Keys.Count} clé(s), {footprint.ComponentKeys.Count} composant(s)"),
                Reason = "Windows croit le programme encore installé : sa réinstallation ou sa mise à jour peut échouer",
                MsiProductCode = footprint.ProductCode
            });
        }

        // Un dossier contient ses sous-dossiers : les proposer tous serait une
        // redondance. On ne garde que celui d'en haut.
        var results = RemoveNested(ctx.Results);

        // La taille n'est calculée qu'à la fin, sur les dossiers retenus.
        foreach (var folder in results.Where(r => r.Kind == LeftoverKind.Folder))
        {
            folder.Size = FolderSize(folder.FileSystemPath, ct);
            // A folder already in Review keeps its reason, so the size warning is added only once.
            if (folder.Size > LargeFolderBytes && folder.Confidence != Confidence.Review)
            {
                folder.Confidence = Confidence.Review;
                folder.Reason += Loc.T(" — volumineux : vérifiez qu'il ne contient pas vos données");
            }
        }

        // The surest items come first, then items are grouped by kind and sorted by path.
        return results
            .OrderBy(i => i.Confidence)
            .ThenBy(i => i.Kind)
            .ThenBy(i => i.DisplayPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Les données communes à toutes les étapes d'un scan : le programme, le
    /// dossier d'installation qu'il a déclaré, les dossiers que les autres
    /// programmes occupent (pour ne jamais les proposer) et ses identifiants.
    /// </summary>
    private sealed class Context
    {
        public required InstalledProgram Program { get; init; }

        /// <summary>Identifiants normalisés du programme.</summary>
        public required HashSet<string> Names { get; init; }

        /// <summary>Identifiants des autres programmes installés.</summary>
        public required HashSet<string> OtherNames { get; init; }

        /// <summary>Nom normalisé de l'éditeur, s'il est assez distinctif.</summary>
        public string? Publisher { get; init; }

        /// <summary>Dossier d'installation déclaré, déjà contrôlé et sûr.</summary>
        public string? InstallDir { get; init; }

        /// <summary>Dossiers d'installation des autres programmes.</summary>
        public required List<string> OtherInstallDirs { get; init; }

        public bool Matches(string name) =>
            Names.Contains(LeftoverScanner.Normalize(name));

        /// <summary>
        /// La meilleure confiance parmi les ancres qui contiennent le chemin,
        /// ou null si aucune ne le contient.
        /// </summary>
        public Confidence? AnchorOf(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            Confidence? confidence = null;
            foreach (var anchor in Anchors)
            {
                // Equal lengths must match exactly. Otherwise the path must start with the anchor
                // plus a separator, so an anchor "C:\App" covers "C:\App\bin" but not
                // "C:\Application".
                if (path.Length == anchor.Path.Length
                    ? !path.Equals(anchor.Path, StringComparison.OrdinalIgnoreCase)
                    : !path.StartsWith(anchor.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A lower Confidence value is the surer one, so when anchors nest, the path takes
                // the best confidence among those that contain it.
                if (confidence is null || anchor.Confidence < confidence)
                    confidence = anchor.Confidence;
            }
            return confidence;
        }

        /// <summary>
        /// Un nom que partage un autre programme installé fait passer l'élément en Revue.
        /// </summary>
        public (Confidence, string) NameMatch(string name, Confidence confidence, string reason)
        {
            if (!OtherNames.Contains(LeftoverScanner.Normalize(name)))
                return (confidence, reason);

            return (Confidence.Review, Loc.T(reason) + Loc.T(" — nom partagé avec un autre programme installé"));
        }

        public List<Leftover> Results { get; } = [];

        /// <summary>
        /// Les dossiers déjà retenus, utilisés ensuite comme points d'ancrage :
        /// un élément qui pointe sous l'un d'eux appartient au programme.
        /// </summary>
        public List<LeftoverAnchor> Anchors { get; } = [];
    }

    private static (Context, MsiRegistration.Footprint?) CreateContext(
        InstalledProgram program,
        IEnumerable<InstalledProgram> otherPrograms,
        CancellationToken ct)
    {
        // The program itself and non-desktop entries are excluded from the references, so its own
        // names never push its finds into Review.
        var others = otherPrograms.Where(p => p.Id != program.Id &&
            p.Kind == ProgramKind.Desktop).ToList();

        var otherDirs = others.SelectMany(KnownInstallDirs).ToList();

        var otherNames = others.SelectMany(BaseNames).ToHashSet(StringComparer.Ordinal);

        var publisher = CleanPublisher(program.Publisher);
        var publisherName = publisher is null ? null : Normalize(publisher);
        // A publisher shorter than 3 characters, or a generic one, is too broad to search by and
        // is discarded.
        if (publisherName is not null && (publisherName.Length < 3 || GenericNames.Contains(publisherName)))
            publisherName = null;

        var names = BaseNames(program);
        List<string> nameList = publisherName is null
            ? [.. names]
            : [.. names, publisherName];

        // L'inscription Windows Installer peut révéler le dossier d'installation
        // quand le programme ne l'a pas déclaré.
        var footprint = program.MsiProductCode is { } code
            ? MsiRegistration.Find(code, ct)
            : null;
        var installDir = ResolveInstallDir(program, nameList);
        var msiInstallDir = footprint is null ? null : MsiRegistration.GuessInstallDir(footprint);
        // The Windows Installer folder is used only when nothing was resolved otherwise and its
        // folder name equals one of the program's identifiers exactly.
        if (installDir is null && msiInstallDir is not null &&
            names.Contains(Normalize(Path.GetFileName(msiInstallDir))))
        {
            installDir = msiInstallDir;
        }

        // An install folder that PathSafety refuses, for example because it holds another program,
        // is dropped entirely, along with the anchor it would give.
        if (installDir is not null && !PathSafety.IsDeletableFolder(installDir, otherDirs))
            installDir = null;
        // Le nom du dossier d'installation est aussi une identification.
        if (installDir is not null && Resembles(Path.GetFileName(installDir), nameList))
            names.Add(Normalize(Path.GetFileName(installDir)));

        // This filters again because the folder name added just above may be short or generic.
        names.RemoveWhere(n => n.Length < 3 || GenericNames.Contains(n));

        return (new Context
        {
            Program = program,
            Names = names,
            OtherNames = otherNames,
            Publisher = publisherName,
            InstallDir = installDir,
            OtherInstallDirs = otherDirs
        }, footprint);
    }

    /// <summary>
    /// Enregistre les ancres du programme : son dossier d'installation, les
    /// dossiers retenus sous une racine d'installation et celles déjà capturées.
    /// </summary>
    /// <remarks>
    /// Le répertoire d'installation déclaré est de loin le point d'ancrage le
    /// plus fiable : les fichiers que lancent services, tâches et raccourcis
    /// du programme vivent en général dedans.
    /// </remarks>
    private static void AddAnchors(Context ctx, IReadOnlyList<LeftoverAnchor>? captured = null)
    {
        if (ctx.InstallDir is { } dir)
            Raise(dir, IsInstallDirTrusted(ctx, dir) ? Confidence.Safe : Confidence.Review);

        // Review folders never become anchors, so a doubtful find cannot vouch for services, tasks
        // or registry entries.
        foreach (var result in ctx.Results.Where(
            r => r.Kind == LeftoverKind.Folder && r.Confidence != Confidence.Review))
        {
            var parent = Path.GetDirectoryName(result.FileSystemPath);
            var grandParent = parent is null ? null : Path.GetDirectoryName(parent);

            // Only folders one or two levels below an install root, such as "Program Files\App" or
            // "Program Files\Publisher\App", are anchored. Data folders are not.
            if (ProgramRoots.Any(r =>
                r.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
                r.Equals(grandParent, StringComparison.OrdinalIgnoreCase)))
            {
                Raise(result.FileSystemPath, result.Confidence);
            }
        }

        foreach (var anchor in captured ?? [])
            Raise(anchor.Path, anchor.Confidence);

        // Ajoute l'ancre, ou améliore la confiance d'une ancre existante.
        void Raise(string path, Confidence confidence)
        {
            // The trailing separator is removed so that the comparison in AnchorOf and the
            // deduplication below see a single form.
            path = Path.TrimEndingDirectorySeparator(path);
            if (!PathSafety.IsDeletableFolder(path, ctx.OtherInstallDirs))
                return;

            var existing = ctx.Anchors.FindIndex(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (existing < 0)
            {
                ctx.Anchors.Add(new LeftoverAnchor(path, confidence));
                return;
            }

            // An existing anchor is only ever upgraded to a surer confidence, never downgraded.
            if (confidence < ctx.Anchors[existing].Confidence)
                ctx.Anchors[existing] = new LeftoverAnchor(path, confidence);
        }
    }

    private static bool IsInstallDirTrusted(Context ctx, string dir)
    {
        List<string> names = ctx.Publisher is null
            ? [.. ctx.Names]
            : [.. ctx.Names, ctx.Publisher];

        // Le nom du dossier ou de son dossier parent ressemble à l'un des
        // identifiants du programme, ou à son éditeur.
        var parent = Path.GetDirectoryName(dir);
        // The parent is checked only when it is not a drive root, because a root such as "C:\" has
        // no usable name.
        return Resembles(Path.GetFileName(dir), names) ||
               (parent is not null && Path.GetDirectoryName(parent) is not null && Resembles(Path.GetFileName(parent), names));
    }

    /// <summary>
    /// Le répertoire d'installation déclaré par le programme ; à défaut, le
    /// dossier de son icône ou de son désinstalleur s'il ressemble à l'un des
    /// identifiants du programme.
    /// </summary>
    private static string? ResolveInstallDir(InstalledProgram program, IReadOnlyCollection<string> identity)
    {
        // L'emplacement déclaré à l'installation (« InstallLocation ») fait foi.
        var declared = TryFull(program.InstallLocation);
        if (declared is not null)
            return declared;

        var candidates = new List<string?>();

        var iconPath = program.IconPath;
        if (iconPath is not null)
            candidates.Add(Path.GetDirectoryName(iconPath));

        var uninstaller = program.UninstallString is { } uninstall
            ? CommandLine.Split(uninstall).exe
            : null;
        // A bare file name, such as an uninstaller found through PATH, gives no folder and is
        // ignored.
        if (uninstaller is not null && Path.IsPathRooted(uninstaller))
            candidates.Add(Path.GetDirectoryName(uninstaller));

        static string? TryFull(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                // A path under Windows or a package cache is refused, whatever its name.
                return NotInstallDirs.Any(n => full.StartsWith(n, StringComparison.OrdinalIgnoreCase))
                    ? null
                    : full;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return null;
            }
        }

        // The first candidate (the icon folder before the uninstaller folder) whose name resembles
        // the identifiers wins. Otherwise the result is null.
        return candidates.Select(TryFull).FirstOrDefault(d => d is not null && Resembles(Path.GetFileName(d), identity));
    }

    /// <summary>
    /// Le dossier d'installation du programme, s'il peut être déterminé.
    /// </summary>
    public static string? GuessInstallDir(InstalledProgram program) =>
        KnownInstallDirs(program).FirstOrDefault();

    /// <summary>
    /// Les dossiers d'installation connus d'un programme.
    /// </summary>
    private static IEnumerable<string> KnownInstallDirs(InstalledProgram program)
    {
        var publisher = CleanPublisher(program.Publisher);
        var candidates = BaseNames(program).ToList();
        if (publisher is not null)
            candidates.Add(Normalize(publisher));

        if (ResolveInstallDir(program, candidates) is { } dir)
            yield return dir;
    }

    private static void ScanInstallDir(Context ctx)
    {
        var dir = ctx.InstallDir;
        if (dir is null || !Directory.Exists(dir) || !PathSafety.IsDeletableFolder(dir, ctx.OtherInstallDirs))
            return;

        var trusted = IsInstallDirTrusted(ctx, dir);

        AddFolder(ctx, dir,
            trusted ? Confidence.Safe : Confidence.Review,
            trusted ? "Dossier d'installation" : "Dossier d'installation déclaré, au nom inhabituel");
    }

    /// <summary>
    /// Cherche, dans les racines habituelles des programmes et de leurs
    /// données, les dossiers au nom du programme et les dossiers de son éditeur.
    /// </summary>
    private static void ScanFolders(Context ctx)
    {
        (string root, string label)[] zones =
        [
            (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Program Files"),
            (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Program Files (x86)"),
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "données de l'utilisateur"),
            (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "données locales"),
            (LocalLow, "données locales"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "données partagées"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), "programmes de l'utilisateur"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "fichiers communs"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "fichiers communs"),
            // Les applications installées dans Program Files sans droits
            // administrateur sont redirigées par Windows vers le magasin
            // virtuel de l'utilisateur.
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualStore", "Program Files"), "copies protégées par Windows"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualStore", "Program Files (x86)"), "copies protégées par Windows"),
        ];

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        foreach (var (root, label) in zones
            .Append((root: documents, label: "Documents"))
            .Where(r => r.root.Length > 0)
            .DistinctBy(r => r.root.ToLowerInvariant()))
        {
            foreach (var folder in SafeDirectories(root))
            {
                var name = Path.GetFileName(folder);

                // Matches requires exact equality of the normalized name, which is stricter than
                // Resembles.
                if (ctx.Matches(name))
                {
                    // In Documents, even an exact name match stays in Review, and the publisher
                    // folder is never examined there.
                    if (root == documents)
                    {
                        AddFolder(ctx, folder, Confidence.Review,
                            "Dossier au nom du programme dans Documents : il peut contenir vos fichiers");
                        continue;
                    }

                    AddFolder(ctx, folder, Confidence.Probable,
                        Loc.F($"Dossier du programme ({Loc.T(label)})"),
                        matchedName: name);
                    continue;
                }

                // Le dossier de l'éditeur lui-même : si le programme y est
                // son seul sous-dossier et que l'éditeur n'a rien d'autre
                // à y abriter, c'est un résidu aussi.
                if (root != documents && ctx.Publisher is not null && Normalize(name) == ctx.Publisher)
                {
                    ScanPublisherFolder(ctx, folder, label);
                }
            }
        }
    }

    /// <summary>
    /// Regarde dans un dossier de l'éditeur : ses sous-dossiers au nom du
    /// programme, et le dossier lui-même s'il ne contient rien d'autre.
    /// </summary>
    private static void ScanPublisherFolder(Context ctx, string publisherDir, string label)
    {
        var subfolders = SafeDirectories(publisherDir).ToList();
        var ours = subfolders.Where(c => ctx.Matches(Path.GetFileName(c))).ToList();

        foreach (var folder in ours)
        {
            AddFolder(ctx, folder, Confidence.Probable,
                Loc.F($"Dossier du programme chez l'éditeur ({Loc.T(label)})"),
                matchedName: Path.GetFileName(folder));
        }

        var hasFiles = SafeHasFiles(publisherDir);

        // The publisher folder is proposed only when it holds no files and every subfolder belongs
        // to this program. An empty publisher folder qualifies as well.
        if (subfolders.Count == ours.Count && !hasFiles)
        {
            if (ours.Count > 0 || subfolders.Count == 0)
            {
                AddFolder(ctx, publisherDir, Confidence.Review,
                    Loc.F($"Dossier de l'éditeur, vide sans ce programme ({Loc.T(label)})"));
            }
        }
    }

    private static void ScanShortcuts(Context ctx)
    {
        foreach (var startMenu in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
        })
        {
            foreach (var folder in SafeDirectories(startMenu).Where(d => ctx.Matches(Path.GetFileName(d))))
            {
                AddFolder(ctx, folder, Confidence.Probable, "Dossier du menu Démarrer",
                    matchedName: Path.GetFileName(folder));
            }

            foreach (var shortcut in SafeFiles(startMenu, "*.lnk").Where(f => ctx.Matches(Path.GetFileNameWithoutExtension(f))))
            {
                AddFile(ctx, shortcut, Confidence.Probable, "Raccourci du menu Démarrer",
                    matchedName: Path.GetFileNameWithoutExtension(shortcut));
            }
        }

        foreach (var desktop in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
        })
        {
            foreach (var shortcut in SafeFiles(desktop, "*.lnk").Where(f => ctx.Matches(Path.GetFileNameWithoutExtension(f))))
            {
                AddFile(ctx, shortcut, Confidence.Probable, "Raccourci du Bureau",
                    matchedName: Path.GetFileNameWithoutExtension(shortcut));
            }
        }
    }

    private static void ScanRegistry(Context ctx)
    {
        // La déclaration de désinstallation du programme, si elle est restée.
        var baseKey = ctx.Program.RegistryKeyPath;
        if (baseKey is not null && KeyExists(ctx.Program.Hive, ctx.Program.View, baseKey))
        {
            AddKey(ctx, ctx.Program.Hive, ctx.Program.View, baseKey, Confidence.Safe,
                "Déclaration de désinstallation restée en place");
        }

        // Les réglages sous SOFTWARE, pour l'utilisateur et pour la machine
        // dans ses vues 64 et 32 bits.
        (RegistryHive hive, RegistryView view)[] roots =
        [
            (RegistryHive.CurrentUser, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
        ];

        foreach (var (hive, view) in roots)
        {
            foreach (var subKey in SafeSubKeys(hive, view, "SOFTWARE"))
            {
                if (ctx.Matches(subKey))
                {
                    AddKey(ctx, hive, view, $@"SOFTWARE\{subKey}", Confidence.Probable,
                        "Réglages du programme",
                        matchedName: subKey);
                    continue;
                }

                if (ctx.Publisher is null || Normalize(subKey) != ctx.Publisher)
                    continue;

                var publisherPath = $@"SOFTWARE\{subKey}";
                var subKeys = SafeSubKeys(hive, view, publisherPath).ToList();
                var ours = subKeys.Where(ctx.Matches).ToList();

                foreach (var productKey in ours)
                {
                    AddKey(ctx, hive, view, $@"{publisherPath}\{productKey}", Confidence.Probable,
                        "Réglages du programme chez l'éditeur",
                        matchedName: productKey);
                }

                // Unlike folders, an empty publisher key is not proposed. At least one subkey must
                // belong to the program, and the key must have no values of its own.
                if (ours.Count > 0 && ours.Count == subKeys.Count && !KeyHasValues(hive, view, publisherPath))
                {
                    AddKey(ctx, hive, view, publisherPath, Confidence.Review,
                        "Clé de l'éditeur, vide sans ce programme");
                }
            }
        }
    }

    private static void ScanServices(Context ctx)
    {
        // Services are matched only through their image path, so without an anchor there is
        // nothing to find.
        if (ctx.Anchors.Count == 0)
            return;

        foreach (var name in SafeSubKeys(RegistryHive.LocalMachine, RegistryView.Registry64, @"SYSTEM\CurrentControlSet\Services"))
        {
            var imagePath = ReferenceIndex.PathOf(
                ReadValue(RegistryHive.LocalMachine, RegistryView.Registry64, $@"SYSTEM\CurrentControlSet\Services\{name}", "ImagePath"),
                expandDriverSyntax: true);
            // A service without a readable image path cannot be tied to an anchor and is skipped.
            if (imagePath is null)
                continue;

            if (ctx.AnchorOf(imagePath) is { } confidence)
            {
                ctx.Results.Add(new Leftover
                {
                    Kind = LeftoverKind.Service,
                    Confidence = confidence,
                    DisplayPath = Loc.F($"Service « {name} » ({imagePath})"),
                    Reason = "Service Windows installé par le programme",
                    ServiceName = name
                });
            }
        }
    }

    private static void ScanTasks(Context ctx)
    {
        foreach (var (path, fileName, actions) in ScheduledTasks.Enumerate())
        {
            // The task takes the confidence of the first action that points under an anchor.
            var confidence = actions
                .Select(a => ctx.AnchorOf(ReferenceIndex.PathOf(a, expandDriverSyntax: false)))
                .FirstOrDefault(c => c is not null);

            // A task with no anchored action is kept only when its file name is an identifier, or
            // starts with an identifier of at least 5 characters.
            if (confidence is null &&
                !ctx.Matches(fileName) &&
                !ctx.Names.Any(n => n.Length >= 5 && Normalize(fileName).StartsWith(n, StringComparison.Ordinal)))
            {
                continue;
            }

            ctx.Results.Add(new Leftover
            {
                Kind = LeftoverKind.ScheduledTask,
                Confidence = confidence ?? Confidence.Review,
                DisplayPath = Loc.F($"Tâche planifiée « {path} »"),
                Reason = confidence is not null
                    ? "Tâche lançant un fichier du programme"
                    : "Tâche portant le nom du programme",
                TaskPath = path
            });
        }
    }

    /// <summary>
    /// Retient les entrées de registre, leurs dépendances et les raccourcis de
    /// l'index qui pointent sous les ancres du programme.
    /// </summary>
    private static void ScanReferences(Context ctx, ReferenceIndex index)
    {
        var sharedTokens = new Dictionary<string, Confidence>(StringComparer.Ordinal);

        foreach (var entry in index.Entries)
        {
            // La confiance d'une entrée est la moins sûre de celles de ses
            // cibles ; une cible hors de toute ancre l'écarte.
            var confidence = entry.Targets.Select(ctx.AnchorOf).Aggregate(
                (Confidence?)Confidence.Safe,
                (best, next) => best is not null && next is not null
                    ? (Confidence)Math.Max((int)best, (int)next)
                    : null);
            if (confidence is null)
                continue;

            var entryConfidence = confidence.Value;

            // With no targets the Aggregate above returns its seed, Safe, so this check is what
            // keeps empty entries out.
            if (entry.Targets.Count == 0)
                continue;

            // An entry the index did not mark as certain is capped at Probable, even when all its
            // targets sit under Safe anchors.
            if (!entry.Certain && entryConfidence == Confidence.Safe)
                entryConfidence = Confidence.Probable;

            var registered = entry.Kind == LeftoverKind.RegistryKey
                ? AddKey(ctx, entry.Hive, entry.View, entry.KeyPath, entryConfidence, entry.Reason)
                : AddValue(ctx, entry.Hive, entry.View, entry.KeyPath, entry.ValueName!, entryConfidence, entry.Reason);

            // A token is recorded only when AddKey or AddValue actually kept the entry, so
            // dependents never inherit from an entry that was refused.
            if (registered && entry.Token is not null)
                sharedTokens[entry.Token] = entryConfidence;
        }

        // Les clés déjà retenues, pour rattacher les dépendances qui vivent dessous.
        var keptKeys = ctx.Results
            .Where(r => r.Kind == LeftoverKind.RegistryKey)
            .Select(r => (Token: ReferenceIndex.KeyToken(r.KeyPath), r.Confidence))
            .ToList();

        foreach (var dependent in index.Dependents)
        {
            Confidence confidence;
            // A dependent that shares a token with a kept entry takes that entry's confidence,
            // which is checked before falling back to the enclosing keys.
            if (sharedTokens.TryGetValue(dependent.Token, out var shared))
            {
                confidence = shared;
            }
            else
            {
                // Une dépendance située sous une clé déjà retenue en hérite la confiance.
                var position = dependent.Token.StartsWith("key:", StringComparison.Ordinal)
                    ? keptKeys.FindIndex(
                        k => dependent.Token == k.Token || dependent.Token.StartsWith(k.Token + @"\", StringComparison.Ordinal))
                    : -1;
                if (position < 0)
                    continue;
                confidence = keptKeys[position].Confidence;
            }

            if (dependent.Kind == LeftoverKind.RegistryKey)
            {
                AddKey(ctx, dependent.Hive, dependent.View, dependent.KeyPath, confidence, dependent.Reason);
            }
            else
            {
                AddValue(ctx, dependent.Hive, dependent.View, dependent.KeyPath, dependent.ValueName!, confidence,
                    dependent.Reason);
            }
        }

        // Les raccourcis dont la cible est sous une ancre.
        var startMenuShortcuts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var shortcut in index.Shortcuts)
        {
            if (ctx.AnchorOf(shortcut.Target) is not { } confidence)
                continue;

            var path = shortcut.Path;
            if (!File.Exists(path))
                continue;

            AddFile(ctx, path, confidence, shortcut.Reason);
            if (shortcut.InStartMenu)
                startMenuShortcuts.Add(path);
        }

        // Un dossier interne du menu Démarrer dont tous ses fichiers sont des
        // raccourcis de ce programme.
        var startMenuRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
        };

        foreach (var dir in startMenuShortcuts.Select(Path.GetDirectoryName)
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The Start menu roots themselves and any folder that has subfolders are never
            // proposed here.
            if (startMenuRoots.Contains(dir, StringComparer.OrdinalIgnoreCase) ||
                SafeDirectories(dir).Any())
            {
                continue;
            }

            var files = SafeFiles(dir, "*").Where(f =>
                !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)).ToList();

            // The folder is proposed only when every remaining file, ignoring desktop.ini, is a
            // shortcut kept above for this program. An empty folder never qualifies.
            if (files.Count > 0 && files.All(startMenuShortcuts.Contains))
            {
                AddFolder(ctx, dir, Confidence.Probable,
                    "Dossier du menu Démarrer qui ne contient que ce programme");
            }
        }

        // Les nombreuses valeurs d'une même clé sont regroupées en une seule ligne.
        GroupValues(ctx);
    }

    /// <summary>
    /// Regroupe en une ligne quatre valeurs ou plus d'une même clé, de même
    /// confiance et de même raison.
    /// </summary>
    private static void GroupValues(Context ctx)
    {
        var groups = ctx.Results
            .Where(r => r.Kind == LeftoverKind.RegistryValue && r.ValueName is not null)
            .GroupBy(r => (r.Hive, r.View, KeyPath: r.KeyPath.ToLowerInvariant(), r.Confidence, r.Reason))
            .Where(g => g.Count() >= 4)
            .ToList();

        foreach (var group in groups)
        {
            var first = group.First();
            var names = group.Select(r => r.ValueName!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var member in group)
                ctx.Results.Remove(member);

            ctx.Results.Add(new Leftover
            {
                Kind = LeftoverKind.RegistryValue,
                Confidence = first.Confidence,
                DisplayPath = first.DisplayPath[..first.DisplayPath.LastIndexOf(" → ", StringComparison.Ordinal)] +
                              Loc.F($" → {names.Count} valeurs"),
                Reason = first.Reason,
                Hive = first.Hive,
                View = first.View,
                KeyPath = first.KeyPath,
                ValueNames = names
            });
        }
    }

    private static bool AddValue(Context ctx, RegistryHive hive, RegistryView view, string keyPath,
        string valueName, Confidence confidence, string reason)
    {
        ctx.Results.Add(new Leftover
        {
            Kind = LeftoverKind.RegistryValue,
            Confidence = confidence,
            DisplayPath = $"{DisplayKey(hive, view, keyPath)} → {valueName}",
            Reason = reason,
            Hive = hive,
            View = view,
            KeyPath = keyPath,
            ValueName = valueName
        });
        return true;
    }

    private static void AddFolder(Context ctx, string path, Confidence confidence, string reason,
        string? matchedName = null)
    {
        if (!PathSafety.IsDeletableFolder(path, ctx.OtherInstallDirs))
            return;

        if (matchedName is not null)
        {
            (confidence, reason) = ctx.NameMatch(matchedName, confidence, reason);
        }

        ctx.Results.Add(new Leftover
        {
            Kind = LeftoverKind.Folder,
            Confidence = confidence,
            DisplayPath = path,
            Reason = reason,
            FileSystemPath = path
        });
    }

    private static void AddFile(Context ctx, string path, Confidence confidence, string reason,
        string? matchedName = null)
    {
        if (!PathSafety.IsDeletableFile(path))
            return;

        if (matchedName is not null)
        {
            (confidence, reason) = ctx.NameMatch(matchedName, confidence, reason);
        }

        long? size = null;
        // The size stays null when the file cannot be read.
        try { size = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        ctx.Results.Add(new Leftover
        {
            Kind = LeftoverKind.File,
            Confidence = confidence,
            DisplayPath = path,
            Reason = reason,
            FileSystemPath = path,
            Size = size
        });
    }

    private static bool AddKey(Context ctx, RegistryHive hive, RegistryView view, string keyPath,
        Confidence confidence, string reason, string? matchedName = null)
    {
        // This returns false when PathSafety refuses the key, which lets callers know the entry
        // was not kept.
        if (!PathSafety.IsDeletableRegistryKey(hive, keyPath))
            return false;

        if (matchedName is not null)
        {
            (confidence, reason) = ctx.NameMatch(matchedName, confidence, reason);
        }

        ctx.Results.Add(new Leftover
        {
            Kind = LeftoverKind.RegistryKey,
            Confidence = confidence,
            DisplayPath = DisplayKey(hive, view, keyPath),
            Reason = reason,
            Hive = hive,
            View = view,
            KeyPath = keyPath
        });
        return true;
    }

    private static List<Leftover> RemoveNested(List<Leftover> items)
    {
        // The same path found several times (compared case-insensitively, per kind) is kept once,
        // with its surest confidence.
        var result = items
            .GroupBy(i => (i.Kind, Path: i.DisplayPath.ToLowerInvariant()))
            .Select(g => g.OrderBy(i => i.Confidence).First())
            .ToList();

        // The trailing backslash makes the prefix test below match only true children. A folder
        // never matches its own entry, and "C:\A" does not swallow "C:\AB".
        var folders = result.Where(i => i.Kind == LeftoverKind.Folder).Select(i => (i.Confidence, Path: i.FileSystemPath.TrimEnd('\\') + "\\")).ToList();
        // Keys compare within the same hive and view only, since the same path in the 32-bit and
        // 64-bit views is a different key.
        var keys = result.Where(i => i.Kind == LeftoverKind.RegistryKey).Select(i => (i.Confidence, i.Hive, i.View, KeyPath: i.KeyPath.TrimEnd('\\') + "\\")).ToList();

        // A nested item is dropped only when an enclosing folder or key is at least as sure. A
        // Probable file under a Review folder stays, so it can still be offered alone.
        return result.Where(i => i.Kind switch
        {
            LeftoverKind.Folder or LeftoverKind.File =>
                !folders.Any(f => f.Confidence <= i.Confidence && i.FileSystemPath.StartsWith(f.Path, StringComparison.OrdinalIgnoreCase)),
            LeftoverKind.RegistryKey =>
                !keys.Any(k => k.Confidence <= i.Confidence && k.Hive == i.Hive && k.View == i.View && i.KeyPath.StartsWith(k.KeyPath, StringComparison.OrdinalIgnoreCase)),
            _ => true
        }).ToList();
    }

    private static IEnumerable<string> SafeDirectories(string root)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return [];

        // The enumeration is materialized inside the try, so errors raised while listing are
        // caught here as well.
        try { return Directory.EnumerateDirectories(root, "*", TopLevel).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IEnumerable<string> SafeFiles(string root, string pattern)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return [];

        try { return Directory.EnumerateFiles(root, pattern, TopLevel).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static bool SafeHasFiles(string dir)
    {
        // A folder that cannot be read counts as having files, so it is never proposed as empty.
        try { return Directory.EnumerateFiles(dir, "*", TopLevel).Any(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    private static long FolderSize(string dir, CancellationToken ct)
    {
        long total = 0;
        try
        {
            // Reparse points are skipped, so the size excludes linked targets and cannot loop. Any
            // error stops the count at the total reached so far.
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles("*", Recursive))
            {
                ct.ThrowIfCancellationRequested();
                total += file.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return total;
    }

    public static string HiveName(RegistryHive hive) => hive switch
    {
        RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        _ => hive.ToString()
    };

    /// <summary>
    /// La clé telle que regedit la montre : le « WOW6432Node » est transparent pour un 64 bits,
    /// la vue 32 bits de la machine s'affiche donc sous SOFTWARE\WOW6432Node.
    /// </summary>
    internal static string DisplayKey(RegistryHive hive, RegistryView view, string keyPath)
    {
        var displayPath = view == RegistryView.Registry32 && hive == RegistryHive.LocalMachine &&
                          keyPath.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase)
            ? @"SOFTWARE\WOW6432Node\" + keyPath[@"SOFTWARE\".Length..]
            : keyPath;
        return $@"{HiveName(hive)}\{displayPath}";
    }

    private static RegistryKey? Open(RegistryHive hive, RegistryView view, string path)
    {
        try
        {
            // Only the base key is disposed here. The returned subkey belongs to the caller, who
            // disposes it.
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            return baseKey.OpenSubKey(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static bool KeyExists(RegistryHive hive, RegistryView view, string path)
    {
        using var key = Open(hive, view, path);
        return key is not null;
    }

    private static bool KeyHasValues(RegistryHive hive, RegistryView view, string path)
    {
        using var key = Open(hive, view, path);
        // A key that cannot be opened or read counts as having values, so it is never proposed as
        // empty.
        try { return key is null || key.ValueCount > 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static IEnumerable<string> SafeSubKeys(RegistryHive hive, RegistryView view, string path)
    {
        using var key = Open(hive, view, path);
        try { return key?.GetSubKeyNames() ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IEnumerable<(string Name, string Value)> SafeValues(RegistryHive hive, RegistryView view, string path)
    {
        using var key = Open(hive, view, path);
        if (key is null)
            return [];

        try
        {
            return key.GetValueNames()
                .Select(n => (Name: n, Value: key.GetValue(n) as string))
                .Where(v => v.Value is not null)
                .Select(v => (v.Name, v.Value!))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static string? ReadValue(RegistryHive hive, RegistryView view, string path, string name)
    {
        using var key = Open(hive, view, path);
        try { return key?.GetValue(name) as string; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? ReadDefault(RegistryHive hive, RegistryView view, string path) =>
        ReadValue(hive, view, path, "");
}
