using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

public sealed record LeftoverAnchor(string Path, Confidence Confidence);

public sealed class Leftover
{
    public required LeftoverKind Kind { get; init; }

    /// <summary>
    /// Unlike Kind, Confidence can be changed after the object is created.
    /// </summary>
    public required Confidence Confidence
    {
        get;
        set;
    }

    public required string DisplayPath { get; init; }

    private string _reason = "";

    public required string Reason
    {
        // The value is translated when it is set, so the getter returns the translated text, not
        // the raw key.
        set => _reason = Loc.T(value);
        get => _reason;
    }

    public long? Size { get; set; }

    /// <summary>Chemin du fichier ou du dossier à mettre à la corbeille.</summary>
    public string? FileSystemPath { get; init; }

    /// <summary>
    /// Hive, View and KeyPath matter only for registry values and keys.
    /// </summary>
    public RegistryHive Hive { get; init; }
    public RegistryView View { get; init; }
    public string? KeyPath { get; init; }
    public string? ValueName { get; init; }

    /// <summary>Valeurs dont la suppression est demandée (fusion des doublons).</summary>
    public IReadOnlyList<string>? ValueNames { get; init; }

    public string? ServiceName { get; init; }
    public string? TaskPath { get; init; }
    public string? MsiProductCode { get; init; }

    /// <summary>Entrée du centre de sécurité concernée.</summary>
    public Security.SecurityCenterEntry? SecurityEntry { get; init; }
}
