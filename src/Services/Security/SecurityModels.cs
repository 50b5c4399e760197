namespace Zenvorix.Services.Security;

/// <summary>
/// Orphaned defaults to false, so callers that do not know an entry's origin get a normal product.
/// </summary>
public sealed record AntivirusProduct(string Name, bool Enabled, bool UpToDate, bool IsDefender, bool Orphaned = false);

public sealed record SecurityCheck(string Title, string Detail, CheckLevel Level, CheckFix Fix = CheckFix.None);

/// <summary>
/// Activité réseau d'un processus : ses correspondants sur Internet et sur le réseau local
/// (adresse:port, sans doublon), les ports sur lesquels il écoute, et la signature de son fichier.
/// Path est null quand l'image du processus n'est pas lisible (System…), Signature vaut alors Missing.
/// </summary>
public sealed record ProcessNetworkActivity(
    string Name,
    int Pid,
    string? Path,
    SignatureState Signature,
    IReadOnlyList<string> InternetPeers,
    IReadOnlyList<string> LocalPeers,
    IReadOnlyList<int> ListeningPorts);
