using CommunityToolkit.Mvvm.ComponentModel;

namespace Zenvorix.ViewModels;

/// <summary>Une étape de la progression du scan ou du nettoyage : avant/pendant/après.</summary>
public sealed partial class FlowStep(string title) : ObservableObject
{
    public string Title { get; } = title;

    /// <summary>
    /// Status drives three computed properties, each notified with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsNotRunning), nameof(Glyph))]
    private StepStatus status;

    [ObservableProperty] private string detail = "";

    public bool IsRunning => Status == StepStatus.Running;
    public bool IsNotRunning => !IsRunning;

    /// <summary>
    /// Pending and Running share the last glyph; running is told apart through IsRunning.
    /// </summary>
    public string Glyph => Status switch
    {
        StepStatus.Done => "\uEC61",
        StepStatus.Failed => "\uEB90",
        StepStatus.Skipped => "\uF140",
        _ => "\uEA3A",
    };

    /// <summary>
    /// Detail is reset to empty when not given, so a stale message never survives a status change.
    /// </summary>
    public void Set(StepStatus status, string detail = "")
    {
        Status = status;
        Detail = detail;
    }
}
