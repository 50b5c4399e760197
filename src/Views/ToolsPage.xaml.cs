/*
 * Runs the code-behind for a page of system tools split into repair and maintenance tabs, all
 * bound to one shared view model. Navigation loads the view model and can open the maintenance
 * tab. Tool buttons may first show a confirmation dialog, then hand the tool to the view model to
 * run or to carry out a follow-up step.
 */
using System.Threading.Tasks;
using Zenvorix.Services.Tools;
using Zenvorix.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Zenvorix.Views;

public sealed partial class ToolsPage : Page
{
    public ToolsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The page binds to a static shared instance, so tool state outlives the page and is the same
    /// on every visit.
    /// </summary>
    public ToolsViewModel ViewModel => ToolsViewModel.Shared;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Le plan de maintenance ouvre la page sur l'onglet « maintenance ».
        if (e.Parameter is "maintenance")
        {
            // Selecting the tab is deferred to the Loaded event, which fires once the page's
            // visual tree is built.
            Loaded += SelectMaintenanceTab;
        }
        // Disques, points de restauration et dernier test de mémoire ; active les boutons.
        await ViewModel.LoadAsync();
    }

    private void SelectMaintenanceTab(object sender, RoutedEventArgs e)
    {
        // The handler detaches itself so that the tab is forced only on this load and not on later
        // loads.
        Loaded -= SelectMaintenanceTab;
        Tabs.SelectedItem = MaintenanceTab;
    }

    private void Tabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Only two lists exist, so any tab other than maintenance shows the repair list.
        var maintenance = sender.SelectedItem == MaintenanceTab;
        RepairList.Visibility = maintenance ? Visibility.Collapsed : Visibility.Visible;
        MaintenanceList.Visibility = maintenance ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the action, and only the exact string "secondary" selects the
        // secondary one.
        if (sender is not FrameworkElement element || element.DataContext is not ToolItem tool || element.Tag is not string action) return;
        var secondary = action == "secondary";
        (string? Title, string? Text) confirm = tool.Id switch
        {
            "network" when secondary => ("Réinitialiser les réglages réseau ?", "Les réglages réseau de Windows seront remis à zéro (Winsock et TCP/IP). Un redémarrage sera nécessaire. Les adresses IP fixes que vous auriez configurées devront être ressaisies."),
            "memtest" => ("Programmer le test de mémoire ?", "Le test aura lieu au prochain redémarrage et prendra 10 à 20 minutes avant que Windows démarre."),
            _ => (null, null),
        };
        // Only a secondary network action or a memtest action asks first; any other tool, such as
        // a primary network action, runs at once.
        if (confirm.Title is not null && !await ConfirmAsync(confirm.Title, confirm.Text, "Continuer")) return;
        await ViewModel.RunAsync(tool, secondary);
    }

    private async void FollowUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not ToolItem tool) return;
        // A restart follow-up never reaches the view model and ends here whether or not the user
        // confirms.
        if (tool.Result?.FollowUp == ToolFollowUp.Restart)
        {
            // Il faut que ce soit confirmé : un redémarrage ne se rattrape pas.
            if (await ConfirmAsync("Redémarrer maintenant ?", "Enregistrez votre travail : le PC redémarrera dans 5 secondes.", "Redémarrer"))
            {
                ToolsService.Restart();
            }
            return;
        }
        if (tool.Result?.FollowUp == ToolFollowUp.EnableSystemProtection
            && !await ConfirmAsync("Réactiver la restauration du système ?",
                Loc.T("Zenvorix va retirer le blocage éventuel (après l'avoir sauvegardé en .reg) et activer la protection du disque système. ") +
                Loc.T("Windows réservera environ 2 % du disque pour les points de restauration."), Loc.T("Réactiver"))) return;
        await ViewModel.FollowUpAsync(tool);
    }

    private async Task<bool> ConfirmAsync(string title, string text, string action)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = action,
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button counts as consent; Cancel, which is also the default button, and
        // closing the dialog any other way all return false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Tracking stops because the shared view model lives on after the page is gone.
        Bindings.StopTracking();
    }

}
