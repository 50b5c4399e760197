/*
 * Shows where the local log, backups and settings live and their total size, and lets the user
 * open those folders or erase everything. The size is computed off the UI thread when the page
 * loads and again after a deletion. Deletion runs only once the user picks the primary button of a
 * confirmation whose default is cancel. Files that are in use and could not be deleted are counted
 * and added to the refreshed size text.
 */
using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Uninstall;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zenvorix.Views;

/// <summary>
/// Ce qui reste sur ce PC — journal, sauvegardes et réglages — et un bouton pour tout effacer si
/// on ne veut plus laisser la moindre trace. L'action destructrice passe par une confirmation.
/// </summary>
public sealed partial class PrivacyPage : Page
{
    public PrivacyPage()
    {
        InitializeComponent();
        LogFolderLink.Content = AppLog.Folder;
        BackupFolderLink.Content = LeftoverRemover.BackupRoot;
        Loaded += async (_, _) => await ShowSizeAsync();
    }

    private async System.Threading.Tasks.Task ShowSizeAsync()
    {
        // Task.Run keeps the disk walk off the UI thread, and the await resumes on the UI thread
        // so the text can be set.
        long bytes = await System.Threading.Tasks.Task.Run(LocalData.Size);
        LocalDataText.Text = bytes == 0
            ? "Aucune donnée enregistrée pour le moment."
            : Loc.F($"Journal, sauvegardes et réglages : {Format.Bytes(bytes, 1)} sur ce PC.");
    }

    private async void DeleteLocalData_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer toutes vos données locales ?",
            Content = Loc.T("Seront supprimés : le journal, les sauvegardes faites avant chaque suppression (vous ne pourrez plus les restaurer), ")
                      + Loc.T("vos réglages (surveillance mémoire, choix de démarrage, progression des recommandations) ")
                      + Loc.T("et la liste des programmes déclarés connus.\n\nLes fichiers déjà envoyés dans la Corbeille ne sont pas concernés."),
            PrimaryButtonText = "Tout supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        int locked = await System.Threading.Tasks.Task.Run(LocalData.DeleteAll);
        // The size is refreshed first because ShowSizeAsync replaces the text, and the locked-file
        // note is then appended to it.
        await ShowSizeAsync();
        if (locked > 0) LocalDataText.Text += Loc.F($" {locked} fichier(s) en cours d'utilisation n'ont pas pu être supprimés.");
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e) => OpenFolder(AppLog.Folder);
    private void OpenBackups_Click(object sender, RoutedEventArgs e) => OpenFolder(LeftoverRemover.BackupRoot);

    private static void OpenFolder(string folder)
    {
        // Creating the folder first means Explorer opens an empty folder instead of failing when
        // nothing has been written yet; the path is quoted for spaces.
        System.IO.Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }
}
