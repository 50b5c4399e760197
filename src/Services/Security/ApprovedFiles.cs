using System.IO;
using System.Text.Json;
using Zenvorix.Helpers;

namespace Zenvorix.Services.Security;

/// <summary>
/// Programmes que l'utilisateur a explicitement approuvés pour un démarrage
/// automatique : si un lanceur légitime est signalé, on le note et on n'en
/// fait plus mention.
///
/// Les empreintes sont enregistrées PAR CHEMIN ET PAR CONTENU : si un jour
/// le programme est remplacé (mise à jour comprise), l'empreinte ne
/// correspond plus et le signalement revient — une vérification ancienne ne
/// peut jamais valoir pour une version inconnue.
/// </summary>
public static class ApprovedFiles
{
    private static readonly string StorePath = Path.Combine(LocalData.Root, "approved.json");
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _approved;

    private static Dictionary<string, string> Approved
    {
        get
        {
            // Loaded once and cached until Forget; callers reach it only while holding Gate.
            if (_approved is not null) return _approved;
            try
            {
                // A literal "null" file deserializes to null and becomes an empty set, as does an
                // unreadable or corrupt file.
                _approved = File.Exists(StorePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorePath))
                      ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _approved = new Dictionary<string, string>();
            }
            // Copied with a case-insensitive comparer because Windows paths differ only in case
            // between sources; deserialization alone would compare exactly.
            _approved = new Dictionary<string, string>(_approved, StringComparer.OrdinalIgnoreCase);
            return _approved;
        }
    }

    /// <summary>
    /// Oublie le fichier lu : à appeler quand il a pu changer (restauration
    /// de Windows), sinon l'analyse suivante croirait voir les approbations
    /// d'avant.
    /// </summary>
    public static void Forget()
    {
        lock (Gate) _approved = null;
    }

    /// <summary>
    /// Vrai si ce fichier, dans cet état exact, a été approuvé : ni son
    /// chemin, ni son contenu ne doivent avoir changé depuis.
    /// </summary>
    public static bool IsApproved(string path)
    {
        lock (Gate)
            return Approved.TryGetValue(path, out var hash) && Sha256(path) == hash;
    }

    /// <summary>Enregistre l'approbation pour la version actuelle du fichier.</summary>
    public static bool Approve(string path)
    {
        TestSafety.Guard("ApprovedFiles.Approve");
        // Hashed before taking the lock to keep file I/O on a possibly large program out of the
        // critical section.
        var hash = Sha256(path);
        if (hash is null) return false;

        lock (Gate)
        {
            // The in-memory entry stays even if saving fails, so the approval lasts for this
            // session but not across restarts.
            Approved[path] = hash;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath,
                    JsonSerializer.Serialize(Approved, new JsonSerializerOptions { WriteIndented = true }));
                AppLog.Info($"Programme approuvé par l'utilisateur : {path}");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("Enregistrement des programmes approuvés", ex);
                return false;
            }
        }
    }

    public static string? Sha256(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Uppercase hexadecimal, 64 characters; compared with stored hashes by exact string
            // equality.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
