/*
 * Wraps a browser extension for display, turning its browser, version, enabled state, reasons and
 * risk severity into text and flags that are recomputed from the wrapped extension on every read.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvorix.Services;
using Zenvorix.Services.Security;

namespace Zenvorix.ViewModels;

public sealed class ExtensionItem
{
    private readonly BrowserExtension _extension;
    public ExtensionItem(BrowserExtension extension) => _extension = extension;

    public BrowserExtension Extension => _extension;

    /// <summary>Libellé du bouton : "Gérer dans Brave".</summary>
    public string ManageText =>
        Loc.F($"Gérer dans {_extension.Browser}");

    /// <summary>
    /// Manage is offered only while the extension's browser is still installed.
    /// </summary>
    public bool CanManage => _extension.BrowserInstalled;

    public string Name => _extension.Name;
    /// <summary>
    /// If the browser is gone, the version and enabled state are replaced by a note that these are
    /// leftovers from its profile.
    /// </summary>
    public string Details => _extension.BrowserInstalled
        ? $"{_extension.Browser} · version {_extension.Version} · {(_extension.Enabled ? Loc.T("activée") : Loc.T("désactivée"))}"
        : Loc.F($"{_extension.Browser} · navigateur désinstallé : ce sont des restes de son profil, sans effet");
    /// <summary>
    /// Each reason is localized and bulleted on its own line; no reasons gives an empty string.
    /// </summary>
    public string Reasons => string.Join("\n", _extension.Reasons.Select(r => "• " + Loc.T(r)));
    public string Folder => _extension.Folder;
    public bool IsHigh => _extension.Risk == FindingSeverity.High;
    public bool IsMedium => _extension.Risk == FindingSeverity.Medium;
    public bool IsLow => _extension.Risk == FindingSeverity.Low;
    /// <summary>
    /// Any severity other than High or Medium, Low included, falls to the limited-access label.
    /// </summary>
    public string RiskText => _extension.Risk switch
    {
        FindingSeverity.High => "Provenance douteuse",
        FindingSeverity.Medium => "Accès étendu",
        _ => "Accès limité",
    };
}
