/*
 * Backs the memory page: its view model is started when the page is navigated to and stopped when
 * it is left, and the two button handlers await the view model's purge and trim operations.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Zenvorix.ViewModels;

namespace Zenvorix.Views;

public sealed partial class MemoryPage : Page
{
    public MemoryViewModel ViewModel { get; } = new();

    public MemoryPage()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates ActionCombo.
        UiTranslator.LocalizeItems(ActionCombo);
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => ViewModel.Start();

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => ViewModel.Stop();

    /// <summary>
    /// An enabled item is fully opaque; a disabled one is shown at 0.45.
    /// </summary>
    public double WatchOpacity(bool enabled) => enabled ? 1.0 : 0.45;

    private async void Purge_Click(object sender, RoutedEventArgs e) => await ViewModel.PurgeStandbyAsync();

    private async void Trim_Click(object sender, RoutedEventArgs e) => await ViewModel.TrimProgramsAsync();
}
