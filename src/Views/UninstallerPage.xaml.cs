/*
 * Shows the installed-program list, keeps the list's selection in the view model, and starts
 * uninstalls. Store apps are removed in place after a confirmation dialog. Any other program hands
 * off to UninstallFlowPage in the main window, carrying the chosen entry and the full list. Each
 * navigation to the page reloads the list, after showing a success message when an
 * UninstallDoneMessage arrives.
 */
using Zenvorix.Services;
using Zenvorix.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace Zenvorix.Views;

public sealed partial class UninstallerPage : Page
{
    /// <summary>
    /// One view model per page instance; its SelectedProgram is written from the list selection and
    /// read by StartUninstall.
    /// </summary>
    public UninstallerViewModel ViewModel { get; } = new();

    public UninstallerPage()
    {
        this.InitializeComponent();

        // Must follow InitializeComponent, which creates the FilterCombo and SortCombo fields from
        // the XAML.
        UiTranslator.LocalizeItems(FilterCombo);
        UiTranslator.LocalizeItems(SortCombo);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Au retour d'une fenêtre de désinstallation, on montre le résultat
        // puis on recharge la liste.
        if (e.Parameter is UninstallDoneMessage done)
            ViewModel.ShowMessage("Désinstallation terminée", done.Text, InfoBarSeverity.Success);

        // The message is set before this await, so it is visible while the list is still
        // reloading.
        await ViewModel.LoadAsync();
    }

    /// <summary>
    /// The as cast leaves SelectedProgram null when nothing is selected, so StartUninstall then
    /// returns without acting.
    /// </summary>
    private void ProgramList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ViewModel.SelectedProgram = ProgramList.SelectedItem as ProgramItem;

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await ViewModel.LoadAsync();

    private void ProgramList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        => StartUninstall();

    private void Uninstall_Click(object sender, RoutedEventArgs e)
        => StartUninstall();

    /// <summary>
    /// Shared by the double-tap and the Uninstall button, so both follow the same Store or classic
    /// path.
    /// </summary>
    private async void StartUninstall()
    {
        var program = ViewModel.SelectedProgram;
        if (program is null) return;

        // Les applications du Microsoft Store n'ont pas de commande de
        // désinstallation classique.
        if (program.IsStore)
        {
            var appDialog = new ContentDialog
            {
                XamlRoot      = this.XamlRoot,
                Title         = Loc.F($"Désinstaller « {program.Name} » ?"),
                Content       = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = Loc.T("L'application et ses données seront supprimées par Windows. Vous pourrez la réinstaller depuis le Microsoft Store.") +
                           (program.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                            ? "\n\nAttention : cette application est fournie par Microsoft et peut faire partie de Windows. Ne la supprimez que si vous savez à quoi elle sert."
                            : ""),
                },
                PrimaryButtonText   = "Désinstaller",
                CloseButtonText     = "Annuler",
                DefaultButton       = ContentDialogButton.Close,
            };

            // Close is the default button, so pressing Enter cancels; removal runs only when the
            // primary button is clicked.
            if (await appDialog.ShowAsync() == ContentDialogResult.Primary)
                await ViewModel.RemoveStoreAppAsync(program);
            return;
        }

        // If MainWindow is null, the null-conditional call skips the navigation and nothing
        // happens.
        App.MainWindow?.ShowPage(
            typeof(UninstallFlowPage),
            new UninstallRequest(program.Program, ViewModel.AllPrograms));
    }

    private void Elevate_Click(object sender, RoutedEventArgs e)
        => Elevation.RestartElevated();
}
