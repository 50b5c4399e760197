using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvorix.Services;

/// <summary>
/// Réglages de l'application, enregistrés en JSON sous <see cref="LocalData.Root"/>.
/// Le chargement ne passe pas par Loc : Loc lit <see cref="Language"/> à son initialisation.
/// </summary>
public sealed class AppSettings
{
    private static readonly Lock Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(LocalData.Root, "reglages.json");

    /// <summary>Réglages en cours, lus une fois au premier accès.</summary>
    public static AppSettings Current { get; } = Load();

    /// <summary>Langue choisie ("fr" ou "en") ; null suit la langue de Windows.</summary>
    public string? Language { get; set; }

    /// <summary>Cherche une nouvelle version de Zenvorix au démarrage.</summary>
    public bool CheckAppUpdates { get; set; } = true;

    /// <summary>Étapes d'entretien faites, et quand.</summary>
    public Dictionary<string, DateTime> MaintenanceDone { get; set; } = new();

    /// <summary>Mises à jour de logiciels masquées : identifiant → version ignorée.</summary>
    public Dictionary<string, string> IgnoredUpdates { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Entrées de démarrage que l'utilisatrice a désactivées elle-même.</summary>
    public List<string> StartupDisabledByUser { get; set; } = [];

    /// <summary>Surveillance de la mémoire.</summary>
    public MemoryWatchSettings MemoryWatch { get; set; } = new();

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Fichier illisible ou abîmé : on repart des valeurs par défaut.
            AppLog.Error("Lecture des réglages", ex);
        }
        return new();
    }

    /// <summary>Enregistre les réglages ; une erreur d'écriture est journalisée, jamais levée.</summary>
    public void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(LocalData.Root);
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("Enregistrement des réglages", ex);
            }
        }
    }

    /// <summary>Remet tous les réglages en mémoire à leurs valeurs par défaut.</summary>
    public void ResetToDefaults()
    {
        AppSettings defaults = new();
        Language = defaults.Language;
        CheckAppUpdates = defaults.CheckAppUpdates;
        MaintenanceDone = defaults.MaintenanceDone;
        IgnoredUpdates = defaults.IgnoredUpdates;
        StartupDisabledByUser = defaults.StartupDisabledByUser;
        MemoryWatch = defaults.MemoryWatch;
    }
}

/// <summary>Réglages de la surveillance de la mémoire.</summary>
public sealed class MemoryWatchSettings
{
    public bool Enabled { get; set; }

    /// <summary>Seuil d'utilisation de la mémoire, en pourcentage (50 à 95 sur la page).</summary>
    public int Threshold { get; set; } = 85;

    public MemoryWatchAction Action { get; set; } = MemoryWatchAction.PurgeCache;

    public MemoryWatchMode Mode { get; set; } = MemoryWatchMode.Propose;
}
