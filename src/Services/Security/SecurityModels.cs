namespace Zenvorix.Services.Security;

/// <summary>
/// Orphaned defaults to false, so callers that do not know an entry's origin get a normal product.
/// </summary>
public sealed record AntivirusProduct(string Name, bool Enabled, bool UpToDate, bool IsDefender, bool Orphaned = false);

public enum CheckLevel { Good, Warning, Info, Bad, Off }

/// <summary>
/// These values say which action, if any, a check offers to fix its issue.
/// </summary>
public enum CheckFix { None, MpThreats, MpUpdate, StartAppsApp, Settings, MsConfig }

public sealed record SecurityCheck(string Title, string Detail, CheckLevel Level, CheckFix Fix = CheckFix.None);
