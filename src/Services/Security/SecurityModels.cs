namespace Zenvorix.Services.Security;

/// <summary>
/// Orphaned defaults to false, so callers that do not know an entry's origin get a normal product.
/// </summary>
public sealed record AntivirusProduct(string Name, bool Enabled, bool UpToDate, bool IsDefender, bool Orphaned = false);

public sealed record SecurityCheck(string Title, string Detail, CheckLevel Level, CheckFix Fix = CheckFix.None);
