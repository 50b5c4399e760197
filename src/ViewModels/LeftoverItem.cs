/*
 * Wraps a Leftover for display: it derives a confidence label, a size string and an icon glyph
 * from the record, and adds a selection flag the UI can toggle. Entries marked for review start
 * unselected, and all others start selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Helpers;
using Zenvorix.Services.Uninstall;

namespace Zenvorix.ViewModels;

/// <summary>Vestige exposé à l'UI avec sa sélection mutable.</summary>
public sealed partial class LeftoverItem(Leftover leftover) : ObservableObject
{
    public Leftover Leftover { get; } = leftover;

    public string DisplayPath => Leftover.DisplayPath;
    public string Reason => Leftover.Reason;
    /// <summary>
    /// The pattern matches only a non-null positive size, so an unknown, zero or negative size
    /// shows as empty text.
    /// </summary>
    public string SizeText => Leftover.Size is > 0 ? Format.Bytes(Leftover.Size.Value, 1) : "";

    public string ConfidenceText => Leftover.Confidence switch
    {
        Confidence.Safe => "Sûr",
        Confidence.Probable => "Probable",
        _ => "À vérifier",
    };

    public string Glyph => Leftover.Kind switch
    {
        LeftoverKind.Folder => "\uE8B7",
        LeftoverKind.File => "\uE8A5",
        LeftoverKind.RegistryKey or LeftoverKind.RegistryValue => "\uE74C",
        LeftoverKind.Service => "\uE912",
        LeftoverKind.ScheduledTask => "\uE823",
        LeftoverKind.MsiRegistration => "\uE7B8",
        LeftoverKind.SecurityCenterEntry => "\uEA18",
        _ => "\uE7C3",
    };

    /// <summary>
    /// Only Review entries need to be ticked by hand before removal.
    /// </summary>
    [ObservableProperty] private bool isSelected = leftover.Confidence != Confidence.Review;
}
