/*
 * Immutable display models for the system info page. Label/value rows are gathered into an
 * InfoGroup, whose header is optional: HasHeader is false for a null or empty header. Groups are
 * gathered into an InfoSection card with a title and glyph. Lists are stored as passed, not
 * copied.
 */
using System.Collections.Generic;

namespace Zenvorix.Models;

/// <summary>Un libellé / valeur.</summary>
public sealed class InfoRow
{
    public InfoRow(string label, string value) { Label = label; Value = value; }

    public string Label { get; }
    public string Value { get; }
}

/// <summary>Regroupe plusieurs lignes sous un sous-titre optionnel.</summary>
public sealed class InfoGroup
{
    public InfoGroup(string header, IReadOnlyList<InfoRow> rows) { Header = header; Rows = rows; }

    public string Header { get; }
    public bool HasHeader => !string.IsNullOrEmpty(Header);
    public IReadOnlyList<InfoRow> Rows { get; }
}

/// <summary>Une carte de la page Infos système.</summary>
public sealed class InfoSection
{
    public InfoSection(string title, string glyph, IReadOnlyList<InfoGroup> groups)
    {
        Title = title;
        Glyph = glyph;
        Groups = groups;
    }

    public string Title { get; }
    public string Glyph { get; }
    public IReadOnlyList<InfoGroup> Groups { get; }
}
