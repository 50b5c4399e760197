/*
 * Shows one maintenance step as a tile and keeps it in step with that item. Assigning Step moves
 * the PropertyChanged subscription from the old item to the new one, fills the fixed texts once,
 * then calls Update, which recolours the state-dependent parts; every later property change on the
 * item reruns Update. A click sets MaintenancePlan.ActiveStep before navigating to the step's
 * target. The context menu offers either mark-done or reset, and both go straight to
 * MaintenancePlan.
 */
using Zenvorix.Services;
using Zenvorix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Zenvorix.Controls;

/// <summary>
/// Clickable tile of one maintenance step: navigates to the target page.
/// Right-click / ContextFlyout menu "Mark done / Redo".
/// </summary>
public sealed partial class StepTile : UserControl
{
    private MaintenanceStepItem? _step;

    public StepTile()
    {
        InitializeComponent();
    }

    public MaintenanceStepItem? Step
    {
        get => _step;
        set
        {
            // Unhooking the previous item stops a replaced step from still driving this tile's
            // updates.
            if (_step is not null)
            {
                _step.PropertyChanged -= Step_PropertyChanged;
            }

            _step = value;
            // Icon, title, tooltip and automation name are set only here, so later changes to them
            // on the item are not shown; with a null value they keep their old content and Update
            // returns early.
            if (_step is not null)
            {
                _step.PropertyChanged += Step_PropertyChanged;
                StepIcon.Glyph = _step.Glyph;
                TitleText.Text = _step.Title;
                ToolTipService.SetToolTip(Tile, _step.Why);
                SetAutomationName(_step);
            }

            Update();
        }
    }

    private void SetAutomationName(MaintenanceStepItem step)
    {
        AutomationProperties.SetName(Tile,
            Loc.F($"Étape {step.Number} : {step.Title}"));
    }

    private void Step_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Update();

    /// <summary>
    /// The direct cast assumes each key names a Brush in the application resources.
    /// </summary>
    private Brush Resource(string key) => (Brush)Application.Current.Resources[key];

    private void Update()
    {
        if (_step is null)
        {
            return;
        }

        var done = _step.State == StepState.Done;
        var current = _step.State == StepState.Current;

        StatusText.Text = _step.StatusText;
        // Done gives SuccessBrush, current gives BrandBrush, and any other state gives
        // MutedTextBrush.
        StatusText.Foreground = Resource(done ? "SuccessBrush" : current ? "BrandBrush" : "MutedTextBrush");

        // "Done" checkmark instead of the normal icon, click still allowed
        // (reopen to redo).
        StepIcon.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        DoneIcon.Visibility = done ? Visibility.Visible : Visibility.Collapsed;

        Tile.BorderBrush = Resource(current ? "BrandBrush" : "CardBorderBrush");
        TitleText.Opacity = done ? 0.75 : 1;
    }

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        if (_step is null)
        {
            return;
        }

        // The destination page picks up this reference; cleared when the step
        // is already done.
        MaintenancePlan.ActiveStep = _step.State == StepState.Done ? null : _step.Step;
        App.MainWindow?.NavigateTo(_step.Step.Target, _step.Step.Parameter);
    }

    private void Menu_Opening(object sender, object e)
    {
        // With no step, done is false, so mark-done is shown, but its handler then does nothing
        // because it checks for null.
        var done = _step?.State == StepState.Done;
        MarkDoneItem.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        ResetItem.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MarkDone_Click(object sender, RoutedEventArgs e)
    {
        if (_step is not null)
        {
            MaintenancePlan.MarkDone(_step.Step);
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_step is not null)
        {
            MaintenancePlan.Reset(_step.Step);
        }
    }
}
