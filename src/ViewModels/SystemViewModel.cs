using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Models;
using Zenvorix.Services;

namespace Zenvorix.ViewModels;

/// <summary>Fiche système.</summary>
public sealed partial class SystemViewModel : ObservableObject
{
    /// <summary>
    /// Null until the first load completes, so ReportText stays null before any report exists.
    /// </summary>
    private SystemReport? _report;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    public partial bool IsLoading { get; set; } = true;

    [ObservableProperty]
    public partial IReadOnlyList<InfoSection> Sections { get; set; } = [];

    public bool IsReady => !IsLoading;

    /// <summary>
    /// With refresh false the service may reuse an earlier report; IsLoading clears even if the
    /// call throws.
    /// </summary>
    public async Task LoadAsync(bool refresh = false)
    {
        IsLoading = true;
        try
        {
            _report = await SystemInfoService.GetReportAsync(refresh);
            // Sections is assigned before IsLoading clears, so the view shows them together with
            // IsReady.
            Sections = _report.Sections;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Rapport en texte.</summary>
    public string? ReportText => _report is null ? null : SystemInfoService.ToText(_report);
}
