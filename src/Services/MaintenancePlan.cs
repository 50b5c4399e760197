namespace Zenvorix.Services;

/// <summary>
/// Le plan de maintenance, dans l'ordre où il doit se faire.
///
/// L'ORDRE COMPTE. Le point de restauration vient en premier, et on nettoie avant
/// d'optimiser pour que le disque C: soit optimisé une fois le ménage terminé.
///
/// Chaque étape envoie vers l'outil qui la fait vraiment : deux chemins pour une
/// même action finissent toujours par en oublier un.
/// </summary>
public static class MaintenancePlan
{
    /// <summary>
    /// Not a step action: it stores when the restore step was last reset, and shares the dictionary
    /// with the action dates.
    /// </summary>
    private const string RestoreResetKey = "restore-reset";

    public static IReadOnlyList<Step> Steps { get; } =
    [
        new("restore", "Point de restauration", "\uE777",
            "En premier : un filet de sécurité pour revenir en arrière si une étape pose problème.",
            "Tools", "maintenance", ["restore"]),

        new("drivers", "Mise à jour des pilotes", "\uE772",
            "Des pilotes à jour, proposés par Windows Update : stabilité et performances du matériel.",
            "Updates", "drivers", ["drivers"]),

        new("clean", "Nettoyage PC et registre", "\uE74D",
            "Supprime les fichiers inutiles, puis les traces des logiciels déjà désinstallés dans le registre.",
            "Cleaner", null, ["clean-files", "clean-registry"]),

        new("components", "Composants Windows", "\uE7B8",
            "Libère l'espace occupé par les anciennes versions des mises à jour de Windows.",
            "Tools", "maintenance", ["components"]),

        new("security", "Analyse Zenvorix", "\uEA18",
            "Vérifie que rien de suspect ne se lance sur votre PC.",
            "Security", "scan", ["security"]),

        new("memory", "Mémoire", "\uEEA0",
            "Vide le cache mémoire pour rendre de la mémoire disponible tout de suite.",
            "Memory", null, ["memory"]),

        new("optimize", "Optimiser le disque C:", "\uEDA2",
            "En dernier : le disque système est optimisé une fois tout le ménage terminé.",
            "Tools", "maintenance", ["optimize"]),
    ];

    /// <summary>
    /// Une étape est <em>validée</em> si toutes ses actions requises ont été faites
    /// récemment.
    /// </summary>
    public sealed record Step(
        string Id, string Title, string Glyph, string Why,
        string Target, string? Parameter, string[] Requires);

    /// <summary>L'étape en cours : elle est validée dès que sa dernière action requise est faite.</summary>
    public static Step? ActiveStep { get; set; }

    /// <summary>La dernière étape validée, et quand.</summary>
    public static (Step Step, DateTime When)? LastValidated { get; private set; }
    /// <summary>
    /// Raised only from Record, and only for ActiveStep; MarkDone never raises it.
    /// </summary>
    public static event EventHandler<Step>? StepValidated;

    public static event EventHandler? Changed;

    /// <summary>Combien des actions requises ont été faites récemment.</summary>
    public static int DoneActions(Step step) => step.Requires.Count(a => ActionDoneAt(a) is not null);

    /// <summary>
    /// Poussé par le shell : le dernier point de restauration connu de Windows.
    /// </summary>
    public static DateTime? LatestRestorePoint { get; set; }

    /// <summary>Appelé depuis chaque action qui se termine avec succès.</summary>
    public static void Record(string action)
    {
        // DateTime.Now is local time; all comparisons below use local time too.
        AppSettings.Current.MaintenanceDone[action] = DateTime.Now;
        AppSettings.Current.Save();
        Changed?.Invoke(null, EventArgs.Empty);

        // Requires.Contains ensures an unrelated action cannot validate the active step, even when
        // its other actions are already fresh.
        if (ActiveStep is { } step && step.Requires.Contains(action) && DoneAt(step) is not null)
        {
            // Cleared before raising the event, so a handler can set a new active step.
            ActiveStep = null;
            LastValidated = (step, DateTime.Now);
            StepValidated?.Invoke(null, step);
        }
    }

    /// <summary>
    /// Remet l'étape à faire. Pour la restauration, un point antérieur à la remise
    /// ne compte plus.
    /// </summary>
    public static void Reset(Step step)
    {
        foreach (var action in step.Requires)
        {
            AppSettings.Current.MaintenanceDone.Remove(action);
        }
        // Removing the entry alone would not be enough: a Windows restore point would still count,
        // so the reset time is kept.
        if (step.Id == "restore")
        {
            AppSettings.Current.MaintenanceDone[RestoreResetKey] = DateTime.Now;
        }
        AppSettings.Current.Save();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Valide l'étape entière d'un coup — « Tout nettoyer » couvre les fichiers et
    /// le registre, il n'y a pas à relancer la page suivante pour terminer.
    /// </summary>
    public static void MarkDone(Step step)
    {
        foreach (var action in step.Requires)
        {
            AppSettings.Current.MaintenanceDone[action] = DateTime.Now;
        }
        AppSettings.Current.Save();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// La moins récente des actions requises — c'est elle qui fixe la date.
    /// Une action manquante ou périmée ramène l'étape à zéro.
    /// </summary>
    public static DateTime? DoneAt(Step step)
    {
        DateTime? oldest = null;
        foreach (var action in step.Requires)
        {
            if (ActionDoneAt(action) is not { } when)
            {
                return null;
            }
            // With actions done on day 1 and day 20, the step dates from day 1 and expires 30 days
            // after it.
            oldest = oldest is { } o && o < when ? o : when;
        }
        // A step with no required actions returns null, so it is never validated.
        return oldest;
    }

    /// <summary>
    /// La date de l'action si elle est encore valable. Pour la restauration, un
    /// point plus récent connu de Windows compte aussi, s'il suit la dernière remise.
    /// </summary>
    private static DateTime? ActionDoneAt(string action)
    {
        DateTime? done = AppSettings.Current.MaintenanceDone.TryGetValue(action, out var when)
            ? when : null;
        // With no reset recorded this is DateTime.MinValue, so any known restore point passes.
        var resetAt = AppSettings.Current.MaintenanceDone.GetValueOrDefault(RestoreResetKey);
        // A Windows point counts only if it is newer than the last reset and than the recorded
        // date.
        if (action == "restore" && LatestRestorePoint is { } latest && latest > resetAt
            && (done is not { } recorded || latest > recorded))
        {
            done = latest;
        }

        // An action done exactly 30 days ago is already expired.
        if (done is not { } at || DateTime.Now - at >= Validity)
        {
            return null; // périmée : l'étape doit se faire à nouveau
        }
        return at;
    }

    /// <summary>Au-delà, l'étape est à refaire : une maintenance d'il y a plus d'un mois ne dit plus rien du PC d'aujourd'hui.</summary>
    public static readonly TimeSpan Validity = TimeSpan.FromDays(30);
}
