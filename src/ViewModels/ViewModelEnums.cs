/*
 * Declares state enums used by view models, where each first member, being value zero, is what an
 * unset field holds.
 */
namespace Zenvorix.ViewModels;

public enum ProtectionLevel
{
    Unknown,
    Protected,
    Warning,
    Danger
}

public enum CleanerState { Idle, Scanning, Scanned, Cleaning, Done }
public enum ProcessSortColumn { Name, Pid, Cpu, Memory, Threads }

public enum UpdateItemState { Pending, Running, Done, Failed }

public enum StepState { Pending, Current, Done }

public enum FlowPhase { Ready, Working, WaitingUninstaller, Review, Done }

/// <summary>
/// Unlike StepState, this also separates skipped steps from failed ones.
/// </summary>
public enum StepStatus { Pending, Running, Done, Skipped, Failed }
