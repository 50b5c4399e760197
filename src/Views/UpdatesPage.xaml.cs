namespace Zenvorix.Views
{
    public sealed partial class UpdatesPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// The view model is one shared instance, so scan results and selections outlive this page.
        /// </summary>
        public Zenvorix.ViewModels.UpdatesViewModel ViewModel => Zenvorix.ViewModels.UpdatesViewModel.Shared;

        public UpdatesPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Only the "drivers" parameter changes the tab. Any other parameter, or none, leaves
            // the default tab.
            if (e.Parameter is string target && target == "drivers")
            {
                Loaded += SelectDriversTab;
            }
        }

        private void SelectDriversTab(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The handler removes itself first, so later Loaded events of the same page do not
            // force the drivers tab again.
            Loaded -= SelectDriversTab;
            // Only the tab is selected here. Panel visibility is set by Tabs_SelectionChanged.
            DriversTab.IsSelected = true;
        }

        protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // The shared view model outlives the page. StopTracking detaches the compiled bindings
            // so it stops updating this page.
            Bindings.StopTracking();
        }

        private void Tabs_SelectionChanged(Microsoft.UI.Xaml.Controls.SelectorBar sender, Microsoft.UI.Xaml.Controls.SelectorBarSelectionChangedEventArgs args)
        {
            // Any other selection, including none, shows the software panel.
            var showDrivers = sender.SelectedItem == DriversTab;
            SoftwarePanel.Visibility = showDrivers ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            DriversPanel.Visibility = showDrivers ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private async void ScanSoftware_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await ViewModel.ScanSoftwareAsync();
        }

        private void Ignore_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The clicked button's DataContext is its row item. Any other sender does nothing.
            if (sender is Microsoft.UI.Xaml.FrameworkElement element
                && element.DataContext is Zenvorix.ViewModels.SoftwareUpdateItem item)
            {
                ViewModel.Ignore(item);
            }
        }

        private void ShowIgnored_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ViewModel.ShowIgnored();
        }

        private async void UpdateSoftware_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The count is read before the dialog opens. Example: 1 gives "Mettre à jour 1
            // logiciel ?", 3 gives "Mettre à jour 3 logiciels ?", and 0 takes the plural form.
            var count = ViewModel.SelectedSoftwareCount;
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = count == 1
                    ? "Mettre à jour 1 logiciel ?"
                    : Zenvorix.Loc.F($"Mettre à jour {count} logiciels ?"),
                Content = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    Text = Zenvorix.Loc.T("Les mises à jour sont installées une par une, en mode silencieux. Fermez les logiciels concernés avant de continuer. ") + Zenvorix.Loc.T("Certains installeurs peuvent demander une autorisation administrateur."),
                },
                PrimaryButtonText = "Mettre à jour",
                CloseButtonText = "Annuler",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            };

            // Only the primary button starts the update. Annuler or closing the dialog does
            // nothing.
            if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                await ViewModel.UpdateSelectedSoftwareAsync();
            }
        }

        private async void ScanDrivers_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await ViewModel.ScanDriversAsync();
        }

        private async void InstallDrivers_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var count = ViewModel.SelectedDriverCount;
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = count == 1
                    ? "Installer 1 pilote ?"
                    : Zenvorix.Loc.F($"Installer {count} pilotes ?"),
                Content = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    Text = Zenvorix.Loc.T("Les pilotes proviennent de Windows Update. Un redémarrage peut être nécessaire. ") + Zenvorix.Loc.T("En cas de problème, Windows permet de revenir au pilote précédent (Gestionnaire de périphériques > Propriétés > Pilote > Restaurer)."),
                },
                PrimaryButtonText = "Installer",
                CloseButtonText = "Annuler",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            };

            if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                await ViewModel.InstallSelectedDriversAsync();
            }
        }

        private void OpenLog_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.FrameworkElement element
                && element.DataContext is Zenvorix.ViewModels.SoftwareUpdateItem item
                && item.LogPath is string path
                && System.IO.File.Exists(path))
            {
                // The path is quoted so that a path with spaces reaches Notepad as one argument.
                // The existence check keeps Notepad from opening on a missing file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true });
            }
        }

        private void DisableTelemetry_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ViewModel.DisableWingetTelemetry();
        }

        private void OpenAppInstaller_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // A URI is not an executable, so UseShellExecute must be true for the system protocol
            // handler to open it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-windows-store://pdp/?productid=9NBLGGH4NNS1") { UseShellExecute = true });
        }

        private void OpenWindowsUpdate_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
        }

        private void Elevate_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Zenvorix.Services.Elevation.RestartElevated();
        }
    }
}
