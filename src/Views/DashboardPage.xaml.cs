/*
 * Shows a dashboard: fills StepsGrid with one StepTile per step in the view model, starts the view
 * model when the page is navigated to and stops it when leaving, and sends two buttons to other
 * pages.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using global::Zenvorix.Controls;
using global::Zenvorix.ViewModels;


namespace Zenvorix.Views {
    public sealed partial class DashboardPage: global::Microsoft.UI.Xaml.Controls.Page {
        public DashboardViewModel ViewModel { get; } = new();

        public DashboardPage() {
            InitializeComponent();
            // Tiles fill four columns row by row; for example, step index 5 lands at row 5 / 4 =
            // 1, column 5 % 4 = 1.
            for (var i = 0; i < ViewModel.Steps.Count; i++) {
                var t = new StepTile { Step = ViewModel.Steps[i] };
                Grid.SetRow(t, i / 4);
                Grid.SetColumn(t, i % 4);
                StepsGrid.Children.Add(t);
            }
        }

        /// <summary>
        /// Start here is paired with Stop in OnNavigatedFrom, tying the view model's work to page
        /// navigation.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e) => ViewModel.Start();
        protected override void OnNavigatedFrom(NavigationEventArgs e) => ViewModel.Stop();

        /// <summary>
        /// The null-conditional skips navigation when App.MainWindow is null.
        /// </summary>
        void OpenSystem_Click(object sender, RoutedEventArgs e) => App.MainWindow?.NavigateTo("System", null);
        void OpenProcesses_Click(object sender, RoutedEventArgs e) => App.MainWindow?.NavigateTo("Processes", null);
    }
}
