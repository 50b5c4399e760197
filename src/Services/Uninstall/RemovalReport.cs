namespace Zenvorix.Services.Uninstall;

/// <summary>Compte rendu d’une opération de suppression.</summary>
public sealed record RemovalReport(
    string BackupFolder,
    IReadOnlyList<RemovalOutcome> Outcomes)
{
    /// <summary>
    /// Each outcome counts as exactly one of these two, so Succeeded + Failed always equals
    /// Outcomes.Count.
    /// </summary>
    public int Succeeded => Outcomes.Count(o => o.Success);
    public int Failed => Outcomes.Count(o => !o.Success);
}

/// <summary>Résultat de la suppression d'un reste : l'élément lui-même, et l'erreur en cas d'échec.</summary>
public sealed record RemovalOutcome(Leftover Item, bool Success, string? Error);
