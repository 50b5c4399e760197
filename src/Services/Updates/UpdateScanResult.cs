namespace Zenvorix.Services.Updates;

/// <summary>
/// What a Windows Update scan found: the driver updates on offer, and how many other Windows
/// updates are pending.
/// </summary>
public sealed record UpdateScanResult(IReadOnlyList<DriverUpdate> Drivers, int PendingWindowsUpdates);

/// <summary>
/// One driver update offered by a Windows Update scan.
/// </summary>
public sealed class DriverUpdate
{
    public required string Title { get; init; }
    public string? Manufacturer { get; init; }
    public string? DeviceClass { get; init; }
    public DateTime? DriverDate { get; init; }
    /// <summary>
    /// Size in bytes as read from the scan.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>The underlying Windows Update COM object.</summary>
    public required object ComUpdate { get; init; }
}
