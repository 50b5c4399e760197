using System.Threading;

namespace Zenvorix.Services.Cleaning;

/// <summary>One selectable cleanup target (a purgeable-space source).</summary>
public sealed record CleanTarget(
    string Id,
    string Name,
    string Description,
    string Glyph,
    bool RequiresAdmin,
    bool SelectedByDefault,
    string? Note,
    Func<CancellationToken, CleanScan> Scan);
