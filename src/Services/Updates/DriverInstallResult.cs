/*
 * Immutable outcome of installing one driver, with a success flag and a user-facing message.
 */
namespace Zenvorix.Services.Updates;

public sealed record DriverInstallResult(DriverUpdate Driver, bool Success, string Message);
