/*
 * Holds one tool's fixed display text and its observable run state, so a view can bind to both.
 * Setting Result raises change notifications for every property derived from it, so the severity
 * flags and follow-up text refresh together. IsRunning also refreshes HasFollowUp, so the
 * follow-up action is hidden while a run is in progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Services.Tools;

namespace Zenvorix.ViewModels;

/// <summary>
/// Une intervention : titre, description, durée, et l'action correspondante.
/// </summary>
public sealed partial class ToolItem : ObservableObject
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string Duration { get; init; }
    public required string Glyph { get; init; }
    public required string ActionText { get; init; }
    public string? SecondaryActionText { get; init; }
    public bool HasSecondaryAction => SecondaryActionText is not null;
    public string? Note { get; init; }
    public bool HasNote => Note is not null;

    /// <summary>L'outil demande un disque à analyser.</summary>
    public bool NeedsDrive { get; init; }

    [ObservableProperty]
    public partial IReadOnlyList<DriveChoice> Drives { get; set; } = [];

    /// <summary>
    /// Not range-checked: SelectedDrive compares it as unsigned, so a negative index such as -1
    /// becomes a huge value, and it falls back to the first drive, just as 5 does when only 3
    /// drives exist.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedDriveIndex { get; set; }

    /// <summary>
    /// Changing this re-evaluates HasFollowUp, which is false whenever a run is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFollowUp))]
    public partial bool IsRunning { get; set; }

    [ObservableProperty]
    public partial bool CanRun { get; set; }

    [ObservableProperty]
    public partial bool IsIndeterminate { get; set; } = true;

    [ObservableProperty]
    public partial double Progress { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo))]
    public partial string Info { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult), nameof(ResultTitle), nameof(ResultText),
                              nameof(IsSuccess), nameof(IsInfoResult), nameof(IsWarning), nameof(IsError),
                              nameof(HasFollowUp), nameof(FollowUpText))]
    public partial ToolResult? Result { get; set; }

    /// <summary>Le disque retenu dans la liste déroulante.</summary>
    public DriveChoice? SelectedDrive =>
        Drives.Count == 0
            ? null
            : (uint)SelectedDriveIndex < (uint)Drives.Count ? Drives[SelectedDriveIndex] : Drives[0];

    /// <summary>
    /// Info starts empty, so HasInfo is false until some text is assigned.
    /// </summary>
    public bool HasInfo => Info.Length > 0;
    public bool HasResult => Result is not null;
    public string ResultTitle => Result?.Title ?? "";
    public string ResultText => Result?.Text ?? "";
    public bool IsSuccess => Result?.Severity == ToolSeverity.Success;
    public bool IsInfoResult => Result?.Severity == ToolSeverity.Info;
    public bool IsWarning => Result?.Severity == ToolSeverity.Warning;
    public bool IsError => Result?.Severity == ToolSeverity.Error;
    /// <summary>
    /// False when there is no result, when the follow-up is None, or while running.
    /// </summary>
    public bool HasFollowUp => Result?.FollowUp is not (null or ToolFollowUp.None) && !IsRunning;

    /// <summary>
    /// Yields an empty string when there is no result, when the follow-up is None, or for any value
    /// not listed.
    /// </summary>
    public string FollowUpText => Result?.FollowUp switch
    {
        ToolFollowUp.ScheduleDiskRepair => "Réparer au prochain démarrage",
        ToolFollowUp.Restart => "Redémarrer maintenant",
        ToolFollowUp.EnableSystemProtection => "Réactiver la restauration du système",
        _ => ""
    };
}
