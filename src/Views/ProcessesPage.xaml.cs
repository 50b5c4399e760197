/*
 * Code-behind for a page with two tabs: a process list and a list of startup entries. Navigation
 * starts and stops the view model and subscribes to ViewSynced, so the list selection follows the
 * view model's SelectedProcess. User selection flows back to the view model only while IsSyncing
 * is false, which keeps the two from feeding each other. Selecting the startup tab stops the
 * process side and loads startup data the first time. Context menus, sort headers and switches
 * hand their work to view model actions, adding a confirmation dialog or a revert where the action
 * can be refused or fail.
 */
using System;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Zenvorix.Services;
using Zenvorix.ViewModels;
using WinRT.Interop;

namespace Zenvorix.Views;

public sealed partial class ProcessesPage : Microsoft.UI.Xaml.Controls.Page
{
    public ProcessesViewModel ViewModel { get; } = new();

    public ProcessesPage()
    {
        this.InitializeComponent();
    }

    private void OnViewSynced(object? sender, System.EventArgs e)
    {
        // The reference check skips setting SelectedItem when it already matches, so no extra
        // SelectionChanged is raised.
        if (!ReferenceEquals(this.ProcessList.SelectedItem, this.ViewModel.SelectedProcess))
        {
            this.ProcessList.SelectedItem = this.ViewModel.SelectedProcess;
        }
    }

