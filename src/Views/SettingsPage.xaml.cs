/*
 * Runs the settings page: update checks and install, auto-start, interface language, bug and idea
 * reports, and the account area. Setup waits for the page's Loaded event. It fills the account and
 * version text, binds the update-check switch to saved settings, then reads the auto-start state
 * on a background thread before wiring that switch. The update button and ShowReady write to the
 * same status line. The feedback dialog is built in code and stays open until a send succeeds or
 * the user cancels.
 */
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Zenvorix.Services;

namespace Zenvorix.Views
{
    /// <summary>Réglages de Zenvorix : mise à jour, langue, signalement,
    /// adhésion.</summary>
    public sealed partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The accent style marks the button of the current language, and only when the
            // resource exists and is a Style; otherwise both buttons keep their default look.
            if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style)
                && style is Style buttonStyle)
            {
                (Loc.IsEnglish ? EnglishButton : FrenchButton).Style = buttonStyle;
            }

            ShowAccount();

            VersionText.Text = Loc.F($"Version installée : {SelfUpdate.CurrentVersion}");
            // IsOn is assigned before Toggled is subscribed, so setting the saved value does not
            // trigger a save.
            AutoUpdateSwitch.IsOn = AppSettings.Current.CheckAppUpdates;
            AutoUpdateSwitch.Toggled += (_, _) =>
            {
                AppSettings.Current.CheckAppUpdates = AutoUpdateSwitch.IsOn;
                AppSettings.Current.Save();
            };

            // Called before the await below, so an update that is already downloaded is announced
            // at once.
            ShowReady();

            // The auto-start state is read off the UI thread, and the switch is enabled and
            // subscribed only afterwards, so setting its initial value does not run
            // AutoStart_Toggled.
            AutoStartSwitch.IsOn = await Task.Run(() => AutoStart.IsEnabled);
            AutoStartSwitch.IsEnabled = true;
            AutoStartSwitch.Toggled += AutoStart_Toggled;
        }

        private async void AutoStart_Toggled(object sender, RoutedEventArgs e)
        {
            // The user's choice is captured before the switch is disabled, so the background call
            // gets the value that was clicked.
            var wanted = AutoStartSwitch.IsOn;
            AutoStartSwitch.IsEnabled = false;
            // The code treats a null return as success and any other value as the message to
            // display.
            var error = await Task.Run(() => AutoStart.SetEnabled(wanted));
            // The switch follows the state read back, not the requested one. For example, the user
            // turns it on, SetEnabled returns a message and IsEnabled reads false: the message
            // appears and the switch goes back to off.
            var actual = await Task.Run(() => AutoStart.IsEnabled);
            AutoStartError.Text = error ?? "";
            AutoStartError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            if (AutoStartSwitch.IsOn != actual)
            {
                // The handler is removed around the programmatic change so that reverting the
                // switch does not run this method again and retry the change.
                AutoStartSwitch.Toggled -= AutoStart_Toggled;
                AutoStartSwitch.IsOn = actual;
                AutoStartSwitch.Toggled += AutoStart_Toggled;
            }
            AutoStartSwitch.IsEnabled = true;
        }

        /// <summary>Fait connaître une mise à jour prête : le bouton
        /// d'installation et le message de statut.</summary>
        private void ShowReady()
        {
            var ready = SelfUpdate.Ready;
            // With no prepared update, the install button and status line keep their current
            // state.
            if (ready == null) return;
            InstallUpdateText.Text = Loc.F($"Installer la version {ready.Version} et redémarrer");
            InstallUpdateButton.Visibility = Visibility.Visible;
            ShowStatus(Loc.F(
                $"La version {ready.Version} est prête. Sinon, elle s'installera quand vous quitterez Zenvorix."));
        }

        private void ShowStatus(string text)
        {
            UpdateStatus.Text = text;
            UpdateStatus.Visibility = Visibility.Visible;
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdateButton.IsEnabled = false;
            UpdateProgress.IsActive = true;
            ShowStatus("Recherche en cours…");

            var released = await SelfUpdate.CheckAsync();
            UpdateProgress.IsActive = false;
            // The button is enabled again before the result is examined, so a second check is
            // possible in either case.
            CheckUpdateButton.IsEnabled = true;

            if (released == null)
            {
                ShowStatus(Loc.F($"Zenvorix est à jour (version {SelfUpdate.CurrentVersion})."));
                return;
            }
            // ShowReady reads SelfUpdate.Ready, not the value returned by the check.
            ShowReady();
        }

        /// <summary>
        /// When no main window exists, the click does nothing.
        /// </summary>
        private void InstallUpdate_Click(object sender, RoutedEventArgs e) =>
            App.MainWindow?.InstallUpdateNow();

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from non-Button senders, buttons without a string Tag, or the current
            // language are ignored, so only a real change leads to a restart.
            if (sender is not Button button || button.Tag is not string lang || lang == Loc.Language)
                return;

            // The setting is saved before Restart, so the new language survives the restart.
            AppSettings.Current.Language = lang;
            AppSettings.Current.Save();
            App.MainWindow?.Restart();
        }

        private void ReportBug_Click(object sender, RoutedEventArgs e) => OpenFeedback(false);

        private void SuggestIdea_Click(object sender, RoutedEventArgs e) => OpenFeedback(true);

        private async void OpenFeedback(bool idea)
        {
            BugStatus.Visibility = Visibility.Collapsed;
            // Only bug reports read the log. An idea gets an empty string, so log.Length is 0,
            // which unchecks and disables the checkbox and hides the preview.
            var log = idea ? "" : BugReport.ReadLog();

            var message = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 130,
                MaxLength = 4000,
                PlaceholderText = idea
                    ? "Quelle idée pour Zenvorix ? À quoi vous servirait-elle ?"
                    : "Que s'est-il passé ? Que faisiez-vous juste avant ?"
            };
            ScrollViewer.SetVerticalScrollBarVisibility(message, ScrollBarVisibility.Auto);
            var contact = new TextBox
            {
                MaxLength = 190,
                PlaceholderText = "Votre e-mail (facultatif, seulement pour vous répondre)"
            };
            // The box starts checked only when there is log text to attach, and it cannot be
            // checked when there is none.
            var attach = new CheckBox
            {
                Content = "Joindre le journal technique de Zenvorix",
                IsChecked = log.Length > 0,
                IsEnabled = log.Length > 0,
                // Joindre le journal n'a pas de sens pour une idée.
                Visibility = idea ? Visibility.Collapsed : Visibility.Visible
            };
            var preview = new Expander
            {
                Header = "Voir le journal qui serait joint",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Visibility = log.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
                Content = new ScrollViewer
                {
                    MaxHeight = 150,
                    Content = new TextBlock
                    {
                        Text = log,
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true
                    }
                }
            };
            var scope = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75,
                FontSize = 12,
                Text = Loc.F(
                    $"Envoyé à vendor.example : votre message, la version de Zenvorix ({SelfUpdate.CurrentVersion}) et celle de Windows. Rien d'autre que ce que vous voyez ici.")
            };
            var error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            // The danger brush is optional; without it, error text uses the default foreground.
            if (Application.Current.Resources.TryGetValue("DangerBrush", out var dangerValue)
                && dangerValue is Brush dangerBrush) error.Foreground = dangerBrush;

            var content = new StackPanel { Spacing = 12, Width = 480 };
            content.Children.Add(message);
            content.Children.Add(contact);
            content.Children.Add(attach);
            content.Children.Add(preview);
            content.Children.Add(scope);
            content.Children.Add(error);

            // In WinUI a ContentDialog needs the page's XamlRoot to know where to appear.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = idea ? "Proposer une idée" : "Signaler un bug",
                Content = content,
                PrimaryButtonText = "Envoyer",
                CloseButtonText = "Annuler",
                DefaultButton = ContentDialogButton.Primary
            };

            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // The deferral keeps the dialog open until the send finishes, and disabling the
                // button blocks a second send in the meantime.
                var deferral = args.GetDeferral();
                dialog.IsPrimaryButtonEnabled = false;
                var result = await BugReport.SendAsync(
                    message.Text, contact.Text,
                    idea || attach.IsChecked != true ? null : log, idea);
                // A non-null result is the error text. Cancel keeps the dialog open, the text is
                // shown and the button is enabled again for a retry. A null result lets the dialog
                // close.
                if (result != null)
                {
                    args.Cancel = true;
                    error.Text = result;
                    error.Visibility = Visibility.Visible;
                    dialog.IsPrimaryButtonEnabled = true;
                }
                deferral.Complete();
            };

            // Primary comes back only after a successful send, because failures cancel the close.
            // Cancel or Escape leaves the status hidden.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                BugStatus.Text = Loc.T(idea
                    ? "Merci ! Votre idée a bien été envoyée."
                    : "Merci ! Votre signalement a bien été envoyé.");
                BugStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Connecté au compte Cyrilio ou non.</summary>
        private void ShowAccount()
        {
            var signedIn = CyrilioAccount.IsSignedIn;
            // The email appears only when it is non-empty; a signed-in account without one gets
            // the plain signed-in text.
            AccountText.Text = signedIn
                ? CyrilioAccount.Email is { Length: > 0 } email
                    ? Loc.F($"Connecté : {email}")
                    : Loc.T("Connecté")
                : Loc.T("Non connecté");
            // The two action groups are always shown opposite to each other, depending on the
            // sign-in state.
            SignedInActions.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            SignInAction.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SignIn_Click(object sender, RoutedEventArgs e) =>
            App.MainWindow?.ShowSignIn();

        /// <summary>
        /// Opens the account page in the default browser. The launch result is not checked.
        /// </summary>
        private async void ManageAccount_Click(object sender, RoutedEventArgs e) =>
            await Launcher.LaunchUriAsync(new Uri("https://vendor.example/compte/"));

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            await CyrilioAccount.LogoutAsync();
            // The display is refreshed after logout so that the sign-in action appears again.
            ShowAccount();
        }

        /// <summary>Renvoie sur la page constellation du site.</summary>
        private async void Support_Click(object sender, RoutedEventArgs e) =>
            await Launcher.LaunchUriAsync(new Uri("https://vendor.example/zenvorix/#constellation"));
    }
}
