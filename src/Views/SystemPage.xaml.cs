/*
 * The page creates its own SystemViewModel and loads it on each navigation to the page. The
 * refresh button reloads it with refresh set to true, and the copy button puts the view model's
 * ReportText on the clipboard as plain text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using Windows.ApplicationModel.DataTransfer;
using Zenvorix.Models;
using Zenvorix.ViewModels;

namespace Zenvorix.Views;

public sealed partial class SystemPage : Page
{
    public SystemViewModel ViewModel { get; } = new();

    public SystemPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e) => await ViewModel.LoadAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync(refresh: true);

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = ViewModel.ReportText;
        // With no report text yet, the method returns and the clipboard keeps its current
        // contents.
        if (text is null)
            return;

        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }
}
