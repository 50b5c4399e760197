namespace Zenvorix.Services.Uninstall;

/// <summary>How sure the scan is that a leftover belongs to the removed program.</summary>
public enum Confidence
{
    /// <summary>
    /// Ordered from most to least certain; Review items need the user to look.
    /// </summary>
    Safe,
    Probable,
    Review,
}

/// <summary>Outcome of starting a program's uninstaller.</summary>
public enum LaunchResult
{
    Started,
    /// <summary>
    /// Cancelled is the user declining, not a failure.
    /// </summary>
    Cancelled,
    NotFound,
    Failed,
}

/// <summary>Kind of leftover found after an uninstall.</summary>
public enum LeftoverKind
{
    Folder,
    File,
    RegistryKey,
    RegistryValue,
    Service,
    ScheduledTask,
    MsiRegistration,
    SecurityCenterEntry,
}

/// <summary>Kind of installed program.</summary>
public enum ProgramKind
{
    Desktop,
    Store,
}
