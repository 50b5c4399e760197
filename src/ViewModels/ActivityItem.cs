using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Services;
using Zenvorix.Services.Security;

namespace Zenvorix.ViewModels;

/// <summary>Une application qui communique, prête à afficher.</summary>
public sealed class ActivityItem
{
    private readonly ProcessNetworkActivity _activity;
    private const int MaxPeers = 6;
    public ActivityItem(ProcessNetworkActivity activity) => _activity = activity;

    public string Name => _activity.Name;
    public string Path => _activity.Path;
    /// <summary>
    /// Path is null when unknown, which hides it.
    /// </summary>
    public bool HasPath => _activity.Path is not null;

    /// <summary>
    /// Entries whose count is zero are dropped, so only the PID always shows.
    /// </summary>
    public string Summary => string.Join(" · ", new[]
    {
        $"PID {_activity.Pid}",
        _activity.InternetPeers.Count > 0 ? Loc.F($"{_activity.InternetPeers.Count} connexion(s) Internet") : null,
        _activity.LocalPeers.Count > 0 ? Loc.F($"{_activity.LocalPeers.Count} sur le réseau local") : null,
        _activity.ListeningPorts.Count > 0 ? Loc.F($"écoute sur le port {string.Join(", ", _activity.ListeningPorts)}") : null,
    }.Where(s => s is not null));

    /// <summary>Les correspondants Internet, ce qui permet de repérer un comportement inattendu.</summary>
    public string Peers => _activity.InternetPeers.Count == 0 ? "" :
        string.Join("   ", _activity.InternetPeers.Take(MaxPeers)) +
        (_activity.InternetPeers.Count > MaxPeers ? $"   +{_activity.InternetPeers.Count - MaxPeers}" : "");

    public bool HasPeers => _activity.InternetPeers.Count > 0;

    /// <summary>Pas signé : presque jamais bloquer s'il est connu, mais ça appelle à la vigilance.</summary>
    public bool IsUnsigned => _activity.Signature is SignatureState.Unsigned or SignatureState.Invalid;
}
