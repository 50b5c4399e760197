/*
 * Immutable record describing one available software update and where it comes from.
 */
namespace Zenvorix.Services.Updates;

public sealed record SoftwareUpdate(
    string Name,
    string Id,
    string InstalledVersion,
    string AvailableVersion,
    string Source,
    bool RequiresExplicitTarget);
