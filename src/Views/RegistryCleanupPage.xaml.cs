/*
 * Hosts the registry cleanup screen over one view model: it scans when the page is shown or on
 * request, lets the user select all or no entries, and removes the selected ones after a
 * confirmation dialog. The back button returns to the cleaner page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Zenvorix.Views
{
    /// <summary>
    /// RegistryCleanupPage
    /// </summary>
    public sealed partial class RegistryCleanupPage : Page
    {
        /// <summary>
        /// Created once with the page, so every handler below works on the same scan results and
        /// selection.
        /// </summary>
        public Zenvorix.ViewModels.RegistryCleanupViewModel ViewModel { get; } = new Zenvorix.ViewModels.RegistryCleanupViewModel();

        /// <summary>
        /// Page constructor
        /// </summary>
        public RegistryCleanupPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every navigation to the page, so coming back triggers a fresh scan.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e) { await ViewModel.ScanAsync(); }
        private async void Scan_Click(object sender, RoutedEventArgs e) { await ViewModel.ScanAsync(); }
        private void SelectAll_Click(object sender, RoutedEventArgs e) => ViewModel.SelectAll(true);
        private void SelectNone_Click(object sender, RoutedEventArgs e) => ViewModel.SelectAll(false);
        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            // A count of 1 selects the singular title; any other count, zero included, uses the
            // plural form.
            int n = ViewModel.SelectedCount;
            // Close is the default button, so pressing Enter cancels instead of deleting.
            var dlg = new ContentDialog { XamlRoot = this.XamlRoot, Title = n == 1 ? "Supprimer 1 élément du registre ?" : Loc.F($"Supprimer {n} éléments du registre ?"),
                Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = Loc.T("Chaque clé est d'abord exportée dans un fichier .reg : un double-clic sur ce fichier la restaure. ") + Loc.T("Le dossier des sauvegardes est indiqué sur la page Confidentialité.") }, PrimaryButtonText = "Supprimer", CloseButtonText = "Annuler", DefaultButton = ContentDialogButton.Close };
            // Only the primary button removes; cancelling or dismissing the dialog leaves the
            // selection untouched.
            if (await dlg.ShowAsync() == ContentDialogResult.Primary) await ViewModel.RemoveSelectedAsync();
        }
        /// <summary>
        /// If no main window exists, nothing happens.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) => App.MainWindow?.ShowPage(typeof(CleanerPage), null);
    }
}
