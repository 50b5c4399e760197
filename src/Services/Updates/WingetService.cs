using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvorix.Services.Tools;

namespace Zenvorix.Services.Updates;

/// <summary>Issue d'une mise à jour winget. LogPath n'est rempli qu'en cas d'échec.</summary>
public sealed record WingetUpgradeResult(bool Success, string Message, string? LogPath, bool FilesInUse, bool RebootRequired);

/// <summary>
/// Mises à jour des logiciels par winget, le gestionnaire de paquets de Windows : liste des
/// mises à jour (lecture de son tableau), mise à jour silencieuse, réglage de sa télémétrie.
/// </summary>
public static class WingetService
{
    // Codes de sortie de winget (HRESULT).
    private const uint NoApplicationsFound = 0x8A150014;
    private const uint UpdateNotApplicable = 0x8A15002B;
    private const uint PackageInUse = 0x8A150101;
    private const uint InstallInProgress = 0x8A150102;
    private const uint FileInUse = 0x8A150103;
    private const uint DiskFull = 0x8A150105;
    private const uint NoNetwork = 0x8A150107;
    private const uint RebootRequiredToFinish = 0x8A150109;
    private const uint RebootRequiredForInstall = 0x8A15010A;
    private const uint RebootInitiated = 0x8A15010B;
    private const uint CancelledByUser = 0x8A15010C;
    private const uint PackageInUseByApplication = 0x8A150111;
    private const uint UpgradeNotSupported = 0x8A150114;

    private static readonly JsonDocumentOptions Lenient = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>L'alias d'exécution de winget ; sinon (autre compte en administrateur), le PATH.</summary>
    private static string WingetPath
    {
        get
        {
            var alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps", "winget.exe");
            return File.Exists(alias) ? alias : "winget.exe";
        }
    }

