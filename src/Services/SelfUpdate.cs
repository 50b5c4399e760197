using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Zenvorix.Services;

/// <summary>La mise à jour de Zenvorix lui-même. Le fichier n'est proposé que s'il correspond à
/// l'empreinte SHA-256 annoncée par le serveur, et cette empreinte est revérifiée juste avant
/// le lancement de l'installateur.</summary>
public static class SelfUpdate
{
    public sealed record Release(string Version, string Notes, string File, string Sha256);

    private sealed class UpdateInfo
    {
        [JsonPropertyName("update")] public bool Update { get; set; }
        [JsonPropertyName("latest")] public LatestInfo? Latest { get; set; }
    }

    private sealed class LatestInfo
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
    }

    /// <summary>Adresse du service de mise à jour ; <c>ZENVORIX_TEST_UPDATE_API</c> la remplace pour les essais.</summary>
    private static string Api => Environment.GetEnvironmentVariable("ZENVORIX_TEST_UPDATE_API") is { Length: > 0 } test
        ? test
        : "https://updates.example/api";
    public const string SupportPage = "https://updates.example/zenvorix/#constellation";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly SemaphoreSlim Busy = new(1, 1);

    private static string UpdateFolder => Path.Combine(AppContext.BaseDirectory, "update");

    public static Release? Ready { get; private set; }

    /// <summary>Tentative de mise à jour faite à l'ouverture mais qui n'a pas abouti : pas de
    /// démarrage→installation→ouverture en boucle sur un poste dont le téléchargement casse.</summary>
    private static readonly TimeSpan RetryGuard = TimeSpan.FromMinutes(15);

    /// <summary>Au démarrage, la recherche est volontairement courte : Zenvorix doit s'ouvrir
    /// vite. <see cref="CheckAsync"/> peut prendre plusieurs minutes sur une liaison lente —
    /// ce temps appartient au téléchargement, pas à l'écran d'accueil.</summary>
    private static readonly TimeSpan StartupQueryTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Recherche et installation au démarrage ; tout échec de la recherche laisse
    /// Zenvorix s'ouvrir normalement.</summary>
    public static async Task<bool> UpdateAtStartupAsync(Action<string, double?> report)
    {
        report("Recherche de mise à jour…", null);
        LatestInfo? latest;
        try
        {
            // The short token limits only the query. The download gets its own, longer limit
            // below.
            using var quick = new CancellationTokenSource(StartupQueryTimeout);
            latest = await QueryAsync(quick.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                      or OperationCanceledException
                                      or System.Text.Json.JsonException)
        {
            AppLog.Info($"Recherche de mise à jour à l'ouverture impossible ({ex.Message}) : Zenvorix s'ouvre normalement.");
            return false;
        }
        if (latest is null) return false;
        // Skipping a version that was tried recently prevents an endless install-and-restart loop
        // when the install keeps failing.
        if (RecentlyAttempted(latest.Version))
        {
            AppLog.Info($"Mise à jour {latest.Version} déjà tentée il y a peu : Zenvorix s'ouvre normalement.");
            return false;
        }

        report(Loc.F($"Mise à jour vers la version {latest.Version}…"), 0);
        using var full = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var release = await CheckAsync(full.Token, new Progress<double>(p =>
            report(Loc.F($"Mise à jour vers la version {latest.Version}…"), p)));
        if (release is null) return false;

        report("Installation de la mise à jour…", 1.0);
        // The attempt is recorded before the installer starts, because a successful launch ends up
        // closing this app.
        RememberAttempt(release.Version);
        return Install(relaunch: true);
    }

    private static bool RecentlyAttempted(string version)
    {
        try
        {
            var marker = File.Exists(AttemptFile) ? File.ReadAllText(AttemptFile).Split('|') : [];
            // The marker has the form "version|UTC ticks". Any other form, or a different version,
            // counts as not attempted.
            return marker.Length == 2 && marker[0] == version
                                      && long.TryParse(marker[1], out var ticks)
                                      && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < RetryGuard;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void RememberAttempt(string version)
    {
        try
        {
            Directory.CreateDirectory(LocalData.Root);
            File.WriteAllText(AttemptFile, $"{version}|{DateTime.UtcNow.Ticks}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string AttemptFile => Path.Combine(LocalData.Root, "update-attempt.txt");

    /// <summary>Version en cours : celle de l'assembly, pas d'une constante qu'on oublierait
    /// d'ajuster. <c>ZENVORIX_TEST_VERSION</c> la remplace pour les essais.</summary>
    public static string CurrentVersion { get; } = Environment.GetEnvironmentVariable("ZENVORIX_TEST_VERSION") is { Length: > 0 } v
        ? v
        : System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } av
            ? $"{av.Major}.{av.Minor}.{av.Build}"
            : "0.0.0";

    private static async Task<LatestInfo?> QueryAsync(CancellationToken cancel)
    {
        var request = $"{Api}/update?app=zenvorix&platform=windows&version={Uri.EscapeDataString(CurrentVersion)}";
        var data = await Http.GetFromJsonAsync<UpdateInfo>(request, cancel);
        var latest = data?.Latest;
        // Only a 64-character fingerprint is accepted, which is the length of a hex SHA-256 value.
        // This lets CheckAsync rely on Sha256 being present.
        if (data is not { Update: true } || latest is null || latest.Sha256 is not { Length: 64 })
            return null;
        // A download URL that is not HTTPS makes the whole offer be ignored.
        return Uri.TryCreate(latest.Url, UriKind.Absolute, out var link) && link.Scheme == Uri.UriSchemeHttps ? latest : null;
    }

    /// <summary>Cherche, télécharge et vérifie. Aucun fichier n'est exécuté.</summary>
    public static async Task<Release?> CheckAsync(CancellationToken cancel = default, IProgress<double>? progress = null)
    {
        // Once a verified file is ready, later calls reuse it instead of downloading again.
        if (Ready is not null) return Ready;
        // The zero wait means a concurrent call returns null right away instead of queuing a
        // second download.
        if (!await Busy.WaitAsync(0, cancel)) return null;
        try
        {
            var latest = await QueryAsync(cancel);
            if (latest is null) return null;
            var expected = latest.Sha256!;

            var url = new Uri(latest.Url);
            var dir = UpdateFolder;
            Directory.CreateDirectory(dir);
            // Earlier downloads and leftover partial files are removed so the folder only ever
            // holds one installer.
            foreach (var old in Directory.EnumerateFiles(dir)) File.Delete(old);
            // Un chemin issu de la réponse du serveur ne doit pas pouvoir sortir du dossier :
            // jamais de séparateur ni de caractère d'espace dans le nom.
            var safeVersion = new string(latest.Version.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.').ToArray());
            var file = Path.Combine(dir, $"Zenvorix-Setup-{safeVersion}.exe");

            // The download is written to a ".part" file. It only gets the final name after the
            // fingerprint matches, so an unchecked file never sits at the installer path.
            var part = file + ".part";
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                // Aucune redirection ne doit sortir du canal chiffré.
                if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps) return null;
                // If the server sends no length, progress is never reported, but the download
                // still completes.
                var total = response.Content.Headers.ContentLength ?? 0L;
                await using var input = await response.Content.ReadAsStreamAsync(cancel);
                await using var output = File.Create(part);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancel)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }

            if (!HasFingerprint(part, expected))
            {
                File.Delete(part);
                AppLog.Error("Mise à jour de Zenvorix", new InvalidDataException("Empreinte invalide : fichier refusé."));
                return null;
            }

            // The move replaces any file left at the final name.
            File.Move(part, file, overwrite: true);
            Ready = new Release(latest.Version, latest.Notes ?? "", file, expected);
            AppLog.Info($"Mise à jour de Zenvorix {latest.Version} téléchargée et vérifiée.");
            return Ready;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                      or IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException or UriFormatException)
        {
            AppLog.Info($"Recherche de mise à jour de Zenvorix impossible : {ex.Message}");
            return null;
        }
        finally { Busy.Release(); }
    }

    /// <summary>Lance l'installateur téléchargé après avoir revérifié son empreinte.
    ///
    /// Garde de test : <c>ZENVORIX_TEST_NO_INSTALL=&lt;fichier&gt;</c> court-circuite le
    /// lancement de l'installateur et écrit la preuve en clair à cet emplacement.</summary>
    public static bool Install(bool relaunch)
    {
        // Runs before anything else, so the guard applies to every call.
        TestSafety.Guard("SelfUpdate.Install");
        var release = Ready;
        // A Ready release whose file has vanished is treated as nothing to install.
        if (release is null || !File.Exists(release.File)) return false;
        try
        {
            // Le fichier lancé doit être celui qui a été vérifié : il a pu être remplacé depuis.
            if (!HasFingerprint(release.File, release.Sha256))
            {
                // Clearing Ready forces the next CheckAsync to download and verify again.
                Ready = null;
                File.Delete(release.File);
                AppLog.Error("Installation de la mise à jour de Zenvorix", new InvalidDataException("Le fichier a changé depuis sa vérification : installation annulée."));
                return false;
            }
            if (Environment.GetEnvironmentVariable("ZENVORIX_TEST_NO_INSTALL") is { Length: > 0 } dry)
            {
                File.WriteAllText(dry, $"installateur prêt et vérifié : {release.File} ({new FileInfo(release.File).Length} octets, version {release.Version}, relance={relaunch})");
                // Ready is cleared the same way as after a real launch, so a dry run behaves like
                // one.
                Ready = null;
                return true;
            }
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" + (relaunch ? " /RELAUNCH" : "");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(release.File, args)
            {
                UseShellExecute = true
            });
            // Ready is cleared only after Process.Start returns. If the launch throws, the
            // verified release stays available.
            Ready = null;
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                      or IOException or UnauthorizedAccessException)
        { AppLog.Error("Installation de la mise à jour de Zenvorix", ex); return false; }
    }

    private static bool HasFingerprint(string file, string expected)
    {
        using var stream = File.OpenRead(file);
        // The comparison ignores case, so the server may send the fingerprint in upper- or
        // lowercase hex.
        return string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), expected,
            StringComparison.OrdinalIgnoreCase);
    }
}
