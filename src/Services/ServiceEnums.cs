namespace Zenvorix.Services;

/// <summary>What the memory watch does when memory runs low.</summary>
public enum MemoryWatchAction
{
    /// <summary>
    /// Empties the standby list (the memory cache).
    /// </summary>
    PurgeCache,
    TrimPrograms,
    /// <summary>
    /// Runs both the cache purge and the program trim.
    /// </summary>
    Both,
}

/// <summary>Whether the memory watch proposes its action or runs it itself.</summary>
public enum MemoryWatchMode
{
    /// <summary>
    /// Propose asks the user first; Automatic acts without asking.
    /// </summary>
    Propose,
    Automatic,
}

/// <summary>Outcome of enabling or disabling a startup entry.</summary>
public enum StartupChangeResult
{
    Success,
    AccessDenied,
    Failed,
}

/// <summary>Whom a startup entry applies to.</summary>
public enum StartupScope
{
    CurrentUser,
    /// <summary>
    /// Changing an AllUsers entry can end in AccessDenied.
    /// </summary>
    AllUsers,
}

/// <summary>Outcome of ending a process.</summary>
public enum TerminateResult
{
    Success,
    /// <summary>
    /// Refused by Zenvorix's own protection rule (the process is not ended), not by Windows refusing access.
    /// </summary>
    Protected,
    AccessDenied,
    NotFound,
    Failed,
}