    /// <summary>settings.json de winget : celui du paquet App Installer, sinon celui de la version hors paquet.</summary>
    private static string SettingsPath
    {
        get
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var packaged = Path.Combine(local, "Packages", "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe", "LocalState");
            return Directory.Exists(packaged)
                ? Path.Combine(packaged, "settings.json")
                : Path.Combine(local, "Microsoft", "WinGet", "Settings", "settings.json");
        }
    }

    public static bool IsTelemetryDisabled()
    {
        try
        {
            var path = SettingsPath;
            return File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path), documentOptions: Lenient)?["telemetry"]?["disable"]?.GetValue<bool>() == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Réglages illisibles : la télémétrie est réputée active.
            return false;
        }
    }

    /// <summary>Écrit <c>"telemetry": { "disable": true }</c> dans les réglages de winget (les
    /// commentaires du fichier ne sont pas conservés).</summary>
    public static bool DisableTelemetry()
    {
        TestSafety.Guard("WingetService.DisableTelemetry");
        var path = SettingsPath;
        try
        {
            var root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path), documentOptions: Lenient) as JsonObject ?? []
                : [];
            if (root["telemetry"] is not JsonObject telemetry) root["telemetry"] = telemetry = [];
            telemetry["disable"] = true;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            AppLog.Info("Télémétrie de winget désactivée : " + path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("Désactivation de la télémétrie de winget", ex);
            return false;
        }
    }

    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            return (await RunAsync("--version", null, CancellationToken.None)).ExitCode == 0;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // winget absent (App Installer non installé) : le lancement échoue.
            return false;
        }
    }

    /// <summary>Les mises à jour que winget propose, y compris celles dont la version installée est inconnue.</summary>
    public static async Task<IReadOnlyList<SoftwareUpdate>> ScanAsync(CancellationToken ct)
    {
        var (code, text) = await RunAsync("upgrade --include-unknown --accept-source-agreements", null, ct);
        var updates = ParseUpgradeTable(text);
        // « Aucune mise à jour » sort sans tableau mais sans erreur ; un autre code sans tableau est un échec.
        if (updates.Count == 0 && code != 0 && unchecked((uint)code) != NoApplicationsFound)
            throw new InvalidOperationException(Loc.F($"winget a échoué (code 0x{code:X8}). {ToolRunner.LastLine(text)}"));
        return updates;
    }

    /// <summary>Met à jour un paquet en silence, avec un journal winget gardé en cas d'échec.</summary>
    public static async Task<WingetUpgradeResult> UpgradeAsync(SoftwareUpdate update, IProgress<string>? progress, CancellationToken ct)
    {
        TestSafety.Guard("WingetService.UpgradeAsync");
        // Un identifiant coupé (« … ») ne peut pas viser exactement : winget le cherche alors par son début.
        var cut = update.Id.EndsWith('…');
        var id = update.Id.TrimEnd('…');
        var log = Path.Combine(AppLog.Folder, "winget",
            $"{string.Concat(id.Split(Path.GetInvalidFileNameChars()))}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);

        var arguments = $"upgrade --id \"{id}\"{(cut ? "" : " --exact")}"
            + (update.Source.Length > 0 ? $" --source \"{update.Source}\"" : "")
            + $" --include-unknown --silent --accept-package-agreements --accept-source-agreements --log \"{log}\"";
        var (code, text) = await RunAsync(arguments, progress, ct);
        var result = unchecked((uint)code);
        AppLog.Info($"Mise à jour winget {update.Id} : code 0x{result:X8}");

        var success = result is 0 or RebootRequiredToFinish or RebootInitiated;
        var message = result switch
        {
            0 => "Mis à jour.",
            RebootRequiredToFinish or RebootInitiated => "Mis à jour : redémarrez le PC pour terminer.",
            RebootRequiredForInstall => "Windows doit redémarrer avant cette mise à jour : redémarrez, puis relancez-la.",
            PackageInUse or FileInUse or PackageInUseByApplication => "Le logiciel est ouvert : fermez-le, puis relancez la mise à jour.",
            InstallInProgress => "Une autre installation est en cours : réessayez dans quelques minutes.",
            DiskFull => "Espace disque insuffisant : libérez de la place, puis réessayez.",
            NoNetwork => "L'installeur a besoin d'Internet : vérifiez la connexion, puis réessayez.",
            CancelledByUser => "Mise à jour annulée.",
            UpdateNotApplicable => "Aucune version adaptée à ce PC n'est encore proposée : réessayez plus tard.",
            UpgradeNotSupported => "Ce logiciel ne se met pas à jour par winget : passez par son propre outil de mise à jour.",
            _ => Loc.F($"Échec de la mise à jour (code 0x{result:X8}). {ToolRunner.LastLine(text)}"),
        };
        return new WingetUpgradeResult(success, message, success || !File.Exists(log) ? null : log,
            result is PackageInUse or FileInUse or PackageInUseByApplication,
            result is RebootRequiredToFinish or RebootRequiredForInstall or RebootInitiated);
    }

    /// <summary>Lance winget (sortie en UTF-8) ; chaque ligne affichée part dans <paramref name="progress"/>.</summary>
    private static async Task<(int ExitCode, string Text)> RunAsync(string arguments, IProgress<string>? progress, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(WingetPath, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        AppLog.Info($"winget {arguments}");
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Impossible de lancer winget.");
        // Une question posée par winget reçoit la fin de l'entrée au lieu d'attendre.
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);

        var text = new StringBuilder();
        var line = new StringBuilder();
        var buffer = new char[1024];
        try
        {
            int read;
            while ((read = await process.StandardOutput.ReadAsync(buffer, ct)) > 0)
            {
                text.Append(buffer, 0, read);
                foreach (var c in buffer.AsSpan(0, read))
                {
                    if (c is not ('\r' or '\n')) { line.Append(c); continue; }
                    // Les images du sablier (un seul caractère) ne sont pas des états.
                    var status = line.ToString().Trim();
                    if (status.Length > 1 && status.Any(char.IsLetter)) progress?.Report(status);
                    line.Clear();
                }
            }
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        text.Append(await errors);
        return (process.ExitCode, text.ToString());
    }

    /// <summary>
    /// Lit les tableaux de <c>winget upgrade</c> : les colonnes (nom, identifiant, version,
    /// disponible, source) se découpent aux positions des mots de l'en-tête, quelle que soit la
    /// langue. Le tableau annoncé après le premier, ou annoncé par une phrase qui finit par « : »,
    /// liste les paquets à mettre à jour en les nommant (cible explicite). Les noms et identifiants
    /// trop longs arrivent coupés par « … ».
    /// </summary>
    internal static IReadOnlyList<SoftwareUpdate> ParseUpgradeTable(string output)
    {
        // Ce qui se réécrit sur place (sablier, barres de progression) ne garde que sa dernière version.
        var lines = output.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Select(l => l[(l.LastIndexOf('\r') + 1)..].TrimEnd())
            .ToList();

        var updates = new List<SoftwareUpdate>();
        var tables = 0;
        for (var i = 1; i < lines.Count; i++)
        {
            if (lines[i].Length < 10 || lines[i].Any(c => c != '-')) continue;
            var starts = ColumnStarts(lines[i - 1]);
            if (starts.Count is < 4 or > 5) continue;

            var announced = lines.Take(i - 1).LastOrDefault(l => l.Trim().Length > 0)?.EndsWith(':') == true;
            var explicitTarget = tables++ > 0 || announced;
            while (i + 1 < lines.Count && ReadRow(lines[i + 1], starts, explicitTarget) is { } update)
            {
                updates.Add(update);
                i++;
            }
        }
        return updates;
    }

    private static List<int> ColumnStarts(string header)
    {
        var starts = new List<int>();
        for (var k = 0; k < header.Length; k++)
            if (header[k] != ' ' && (k == 0 || header[k - 1] == ' ')) starts.Add(k);
        return starts;
    }

    /// <summary>Une ligne du tableau, ou null pour ce qui n'en est pas une (le décompte qui suit le
    /// tableau, une ligne vide) : chaque colonne doit commencer après un espace. Une colonne qui
    /// commence après la fin de la ligne est une cellule vide.</summary>
    private static SoftwareUpdate? ReadRow(string line, List<int> starts, bool explicitTarget)
    {
        if (line.Length <= starts[3] || starts.Skip(1).Any(s => s <= line.Length && line[s - 1] != ' ')) return null;
        string Cell(int c) => starts[c] >= line.Length ? ""
            : (c + 1 < starts.Count ? line[starts[c]..Math.Min(starts[c + 1], line.Length)] : line[starts[c]..]).Trim();

        var (name, id, version, available) = (Cell(0), Cell(1), Cell(2), Cell(3));
        if (name.Length == 0 || id.Length == 0 || id.Any(char.IsWhiteSpace) || version.Length == 0 || available.Length == 0)
            return null;
        return new SoftwareUpdate(name, id, version, available, starts.Count > 4 ? Cell(4) : "", explicitTarget);
    }
}
