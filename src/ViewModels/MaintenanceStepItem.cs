/*
 * Wraps one MaintenancePlan step for display, exposing its title, glyph and explanation, and holds
 * an observable state and status text that Refresh recomputes from MaintenancePlan's completion
 * record. The caller decides which step is current and must call Refresh after construction,
 * because StatusText starts empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenvorix.Services;

namespace Zenvorix.ViewModels;

/// <summary>
/// One row of the guided maintenance: glyph + title + « why », with the state
/// recomputed from the user's own log.
/// </summary>
public sealed partial class MaintenanceStepItem : ObservableObject
{
    public MaintenancePlan.Step Step { get; }
    public int Number { get; }

    public string Title => Step.Title;
    public string Glyph => Step.Glyph;
    public string Why => Step.Why;

    [ObservableProperty] public partial StepState State { get; set; }
    [ObservableProperty] public partial string StatusText { get; set; }

    public MaintenanceStepItem(MaintenancePlan.Step step, int number)
    {
        Step = step;
        Number = number;
        StatusText = "";
    }

    public void Refresh(bool isCurrent)
    {
        var done = MaintenancePlan.DoneAt(Step);
        // A recorded completion date wins over isCurrent, so a finished step stays Done even when
        // passed as current.
        State = done != null ? StepState.Done : isCurrent ? StepState.Current : StepState.Pending;
        // Day counts compare calendar dates, so a step done late yesterday shows "Fait hier". A
        // current step with some actions done shows that count against Step.Requires.Length.
        StatusText = State switch
        {
            StepState.Current => MaintenancePlan.DoneActions(Step) is var a and > 0
                ? Loc.F($"En cours · {a} sur {Step.Requires.Length}")
                : "À faire maintenant",
            StepState.Done => ((int)(System.DateTime.Today - done!.Value.Date).TotalDays) switch
            {
                0 => "Fait aujourd'hui",
                1 => "Fait hier",
                var n => Loc.F($"Fait il y a {n} jours"),
            },
            _ => Loc.F($"Étape {Number}"),
        };
    }
}
