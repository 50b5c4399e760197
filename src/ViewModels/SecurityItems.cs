using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Security;

namespace Zenvorix.ViewModels;

/// <summary>
/// One security check line, with its level and whether a fix is offered.
/// </summary>
public sealed class SecurityCheckItem
{
    private readonly SecurityCheck check;

    public SecurityCheckItem(SecurityCheck check) => this.check = check;

    public CheckFix Fix => check.Fix;
    /// <summary>Whether the fix button is offered at all.</summary>
    public bool HasFix => Fix != CheckFix.None;

    public string Title => check.Title;
    public string Detail => check.Detail;
    public CheckLevel Level => check.Level;

    public bool IsGood => Level == CheckLevel.Good;
    public bool IsWarning => Level == CheckLevel.Warning;
    public bool IsDanger => Level == CheckLevel.Danger;
    public bool IsInfo => Level == CheckLevel.Info;
}

public sealed class AntivirusItem
{
    private readonly AntivirusProduct product;

    public AntivirusItem(AntivirusProduct product) => this.product = product;

    public string Name => product.Name;

    public string StateText
    {
        get
        {
            // An orphaned product is reported before its enabled state is checked, so a leftover
            // entry never shows as active or inactive.
            if (product.Orphaned) return Loc.T("Désinstallé · trace à retirer dans Nettoyage › Restes du registre");
            if (!product.Enabled) return "Inactif";
            return product.UpToDate ? "Actif · à jour" : "Actif · définitions obsolètes";
        }
    }

    public bool IsActive => !product.Orphaned && product.Enabled;
    public bool IsInactive => !product.Orphaned && !product.Enabled;
}

public sealed class ThreatItem
{
    private readonly ThreatRecord threat;

    public ThreatItem(ThreatRecord threat) => this.threat = threat;

    public string Name => threat.Name;
    public string Resource => threat.Resource;
    public string Details =>
        Loc.F($"Gravité {threat.Severity.ToLowerInvariant()} · {threat.Detected?.ToString("dd/MM/yyyy HH:mm") ?? Loc.T("date inconnue")} · ")
      + (threat.Resolved ? Loc.T("traitée") : Loc.T("action requise"));
}

/// <summary>
/// One finding line, with the actions that apply to it.
/// </summary>
public sealed class FindingItem
{
    public FindingItem(Finding finding) => Finding = finding;

    public Finding Finding { get; }

    /// <summary>Approval is offered for unsigned medium findings whose file still exists.</summary>
    public bool CanApprove => Finding is { IsUnsigned: true, Severity: FindingSeverity.Medium }
                            && File.Exists(Finding.Path);

    /// <summary>The online check is offered for any unsigned finding whose file
    /// still exists, whatever its severity.</summary>
    public bool CanCheckOnline => Finding.IsUnsigned && File.Exists(Finding.Path);

    /// <summary>Cleaning is offered for orphan findings that have a target.</summary>
    public bool CanClean => Finding is { IsOrphan: true, Target: not null };

    public string Title => Finding.Title;
    public string Category => Finding.Category;
    public string Detail => Finding.Detail;
    public string? Path => Finding.Path;

    /// <summary>Whether the row can be revealed in Explorer: either the file itself
    /// or at least its folder must still be on disk.</summary>
    public bool HasPath
    {
        get
        {
            var path = Finding.Path;
            // The folder test lets a finding whose file was deleted still open its containing
            // folder. A null path never qualifies.
            return path is not null && (File.Exists(path) || Directory.Exists(System.IO.Path.GetDirectoryName(path)));
        }
    }

    public bool IsHigh => Finding.Severity == FindingSeverity.High;
    public bool IsMedium => Finding.Severity == FindingSeverity.Medium;
    public bool IsLow => Finding.Severity == FindingSeverity.Low;

    /// <summary>
    /// Every severity other than High and Medium, including Low, shows as "Info".
    /// </summary>
    public string SeverityText => Finding.Severity switch
    {
        FindingSeverity.High => "Suspect",
        FindingSeverity.Medium => "À vérifier",
        _ => "Info",
    };
}
