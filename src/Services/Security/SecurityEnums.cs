namespace Zenvorix.Services.Security;

/// <summary>One-click fix offered for a security check.</summary>
public enum CheckFix
{
    None,
    EnableUac,
    EnableFirewall,
}

/// <summary>Level of a security check.</summary>
public enum CheckLevel
{
    Good,
    Warning,
    Danger,
    Info,
}

/// <summary>Severity of a finding.</summary>
public enum FindingSeverity
{
    /// <summary>
    /// Declared from most to least severe, so the numeric order runs inverse to severity.
    /// </summary>
    High,
    Medium,
    Low,
}

/// <summary>Kind of antivirus scan.</summary>
public enum ScanType
{
    /// <summary>
    /// Values start at 1 and are explicit, so they may be passed on as numbers; keep them fixed.
    /// </summary>
    Quick = 1,
    Full = 2,
    Folder = 3,
}

/// <summary>Digital signature state of a file.</summary>
public enum SignatureState
{
    Signed,
    Unsigned,
    Invalid,
    /// <summary>
    /// Missing is the file itself not being found, distinct from Unsigned.
    /// </summary>
    Missing,
}

/// <summary>Kind of item a finding points to.</summary>
public enum TargetKind
{
    ScheduledTask,
    StartupValue,
    StartupFile,
    Service,
}