    private bool _startupLoaded;
    private bool _shown;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _shown = true;
        // Removing before adding keeps the handler attached once when the same page instance is
        // navigated to again.
        this.ViewModel.ViewSynced -= this.OnViewSynced;
        this.ViewModel.ViewSynced += this.OnViewSynced;
        this.ViewModel.Start();
        // The constant pattern is false for a null or non-string parameter, so only this exact tag
        // selects the startup tab.
        if (e.Parameter is "startup")
        {
            // Navigated here with the startup tag; land the user on that tab.
            this.Loaded += this.SelectStartupTab;
        }
    }

    private void SelectStartupTab(object? sender, RoutedEventArgs e)
    {
        // Detaching first means the tab is switched only on the first Loaded after this
        // navigation.
        this.Loaded -= this.SelectStartupTab;
        this.Tabs.SelectedItem = this.StartupTab;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cleared so that a tab change arriving after the page is left does not restart the view
        // model.
        _shown = false;
        this.ViewModel.ViewSynced -= this.OnViewSynced;
        this.ViewModel.Stop();
    }

    private async void Tabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        var onStartup = sender.SelectedItem == this.StartupTab;
        this.ProcessesPanel.Visibility = onStartup ? Visibility.Collapsed : Visibility.Visible;
        this.StartupPanel.Visibility = onStartup ? Visibility.Visible : Visibility.Collapsed;

        if (onStartup)
        {
            // Startup and process data aren't needed at the same time.
            this.ViewModel.Stop();
            if (!_startupLoaded)
            {
                // The flag is set before the await, so switching tabs again while loading does not
                // start a second load; later reloads come from RefreshStartup_Click.
                _startupLoaded = true;
                await this.ViewModel.LoadStartupAsync();
            }
        }
        else if (_shown)
        {
            this.ViewModel.Start();
        }
    }

    private void SortHeader_Click(object sender, RoutedEventArgs e)
    {
        // The header's Tag must parse as a ProcessSortColumn; otherwise the click does nothing.
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out ProcessSortColumn column))
        {
            this.ViewModel.SortBy(column);
            // Reordering resets the visible position — bring the top row into view.
            if (this.ViewModel.Processes.Count > 0)
            {
                this.ProcessList.ScrollIntoView(this.ViewModel.Processes[0]);
            }
        }
    }

    private void ProcessList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only selection changes made outside a view model sync are pushed back as the new
        // SelectedProcess.
        if (!this.ViewModel.IsSyncing)
        {
            this.ViewModel.SelectedProcess = this.ProcessList.SelectedItem as ProcessItem;
        }
    }

    private void ProcessRow_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (sender is FrameworkElement { DataContext: ProcessItem item })
        {
            // Selecting the row under the pointer first points SelectedProcess at it, so the
            // menu's enabled states and actions refer to that row.
            this.ProcessList.SelectedItem = item;
        }

        // The menu is rebuilt on every request so CanTerminate and CanReveal reflect the current
        // selection.
        var terminate = new MenuFlyoutItem { Text = Loc.T("Terminer la tâche"), Icon = new FontIcon { Glyph = "\uE711" }, IsEnabled = this.ViewModel.CanTerminate };
        terminate.Click += this.Terminate_Click;
        var reveal = new MenuFlyoutItem { Text = Loc.T("Ouvrir l'emplacement du fichier"), Icon = new FontIcon { Glyph = "\uE838" }, IsEnabled = this.ViewModel.CanReveal };
        reveal.Click += this.Reveal_Click;

        var flyout = new MenuFlyout { Items = { terminate, reveal } };
        // No position is available for keyboard-invoked menus; the flyout is then anchored to the
        // row itself.
        if (args.TryGetPosition(sender, out var point))
        {
            flyout.ShowAt(sender, point);
        }
        else
        {
            flyout.ShowAt((FrameworkElement)sender);
        }

        // Without Handled, WinUI opens the flyout at its default spot over
        // the Menu button instead of at the cursor.
        args.Handled = true;
    }

    private async void Terminate_Click(object sender, RoutedEventArgs e)
    {
        var item = this.ViewModel.SelectedProcess;
        if (item is null)
        {
            return;
        }

        // Close is the default button, so pressing Enter cancels rather than kills the process.
        var confirm = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = Loc.F($"Terminer « {item.DisplayName} » ?"),
            Content = Loc.T("Le programme sera fermé immédiatement. Les données non enregistrées seront perdues."),
            PrimaryButtonText = Loc.T("Terminer"),
            CloseButtonText = Loc.T("Annuler"),
            DefaultButton = ContentDialogButton.Close
        };

        if (await confirm.ShowAsync() == ContentDialogResult.Primary)
        {
            await this.ViewModel.TerminateSelectedAsync();
        }
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when the selected process has no known path.
        if (this.ViewModel.SelectedProcess?.Path is { } path)
        {
            Zenvorix.Services.ProcessActions.RevealInExplorer(path);
        }
    }

    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        // UAC consent happens outside the process: approval relaunches
        // elevated (this instance closes), declining keeps Zenvorix running.
        if (!Elevation.RestartElevated())
        {
            // Reached only when RestartElevated returns false, i.e. the relaunch did not happen.
            this.ViewModel.ShowMessage("Élévation annulée", "Zenvorix continue avec les droits standard.", InfoBarSeverity.Informational, false);
        }
    }

    private async void RefreshStartup_Click(object sender, RoutedEventArgs e)
    {
        await this.ViewModel.LoadStartupAsync();
    }

    private async void DisableAgain_Click(object sender, RoutedEventArgs e)
    {
        // Link on a row whose entry was switched back on.
        if (sender is FrameworkElement { DataContext: StartupItem item })
        {
            // Passing false switches the entry back off.
            await this.ViewModel.SetStartupEnabledAsync(item, false);
        }
    }

    private async void StartupToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Events where the switch already matches the item's state are ignored, which includes the
        // revert below setting IsOn.
        if (sender is not ToggleSwitch toggle || toggle.DataContext is not StartupItem item || toggle.IsOn == item.IsEnabled)
        {
            return;
        }

        // Disabled during the call so the user cannot toggle again before the result is known.
        toggle.IsEnabled = false;
        if (!await this.ViewModel.SetStartupEnabledAsync(item, toggle.IsOn))
        {
            // Declined UAC or failed: revert the switch to the real state.
            toggle.IsOn = item.IsEnabled;
        }
        toggle.IsEnabled = true;
    }
}
