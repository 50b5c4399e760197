/*
 * View-model rows for pending software and driver updates. A shared base tracks selection,
 * lifecycle state and status text, and derives read-only flags from State so that bindings refresh
 * whenever State changes. The software row wraps an update, starts unchecked when the package
 * needs an explicit target, formats its version pair and exposes an optional log path. The driver
 * row joins its non-empty descriptive fields into one detail line.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services.Updates;

namespace Zenvorix.ViewModels;

/// <summary>
/// État métier commun des lignes mises à jour (logiciel + pilote).
/// </summary>
public abstract partial class UpdateItemBase : ObservableObject
{
    [ObservableProperty]
    public partial bool IsSelected { get; set; } = true;

    [ObservableProperty]
    public partial UpdateItemState State { get; set; } = UpdateItemState.Pending;

    [ObservableProperty]
    public partial string StatusText { get; set; } = "";

    public bool IsRunning => State == UpdateItemState.Running;
    /// <summary>
    /// Only Pending or Failed rows can be chosen, so a failed update can be selected again for a
    /// retry.
    /// </summary>
    public bool IsSelectable => State is UpdateItemState.Pending or UpdateItemState.Failed;
    public bool IsDone => State == UpdateItemState.Done;
    public bool IsFailed => State == UpdateItemState.Failed;

    /// <summary>
    /// The four flags have no setters, so their change notifications are raised here. Reaching Done
    /// also unchecks the row.
    /// </summary>
    partial void OnStateChanged(UpdateItemState value)
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsSelectable));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsFailed));
        if (value == UpdateItemState.Done)
            IsSelected = false;
    }
}

/// <summary>
/// Mise à jour logicielle (winget).
/// </summary>
public sealed partial class SoftwareUpdateItem : UpdateItemBase
{
    public SoftwareUpdateItem(SoftwareUpdate update)
    {
        Update = update;
        // Les paquets à cible explicite ne sont pas cochés par défaut.
        IsSelected = !update.RequiresExplicitTarget;
    }

    public SoftwareUpdate Update { get; }

    public string Name => Update.Name;
    public string Id => Update.Id;
    /// <summary>
    /// An installed version of "Unknown" or "Inconnu" shows as "?", for example "?  →  2.1".
    /// </summary>
    public string Versions =>
        (Update.InstalledVersion is "Unknown" or "Inconnu" ? "?" : Update.InstalledVersion)
        + "  →  " + Update.AvailableVersion;
    public bool RequiresExplicitTarget => Update.RequiresExplicitTarget;

    /// <summary>Journal de cette ligne à l'échec de sa mise à jour.</summary>
    [ObservableProperty]
    public partial string? LogPath { get; set; }

    public bool HasLog => LogPath is not null;

    /// <summary>
    /// Keeps the bound HasLog flag in step with LogPath.
    /// </summary>
    partial void OnLogPathChanged(string? value) => OnPropertyChanged(nameof(HasLog));
}

/// <summary>
/// Mise à jour de pilote.
/// </summary>
public sealed partial class DriverUpdateItem : UpdateItemBase
{
    public DriverUpdateItem(DriverUpdate driver)
    {
        Driver = driver;
    }

    public DriverUpdate Driver { get; }

    public string Title => Driver.Title;
    /// <summary>
    /// Null or blank parts are dropped before joining. A driver with no date and a size of 0 shows
    /// only "manufacturer · class".
    /// </summary>
    public string Details =>
        string.Join(" · ", new[]
        {
            Driver.Manufacturer,
            Driver.DeviceClass,
            Driver.DriverDate?.ToString("dd/MM/yyyy"),
            Driver.SizeBytes > 0 ? Format.Bytes(Driver.SizeBytes, 1) : null
        }.Where(static s => !string.IsNullOrWhiteSpace(s)));
}
