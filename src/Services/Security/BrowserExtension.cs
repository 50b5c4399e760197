/*
 * Immutable record describing one browser extension, its rated risk with reasons, and optional
 * folder, executable and manager page.
 */
namespace Zenvorix.Services.Security;

public sealed record BrowserExtension(
    string Browser,
    string Name,
    string Version,
    bool Enabled,
    FindingSeverity Risk,
    IReadOnlyList<string> Reasons,
    string Folder = "",
    string BrowserExe = "",
    string ManagerUrl = "")
{
    /// <summary>
    /// Not a positional parameter, so it stays true unless an object initializer or with-expression
    /// sets it.
    /// </summary>
    public bool BrowserInstalled { get; init; } = true;
}
