/*
 * Three sealed positional records carrying status, threat and scan-result values with no behavior;
 * records compare by value, so instances with equal fields are equal.
 */
namespace Zenvorix.Services.Security;

public sealed record DefenderStatus(
    bool Available,
    string RunningMode,
    bool RealTimeEnabled,
    string SignatureVersion,
    DateTime? SignatureUpdated,
    DateTime? LastQuickScan,
    DateTime? LastFullScan);

public sealed record ThreatRecord(
    string Name,
    string Severity,
    DateTime? Detected,
    string Resource,
    bool Resolved);

public sealed record ScanResult(
    bool Completed,
    bool ThreatsFound,
    string Message);
