using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Recherche, sur toute la machine, les traces de registre des programmes déjà désinstallés :
/// les entrées de l'index de références dont toutes les cibles ont disparu du disque, et ce qui
/// en dépend. Rien n'est supprimé ici.
/// </summary>
public static class RegistryLeftoverScanner
{
    private static readonly string WindowsDir =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + '\\';

    private static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static readonly string ProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    public static IReadOnlyList<Leftover> Scan(CancellationToken ct = default)
    {
        var index = ReferenceIndex.Build(ct);
        ct.ThrowIfCancellationRequested();

        var results = new List<Leftover>();
        // Les entrées dont toutes les cibles ont disparu.
        var dead = index.Entries.Where(e => e.Targets.Count > 0 && e.Targets.All(IsMissing)).ToList();
        // Jetons des entrées encore vivantes : un nom partagé par une entrée valide (la même
        // ProgID sous HKCU et HKLM, par exemple) ne rend jamais ses dépendances orphelines.
        var liveTokens = index.Entries.Except(dead)
            .Where(e => e.Token is not null)
            .Select(e => e.Token!)
            .ToHashSet(StringComparer.Ordinal);
        var deadTokens = new Dictionary<string, Confidence>(StringComparer.Ordinal);
        var deadKeys = new List<(string Token, Confidence Confidence)>();

        foreach (var entry in dead)
        {
            ct.ThrowIfCancellationRequested();
            // Une entrée que l'index ne tient pas pour sûre (une déclaration de composant
            // rattachée à un dossier) reste à vérifier.
            var confidence = entry.Certain ? Confidence.Safe : Confidence.Review;
            var reason = Loc.T(entry.Reason) + Loc.F($" — cible introuvable : {entry.Targets[0]}");
            if (!Add(results, entry.Kind, entry.Hive, entry.View, entry.KeyPath, entry.ValueName, confidence, reason))
                continue;

            if (entry.Token is not null && !liveTokens.Contains(entry.Token))
                deadTokens[entry.Token] = confidence;
            if (entry.Kind == LeftoverKind.RegistryKey)
                deadKeys.Add((ReferenceIndex.KeyToken(entry.KeyPath), confidence));
        }

        // Ce qui désigne une entrée orpheline (proposition « Ouvrir avec », extension du clic
        // droit, état de démarrage…) reste pendu une fois l'entrée retirée.
        foreach (var dependent in index.Dependents)
        {
            var keyIndex = deadKeys.FindIndex(k => dependent.Token == k.Token
                                              || dependent.Token.StartsWith(k.Token + @"\", StringComparison.Ordinal));
            Confidence confidence;
            if (deadTokens.TryGetValue(dependent.Token, out var shared))
                confidence = shared;
            else if (keyIndex >= 0)
                confidence = deadKeys[keyIndex].Confidence;
            else
                continue;

            Add(results, dependent.Kind, dependent.Hive, dependent.View, dependent.KeyPath, dependent.ValueName,
                confidence, dependent.Reason);
        }

        // La même clé peut venir de plusieurs entrées : elle n'est proposée qu'une fois.
        return results
            .DistinctBy(r => (r.Kind, r.DisplayPath.ToLowerInvariant()))
            .OrderBy(r => r.Confidence)
            .ThenBy(r => r.Kind)
            .ThenBy(r => r.DisplayPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Vrai seulement si la cible a disparu à coup sûr : une cible inconnue (vide), sur un lecteur
    /// absent ou dans le dossier de Windows (redirections 32 bits) n'est jamais tenue pour absente.
    /// </summary>
    private static bool IsMissing(string target)
    {
        if (target.Length == 0 || target.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase))
            return false;
        if (Path.GetPathRoot(target) is not { } root || !Directory.Exists(root))
            return false;

        // Les noms du cache de l'Explorateur sont « <exe>.FriendlyAppName » : le chemin sans sa
        // dernière extension compte aussi.
        if (Exists(target) || Exists(Path.ChangeExtension(target, null)))
            return false;

        // Un installeur 32 bits écrit « %ProgramFiles% » pour Program Files (x86).
        return !(ProgramFiles.Length > 0 && ProgramFilesX86.Length > 0
                 && target.StartsWith(ProgramFiles + '\\', StringComparison.OrdinalIgnoreCase)
                 && Exists(ProgramFilesX86 + target[ProgramFiles.Length..]));

        static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>
    /// Ajoute la ligne ; une clé que PathSafety protège n'est jamais proposée (renvoie false).
    /// </summary>
    private static bool Add(List<Leftover> results, LeftoverKind kind, RegistryHive hive, RegistryView view,
        string keyPath, string? valueName, Confidence confidence, string reason)
    {
        if (kind == LeftoverKind.RegistryKey && !PathSafety.IsDeletableRegistryKey(hive, keyPath))
            return false;

        results.Add(new Leftover
        {
            Kind = kind,
            Confidence = confidence,
            DisplayPath = LeftoverScanner.DisplayKey(hive, view, keyPath) + (valueName is null ? "" : " → " + valueName),
            Reason = reason,
            Hive = hive,
            View = view,
            KeyPath = keyPath,
            ValueName = valueName
        });
        return true;
    }
}
