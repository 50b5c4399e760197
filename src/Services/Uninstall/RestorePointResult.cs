/*
 * Lists the outcomes an attempt to make a restore point can report.
 */
namespace Zenvorix.Services.Uninstall;

public enum RestorePointResult
{
    Created,
    Requested,
    NotElevated,
    ProtectionDisabled,
    DisabledByPolicy,
    Failed
}
