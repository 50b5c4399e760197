/*
 * Code-behind for a tabbed security page that forwards user actions to a shared view model.
 * Selecting a tab shows exactly one of four panels. Connection monitoring runs only while the
 * connections tab is selected and stops when the page is left. The extension list loads on the
 * first visit to its tab. Item buttons find their row through the sender's DataContext, and
 * actions that remove or change something ask for confirmation in a dialog before calling the view
 * model.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Zenvorix.Services;
using Zenvorix.Services.Security;
using Zenvorix.ViewModels;
namespace Zenvorix.Views;

/// <summary>Page Sécurité : protection antivirus et extensions de navigateurs.</summary>
public sealed partial class SecurityPage : Page
{
    /// <summary>Le ViewModel est partagé pour conserver l'état entre les visites.</summary>
    public SecurityViewModel ViewModel => SecurityViewModel.Shared;

    /// <summary>Vrai si l'analyse des extensions a déjà été déclenchée (chargée une seule fois).</summary>
    private bool _extensionsLoaded;

    public SecurityPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only the exact string "scan" counts; any other parameter, or none, leaves the tab
        // selection as the markup defines it.
        if (e.Parameter is string target && target == "scan")
        {
            // Changing the tab is deferred until Loaded, when the tab controls are ready. The
            // handler removes itself, so it runs only once per navigation.
            Loaded += SelectScanTab;
        }
        // Refreshes the compiled bindings before the await, so the page shows the state the shared
        // view model already holds.
        Bindings.Update();
        await ViewModel.InitializeAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Stops connection monitoring when the page is left, even if the connections tab was
        // selected.
        ViewModel.StopConnections();
        // Libère les listeners des bindings compilés.
        Bindings.StopTracking();
    }

    // Sélectionne l'onglet d'analyse au premier chargement, puis se désabonne.
    private void SelectScanTab(object sender, RoutedEventArgs e)
    {
        Loaded -= SelectScanTab;
        Tabs.SelectedItem = ScanTab;
    }

    // Change de panneau sans naviguer : le ViewModel survit et les scans continuent en arrière-plan.
    // Premier passage sur l'onglet "Extensions" : déclenche l'analyse (différée pour ne pas ralentir l'ouverture).
    private async void Tabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        var selected = sender.SelectedItem;
        OverviewPanel.Visibility = selected == OverviewTab ? Visibility.Visible : Visibility.Collapsed;
        ScanPanel.Visibility = selected == ScanTab ? Visibility.Visible : Visibility.Collapsed;
        ExtensionsPanel.Visibility = selected == ExtensionsTab ? Visibility.Visible : Visibility.Collapsed;
        ConnectionsPanel.Visibility = selected == ConnectionsTab ? Visibility.Visible : Visibility.Collapsed;

        // Le suivi des connexions ne tourne que sous l'onglet des connexions.
        if (selected == ConnectionsTab) ViewModel.StartConnections();
        else ViewModel.StopConnections();

        // The flag is set before the await, so switching tabs again during a slow load does not
        // start a second load. Refresh_Click reloads the list on demand.
        if (selected == ExtensionsTab && !_extensionsLoaded)
        {
            _extensionsLoaded = true;
            await ViewModel.LoadExtensionsAsync();
        }
    }

    // Du diagnostic vers le scan : on bascule sur l'onglet puis on lance l'analyse.
    private async void StartZenvorixScan_Click(object sender, RoutedEventArgs e)
    {
        // Setting SelectedItem raises Tabs_SelectionChanged, which shows the scan panel and stops
        // connection monitoring before the scan starts.
        Tabs.SelectedItem = ScanTab;
        await ViewModel.RunZenvorixScanAsync();
    }

    private async void RunZenvorixScan_Click(object sender, RoutedEventArgs e) => await ViewModel.RunZenvorixScanAsync();

    private void ApproveFinding_Click(object sender, RoutedEventArgs e)
    {
        // The button sits in a row template, so its DataContext is the finding for that row. Any
        // other context does nothing.
        if (sender is FrameworkElement fe && fe.DataContext is FindingItem finding) ViewModel.Approve(finding);
    }

    private void VirusTotal_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not FindingItem finding || finding.Path is not { } path) return;
        // If no hash is returned, nothing opens. Otherwise the lowercased hash goes into a web
        // lookup URL, and UseShellExecute passes that URL to the default browser.
        if (ApprovedFiles.Sha256(path) is { } hash)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                $"https://www.virustotal.com/gui/file/{hash.ToLowerInvariant()}") { UseShellExecute = true });
    }

    private async void CleanFinding_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is FindingItem finding)
        {
            bool confirmed = await ConfirmCleanAsync(1);
            // Wraps the single finding in a one-element array so it uses the same cleaning path as
            // the bulk action.
            if (confirmed) await ViewModel.CleanOrphansAsync(new[] { finding });
        }
    }

    private async void CleanAllOrphans_Click(object sender, RoutedEventArgs e)
    {
        // Takes a snapshot of the cleanable findings before the dialog awaits, so the confirmed
        // set is the one that gets cleaned. With zero matches, the && skips the dialog. With 3
        // matches, the dialog offers to delete 3 entries.
        var orphans = ViewModel.Findings.Where(f => f.CanClean).ToList();
        bool confirmed = orphans.Count > 0 && await ConfirmCleanAsync(orphans.Count);
        if (confirmed) await ViewModel.CleanOrphansAsync(orphans);
    }

    /// <summary>
    /// Boîte de confirmation avant suppression des entrées orphelines.
    /// </summary>
    private async Task<bool> ConfirmCleanAsync(int count)
    {
        // A ContentDialog needs this page's XamlRoot to know where to appear. A count of 1 gets
        // the singular title, and anything else gets the count built into the plural title.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = count == 1 ? "Supprimer cette entrée ?" : Loc.F($"Supprimer {count} entrées orphelines ?"),
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = Loc.T("Ces entrées lancent des programmes qui n'existent plus : elles ne servent à rien. ") +
                       Loc.T("Elles sont sauvegardées avant suppression (tâches en .xml, registre en .reg), dans le dossier indiqué sur la page Confidentialité.")
            },
            PrimaryButtonText = "Supprimer", CloseButtonText = "Annuler", DefaultButton = ContentDialogButton.Primary
        };
        // Closing the dialog with Cancel or Escape returns a result other than Primary, which
        // counts as refusal.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private void RevealFinding_Click(object sender, RoutedEventArgs e)
    {
        // A finding with no Path cannot be shown in Explorer, so the click is ignored.
        if (sender is FrameworkElement fe && fe.DataContext is FindingItem finding && finding.Path is { } path)
            ProcessActions.RevealInExplorer(path);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The action depends on the current tab. Extensions reloads the list, Scan reruns the
        // scan, and Overview or Connections fall through to a general refresh.
        if (Tabs.SelectedItem == ExtensionsTab) await ViewModel.LoadExtensionsAsync();
        else if (Tabs.SelectedItem == ScanTab) await ViewModel.RunZenvorixScanAsync();
        else await ViewModel.RefreshAsync();
    }

    /// <summary>Ouvre la gestion des extensions du navigateur concerné.</summary>
    private void ManageExtension_Click(object sender, RoutedEventArgs e)
    {
        // Because of the && short-circuit, the warning appears only when the row holds an
        // extension and opening its browser's manager returns false.
        if (sender is FrameworkElement fe && fe.DataContext is ExtensionItem item
            && !BrowserExtensions.OpenManager(item.Extension))
            ViewModel.ShowMessage("Navigateur introuvable",
                Loc.F($"Impossible de trouver le programme de {item.Extension.Browser}."), InfoBarSeverity.Warning);
    }

    // Le type d'analyse est lu dans le Tag du bouton cliqué.
    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // The Tag values must match the case labels exactly. A missing or unknown Tag starts no
        // scan.
        if (sender is not FrameworkElement { Tag: string tag }) return;
        switch (tag)
        {
            case "Full":
                // A full scan is long, so it starts only after the dialog is confirmed with
                // Primary.
                var dialog = new ContentDialog
                {
                    Title = "Lancer une analyse complète ?",
                    Content = new TextBlock
                    {
                        Text = "Tous les fichiers du PC seront analysés. Cela peut prendre plus d'une heure ; vous pouvez continuer à utiliser votre PC et Zenvorix pendant ce temps.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    PrimaryButtonText = "Lancer", CloseButtonText = "Annuler",
                    DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary) await ViewModel.ScanAsync(ScanType.Full, null);
                break;
            case "Folder":
                // Without a main window there is no owner for the picker, so the folder scan is
                // skipped.
                if (App.MainWindow is { } window)
                {
                    // La fenêtre propriétaire est transmise par l'identifiant de son AppWindow.
                    var picker = new Microsoft.Windows.Storage.Pickers.FolderPicker(window.AppWindow.Id);
                    var folder = await picker.PickSingleFolderAsync();
                    // A cancelled picker returns null, and the pattern also rejects an empty path,
                    // so the scan runs only on a real folder.
                    if (folder?.Path is { Length: > 0 } folderPath) await ViewModel.ScanAsync(ScanType.Folder, folderPath);
                }
                break;
            // A quick scan starts at once, with no dialog and no path.
            case "Quick": await ViewModel.ScanAsync(ScanType.Quick, null); break;
        }
    }

    /// <summary>
    /// Corrige un point à risque après confirmation : réactiver l'UAC ou activer le pare-feu.
    /// </summary>
    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not SecurityCheckItem item) return;
        // Only the two known fixes map to a dialog text. Any other value maps to empty strings.
        var (confirmTitle, confirmBody) = item.Fix switch
        {
            CheckFix.EnableUac => ("Réactiver le contrôle de compte (UAC) ?",
                Loc.T("Windows vous demandera à nouveau votre accord avant qu'un programme modifie le système. ") +
                Loc.T("C'est le réglage par défaut de Windows et la protection recommandée. Un redémarrage du PC sera nécessaire.")),
            CheckFix.EnableFirewall => ("Activer le pare-feu Windows ?",
                "Le pare-feu sera activé pour tous les types de réseaux (domaine, privé et public)."),
            _ => ("", "")
        };
        // An empty title means the fix is not handled here, so the method returns before any
        // dialog appears.
        if (confirmTitle.Length == 0) return;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = confirmTitle,
            Content = new TextBlock { Text = confirmBody, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Corriger",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };
        // The fix is applied only when the user confirms. Closing the dialog leaves the setting
        // unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await ViewModel.ApplyFixAsync(item);
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e) => ViewModel.CancelScan();

    /// <summary>
    /// The handler only forwards the update request. Progress and results come from the view model.
    /// </summary>
    private async void UpdateSignatures_Click(object sender, RoutedEventArgs e) => await ViewModel.UpdateSignaturesAsync();

    /// <summary>Ouvre directement l'écran Sécurité de Windows pour compléter/changer d'antivirus.</summary>
    private void OpenWindowsSecurity_Click(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("windowsdefender:") { UseShellExecute = true });
}
