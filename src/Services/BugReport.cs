using System.Net.Http.Json;

namespace Zenvorix.Services;

/// <summary>
/// Le formulaire « Signaler un bug » / « Proposer une idée » des réglages : envoie à vendor.example
/// le message, le contact, le journal s'il est joint, la nature (bug ou idée), la version de
/// Zenvorix et celle de Windows. Rien d'autre.
/// </summary>
public static class BugReport
{
    /// <summary>Adresse du service de signalement ; <c>ZENVORIX_TEST_REPORT_API</c> la remplace pour les essais.</summary>
    private static string Api => Environment.GetEnvironmentVariable("ZENVORIX_TEST_REPORT_API") is { Length: > 0 } test
        ? test
        : "https://vendor.example/api";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Le texte du journal de Zenvorix, tel qu'il serait joint ; "" s'il n'y en a pas.</summary>
    public static string ReadLog()
    {
        try
        {
            // Lecture partagée : AppLog peut écrire dans le fichier au même moment.
            using var stream = new FileStream(AppLog.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Envoie le signalement ou l'idée. Renvoie null une fois envoyé, sinon un message en
    /// français prêt à afficher.</summary>
    public static async Task<string?> SendAsync(string message, string contact, string? log, bool idea)
    {
        message = message.Trim();
        if (message.Length == 0)
            return idea ? "Décrivez votre idée avant de l'envoyer." : "Décrivez ce qui s'est passé avant d'envoyer.";
        try
        {
            using var response = await Http.PostAsJsonAsync(Api + "/report", new
            {
                message,
                contact = contact.Trim(),
                log,
                idea,
                version = SelfUpdate.CurrentVersion,
                windows = Environment.OSVersion.VersionString
            });
            if (!response.IsSuccessStatusCode) return "L'envoi a échoué. Réessayez dans un instant.";
            AppLog.Info(idea ? "Idée envoyée." : "Signalement de bug envoyé.");
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Impossible de joindre vendor.example. Vérifiez votre connexion Internet.";
        }
    }
}
