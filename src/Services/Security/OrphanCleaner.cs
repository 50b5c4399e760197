using Zenvorix.Services.Uninstall;

namespace Zenvorix.Services.Security;

/// <summary>
/// Supprime les entrées orphelines relevées par l'analyse de confiance (tâches, services,
/// valeurs Run et fichiers de démarrage qui lancent un programme disparu). La suppression passe
/// par <see cref="LeftoverRemover"/> : sauvegarde avant chaque suppression, service verrouillé
/// retiré du registre, un échec n'arrête pas les autres.
/// </summary>
public static class OrphanCleaner
{
    public static RemovalReport Clean(IReadOnlyList<Finding> findings)
    {
        TestSafety.Guard("OrphanCleaner.Clean");
        var items = findings
            .Where(f => f.Target is not null)
            .Select(f => ToLeftover(f.Target!))
            .ToList();
        return LeftoverRemover.Remove("Entrées orphelines", items, null);
    }

    /// <summary>Chaque cible a son propre DisplayPath : la page retrouve les échecs par lui.</summary>
    public static Leftover ToLeftover(FindingTarget target) => target.Kind switch
    {
        TargetKind.ScheduledTask => new Leftover
        {
            Kind = LeftoverKind.ScheduledTask,
            Confidence = Confidence.Safe,
            DisplayPath = Loc.F($"Tâche planifiée « {target.Id} »"),
            Reason = "Tâche qui lance un programme supprimé",
            TaskPath = target.Id,
        },
        TargetKind.Service => new Leftover
        {
            Kind = LeftoverKind.Service,
            Confidence = Confidence.Safe,
            DisplayPath = Loc.F($"Service « {target.Id} »"),
            Reason = "Service qui lance un programme supprimé",
            ServiceName = target.Id,
        },
        TargetKind.StartupValue => new Leftover
        {
            Kind = LeftoverKind.RegistryValue,
            Confidence = Confidence.Safe,
            DisplayPath = $@"{LeftoverScanner.HiveName(target.Hive)}\{target.Key} → {target.Id}",
            Reason = "Démarrage automatique d'un programme supprimé",
            Hive = target.Hive,
            View = target.View,
            KeyPath = target.Key,
            ValueName = target.Id,
        },
        _ => new Leftover
        {
            Kind = LeftoverKind.File,
            Confidence = Confidence.Safe,
            DisplayPath = target.Id,
            Reason = "Raccourci de démarrage d'un programme supprimé",
            FileSystemPath = target.Id,
        },
    };
}
