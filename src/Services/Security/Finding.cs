using Microsoft.Win32;

namespace Zenvorix.Services.Security;

/// <summary>
/// Un point relevé par l'analyse de confiance ou par la vérification de la navigation.
/// </summary>
/// <param name="Path">Fichier concerné, quand il y en a un (même supprimé).</param>
/// <param name="Target">Entrée qui lance le programme : ce que le nettoyage supprimerait.</param>
/// <param name="HasFix">Posé seulement quand le programme lancé a disparu : l'entrée peut être nettoyée.</param>
/// <param name="Reviewable">Posé seulement pour un programme non signé : l'utilisateur peut l'approuver.</param>
public sealed record Finding(
    string Category,
    string Title,
    string Detail,
    FindingSeverity Severity,
    string? Path,
    FindingTarget? Target = null,
    bool HasFix = false,
    bool Reviewable = false)
{
    /// <summary>Entrée orpheline : elle lance un programme qui n'existe plus.</summary>
    public bool IsOrphan => HasFix;

    /// <summary>Programme sans signature numérique : son éditeur ne peut pas être vérifié.</summary>
    public bool IsUnsigned => Reviewable;
}

/// <summary>
/// L'entrée de démarrage, le service ou la tâche qui lance le programme d'un constat.
/// </summary>
/// <param name="Id">Nom de la valeur Run, chemin du fichier de démarrage, nom du service ou chemin de la tâche.</param>
/// <param name="Hive">Ruche et vue de la valeur Run ; sans objet pour les autres sortes.</param>
/// <param name="Key">Clé qui contient la valeur Run ; null pour les autres sortes.</param>
public sealed record FindingTarget(TargetKind Kind, string Id, RegistryHive Hive, RegistryView View, string? Key);
