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

/// <summary>
/// Un programme installé : programme de bureau lu dans les clés Uninstall, ou application du
/// Store lue par le gestionnaire de paquets.
/// </summary>
public sealed class InstalledProgram
{
    /// <summary>« ruche|vue|clé » pour un programme de bureau, « store|nom complet » pour le Store.</summary>
    public required string Id { get; init; }
    public required ProgramKind Kind { get; init; }
    public required string Name { get; init; }

    public string? Publisher { get; init; }
    public string? Version { get; init; }
    public DateTime? InstallDate { get; init; }
    public long? SizeBytes { get; init; }
    public string? InstallLocation { get; init; }
    public string? IconPath { get; init; }
    public string? UninstallString { get; init; }
    public string? MsiProductCode { get; init; }

    /// <summary>Emplacement de la déclaration de désinstallation (programmes de bureau).</summary>
    public RegistryHive Hive { get; init; }
    public RegistryView View { get; init; }
    public string? RegistryKeyPath { get; init; }

    /// <summary>Nom complet du paquet (applications du Store).</summary>
    public string? PackageFullName { get; init; }

    /// <summary>
    /// Vrai si le programme a encore un désinstalleur à lancer : un produit MSI, ou un exécutable
    /// nommé par UninstallString qui existe encore (même règle que UninstallRunner.Launch).
    /// </summary>
    public bool HasUninstaller =>
        MsiProductCode is not null
        || (CommandLine.Split(UninstallString ?? "").exe is { } exe && (!Path.IsPathRooted(exe) || File.Exists(exe)));

    /// <summary>
    /// Vrai tant que Windows connaît le programme : sa déclaration de désinstallation existe
    /// encore, ou son paquet du Store est encore installé.
    /// </summary>
    public bool IsStillRegistered()
    {
        try
        {
            if (Kind == ProgramKind.Store)
                return PackageFullName is not null
                    && new Windows.Management.Deployment.PackageManager().FindPackageForUser(string.Empty, PackageFullName) is not null;

            if (RegistryKeyPath is null)
                return false;
            using var root = RegistryKey.OpenBaseKey(Hive, View);
            using var key = root.OpenSubKey(RegistryKeyPath);
            return key is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException)
        {
            // Une clé ou un paquet présent mais illisible compte comme encore inscrit : on ne
            // conclut jamais à une désinstallation qu'on n'a pas pu constater.
            return true;
        }
    }
}
