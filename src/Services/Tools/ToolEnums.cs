namespace Zenvorix.Services.Tools;

/// <summary>
/// What kind of message comes out of a maintenance tool.
/// </summary>
public enum ToolSeverity
{
    Success,
    Info,
    Warning,
    Error,
}

/// <summary>
/// An additional action to offer after a tool has run (schedule a repair,
/// restart). The button is handled at page level, it depends on what was just
/// done, not on the tool itself.
/// </summary>
public enum ToolFollowUp
{
    /// <summary>
    /// None means no extra button is shown.
    /// </summary>
    None,
    ScheduleDiskRepair,
    Restart,
    /// <summary>Open the Windows system protection settings.</summary>
    EnableSystemProtection,
}
