/*
 * Runs a guided uninstall on one page by creating a view model from the navigation parameter and
 * forwarding each button click to one of its methods. The view model asks for confirmation through
 * a dialog supplied by the page. Leaving the page cancels the view model's work. Going back passes
 * a summary message to the uninstaller list only when the flow has finished.
 */
using Windows.Foundation;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;

using Zenvorix.ViewModels;

namespace Zenvorix.Views;

/// <summary>
/// Guided uninstall. This single page runs all the steps in-place and shows a different screen
/// for each one (ready to start, work in progress, waiting for the program's own uninstaller,
/// the list of leftovers, done).
/// </summary>
public sealed partial class UninstallFlowPage : Page
{
    public UninstallFlowViewModel ViewModel { get; private set; } = null!;

    public UninstallFlowPage()
    {
        this.InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // A new view model is built on every navigation, and the parameter must be an
        // UninstallRequest or the cast throws.
        ViewModel = new UninstallFlowViewModel((UninstallRequest)e.Parameter)
        {
            ConfirmAsync = ConfirmAsync
        };
        // ViewModel is replaced after InitializeComponent, so the compiled bindings must be
        // refreshed or they keep showing the null value.
        Bindings.Update();
        await ViewModel.LoadIconAsync();
    }

    /// <summary>
    /// Cancel runs on every navigation away, including the one started by Back_Click.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) => ViewModel.Cancel();

    /// <summary>Asks the user to confirm; true when the primary button is chosen.</summary>
    private async Task<bool> ConfirmAsync(string title, string text)
    {
        // Close is the default button, so pressing Enter cancels rather than continues.
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Continuer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async void Start_Click(object sender, RoutedEventArgs e) => await ViewModel.StartAsync();

    private void Continue_Click(object sender, RoutedEventArgs e) => ViewModel.ContinueAfterUninstaller();

    private void SelectAll_Click(object sender, RoutedEventArgs e) => ViewModel.SelectAll(true);

    private void SelectNone_Click(object sender, RoutedEventArgs e) => ViewModel.SelectAll(false);

    private void Skip_Click(object sender, RoutedEventArgs e) => ViewModel.FinishWithoutRemoving();

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        int count = ViewModel.SelectedCount;
        // When nothing is selected, no dialog is shown and nothing is removed.
        if (count == 0) return;

        // A count of 1 uses the singular title and a count of 3 uses the plural one. The removal
        // runs only after the primary button is chosen.
        if (await ConfirmAsync(
                count == 1 ? "Supprimer 1 élément ?" : Loc.F($"Supprimer {count} éléments ?"),
                "Avant toute suppression, Zenvorix sauvegarde : les clés de registre sont exportées (fichiers .reg) et les fichiers et dossiers sont envoyés dans la Corbeille. Vous pourrez donc tout restaurer."))
        {
            await ViewModel.RemoveSelectedAsync();
        }
    }

    private void OpenBackup_Click(object sender, RoutedEventArgs e)
    {
        // Explorer opens only when a backup path is set and the folder still exists on disk. The
        // quotes keep a path that contains spaces as a single argument.
        if (ViewModel.BackupFolder is { } folder && System.IO.Directory.Exists(folder))
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // The message is null until the flow is done, so no result is shown after an unfinished
        // flow.
        UninstallDoneMessage? message = ViewModel.IsDone
            ? new UninstallDoneMessage("« " + ViewModel.Name + " » : " + ViewModel.DoneText)
            : null;
        App.MainWindow?.ShowPage(typeof(UninstallerPage), message);
    }
}
