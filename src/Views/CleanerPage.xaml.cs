/*
 * Code-behind for the cleaner page, which turns button clicks into calls on a CleanerViewModel it
 * owns and builds its dialogs in code. Analyze only awaits the view model. Clean first lists the
 * selected, non-empty categories in a confirmation dialog and deletes only on confirm. Show-files
 * opens a read-only, size-sorted list for one category's scan. Leaving the page cancels the view
 * model.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Cleaning;
using Zenvorix.ViewModels;

namespace Zenvorix.Views;

public sealed partial class CleanerPage : Page
{
    /// <summary>
    /// Created with the page; the handlers read Categories and SelectedBytes from it and start
    /// analysis, cleaning and cancellation through it.
    /// </summary>
    public CleanerViewModel ViewModel { get; } = new();

    public CleanerPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // If the user leaves mid-scan, stop cleanly instead of touching a disposed page
        ViewModel.Cancel();
    }

    private async void Analyze_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ViewModel.AnalyzeAsync();
    }

    /// <summary>
    /// Upper bound on rows in the file dialog; the dialog header switches wording when a scan
    /// exceeds it.
    /// </summary>
    private const int MaxListedFiles = 500;

    private async void Clean_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // A null Scan makes Count null, and null > 0 is false, so unscanned categories drop out
        // along with empty or unselected ones.
        var picked = ViewModel.Categories.Where(c => c.IsSelected && c.Scan?.Count > 0).ToList();
        if (picked.Count == 0) return;

        // Detailed recap: nothing is deleted without the user seeing exactly what goes.
        var list = new StackPanel { Spacing = 6 };
        list.Children.Add(new TextBlock
        {
            Text = "Les éléments suivants seront supprimés définitivement :",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 6)
        });
        foreach (var c in picked)
        {
            // The star column takes the remaining width and the auto column fits the size text, so
            // sizes line up on the right.
            var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            row.Children.Add(new TextBlock { Text = "• " + Loc.T(c.Name) });
            var size = new TextBlock { Text = c.SizeText };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(size, 1);
            row.Children.Add(size);
            list.Children.Add(row);
        }

        // The title shows ViewModel.SelectedBytes, not a sum of the listed rows.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.F($"Nettoyer {Format.Bytes(ViewModel.SelectedBytes)} ?"),
            Content = list,
            PrimaryButtonText = "Nettoyer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };
        // Only the primary button deletes; Annuler or dismissing returns another result and
        // nothing happens.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            await ViewModel.CleanAsync();
    }

    private async void ShowFiles_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The button's DataContext is its category row; any other context, or a category with no
        // scan, ends quietly.
        if ((sender as Microsoft.UI.Xaml.FrameworkElement)?.DataContext is not CleanCategoryItem c) return;
        var scan = c.Scan;
        if (scan is null) return;

        // Biggest first, and a hard cap so a 3M-file catch-all doesn't freeze the dialog.
        var lines = scan.Files
            .OrderByDescending(f => f.Size)
            .Take(MaxListedFiles)
            .Select(f => $"{Format.Bytes(f.Size),10}   {f.Path}")
            .ToList();
        // With 3,000,000 files the header names the 500 largest of 3,000,000; with 120 it reads
        // "120 fichiers".
        var header = scan.Count > MaxListedFiles
            ? Loc.F($"Les {MaxListedFiles} plus gros fichiers sur {scan.Count:N0} :")
            : Loc.F($"{scan.Count:N0} fichiers :");

        var list = new StackPanel { Spacing = 8 };
        list.Children.Add(new TextBlock
        {
            Text = header,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["LabelStyle"]
        });
        // The capped height lets the list scroll inside the dialog, and the monospace font keeps
        // the 10-wide size column aligned before each path.
        list.Children.Add(new ListView
        {
            ItemsSource = lines,
            SelectionMode = ListViewSelectionMode.None,
            MaxHeight = 420,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12
        });

        // The raised ContentDialogMaxWidth leaves room for long paths.
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T(c.Name),
            Content = list,
            CloseButtonText = "Fermer",
            Resources = { ["ContentDialogMaxWidth"] = 1000.0 }
        }.ShowAsync();
    }

    private void Elevate_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Elevation.RestartElevated();
    }

    private void OpenRegistry_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // With no main window, the click does nothing.
        App.MainWindow?.ShowPage(typeof(RegistryCleanupPage));
    }
}
