using System.Diagnostics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Zenvorix.Services;
using Zenvorix.Views;

namespace Zenvorix;

/// <summary>
/// La fenêtre de Zenvorix : le menu des pages et leur cadre, l'écran de mise à jour du
/// démarrage et la connexion au compte, par-dessus. Avec l'icône de la zone de notification,
/// fermer la fenêtre la cache seulement ; « Quitter » ferme vraiment Zenvorix.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Le menu, dans l'ordre : étiquette, titre, icône, page.</summary>
    private static readonly (string Tag, string Title, string Glyph, Type Page)[] Menu =
    [
        ("Dashboard", "Tableau de bord", "\uE80F", typeof(DashboardPage)),
        ("System", "Système", "\uE7F8", typeof(SystemPage)),
        ("Processes", "Processus", "\uE9D9", typeof(ProcessesPage)),
        ("Startup", "Démarrage", "\uE768", typeof(ProcessesPage)),
        ("Memory", "Mémoire", "\uEEA0", typeof(MemoryPage)),
        ("Cleaner", "Nettoyage", "\uE74D", typeof(CleanerPage)),
        ("Uninstaller", "Désinstallation", "\uE71D", typeof(UninstallerPage)),
        ("Updates", "Mises à jour", "\uE895", typeof(UpdatesPage)),
        ("Tools", "Outils", "\uE90F", typeof(ToolsPage)),
        ("Security", "Sécurité", "\uEA18", typeof(SecurityPage)),
        ("Privacy", "Confidentialité", "\uE72E", typeof(PrivacyPage)),
        ("Settings", "Réglages", "\uE713", typeof(SettingsPage)),
    ];

    /// <summary>
    /// Les pages du menu, dans son ordre : étiquette → type de page. Chacune s'ouvre avec une
    /// chaîne en paramètre. UninstallFlowPage et RegistryCleanupPage n'y sont pas : on n'y
    /// arrive que par <see cref="ShowPage"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, Type> Pages { get; } =
        new OrderedDictionary<string, Type>(Menu.Select(m => KeyValuePair.Create(m.Tag, m.Page)));

    private static readonly string IconFile = Path.Combine(AppContext.BaseDirectory, "Assets", "Zenvorix.ico");

    // Lu aussi depuis le thread de la surveillance de la mémoire.
    private volatile TrayIcon? _tray;
    private readonly MemoryWatcher _watcher;
    private bool _exiting;
    private bool _installOnExit = true;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Zenvorix";
        AppWindow.SetIcon(IconFile);
        foreach ((string tag, string title, string glyph, _) in Menu)
        {
            NavigationViewItem item = new() { Content = title, Tag = tag, Icon = new FontIcon { Glyph = glyph } };
            (tag == "Settings" ? Nav.FooterMenuItems : Nav.MenuItems).Add(item);
        }

        UiTranslator.Attach(this);
        // Le traducteur de l'interface ne connaît pas PasswordBox : son en-tête est traduit ici.
        PasswordInput.Header = Loc.T("Mot de passe");
        _tray = TrayIcon.TryCreate(BringToFront, Quit);
        AppWindow.Closing += OnClosing;
        Closed += OnClosed;
        CyrilioAccount.Changed += OnAccountChanged;
        MaintenancePlan.StepValidated += OnStepValidated;
        // La surveillance de la mémoire vit avec la fenêtre principale.
        _watcher = new MemoryWatcher(ProposeMemoryAction);

        NavigateTo("Dashboard", null);
    }

    public bool HasTrayIcon => _tray is not null;

    /// <summary>Vrai quand l'écran de mise à jour ne couvre pas la fenêtre.</summary>
    public bool UpdateScreenHidden => UpdateScreen.Visibility == Visibility.Collapsed;

    // ─── Navigation ──────────────────────────────────────────────

    /// <summary>
    /// Ouvre la page d'une étiquette de <see cref="Pages"/>. Sans paramètre, la page reçoit son
    /// étiquette en minuscules : « Startup » ouvre ProcessesPage sur son onglet Démarrage.
    /// </summary>
    public void NavigateTo(string tag, string? parameter)
    {
        Select(tag);
        Navigate(Pages[tag], parameter ?? tag.ToLowerInvariant());
    }

    /// <summary>Ouvre une page par son type ; le menu marque sa première entrée, s'il en a une.</summary>
    public void ShowPage(Type pageType, object? parameter = null)
    {
        if (Menu.FirstOrDefault(m => m.Page == pageType).Tag is { } tag) Select(tag);
        Navigate(pageType, parameter);
    }

    private void Navigate(Type pageType, object? parameter)
    {
        ContentFrame.Navigate(pageType, parameter);
        // Pas de bouton retour : l'historique ne ferait que retenir les paramètres des pages.
        ContentFrame.BackStack.Clear();
    }

    private void Select(string tag) =>
        Nav.SelectedItem = Nav.MenuItems.Concat(Nav.FooterMenuItems)
            .OfType<NavigationViewItem>().First(i => (string)i.Tag == tag);

    private void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is string tag) NavigateTo(tag, null);
    }

    /// <summary>Une étape du plan d'entretien vient d'être validée : on le dit, avec la suivante.</summary>
    private void OnStepValidated(object? sender, MaintenancePlan.Step step) => DispatcherQueue.TryEnqueue(() =>
    {
        MaintenancePlan.Step? next = MaintenancePlan.Steps.FirstOrDefault(s => MaintenancePlan.DoneAt(s) is null);
        StepInfo.Message = Loc.F($"Étape validée : {Loc.T(step.Title)}") + (next is null ? "" : Loc.F($" · Suivante : {Loc.T(next.Title)}"));
        StepInfo.IsOpen = true;
    });

    private void ShowPlan_Click(object sender, RoutedEventArgs e)
    {
        StepInfo.IsOpen = false;
        NavigateTo("Dashboard", null);
    }

    // ─── Compte Cyrilio ──────────────────────────────────────────

    /// <summary>Le compte a changé (pas forcément sur le thread de l'interface) : la page Réglages, qui l'affiche, est rechargée.</summary>
    private void OnAccountChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        if (ContentFrame.Content is SettingsPage) ShowPage(typeof(SettingsPage));
    });

    public void ShowSignIn()
    {
        PasswordInput.Password = "";
        SignInError.Visibility = Visibility.Collapsed;
        SignInOverlay.Visibility = Visibility.Visible;
        EmailInput.Focus(FocusState.Programmatic);
    }

    public void HideSignIn() => SignInOverlay.Visibility = Visibility.Collapsed;

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        SignInProgress.IsActive = true;
        SignInError.Visibility = Visibility.Collapsed;
        string? error = await CyrilioAccount.LoginAsync(EmailInput.Text, PasswordInput.Password);
        SignInProgress.IsActive = false;
        SignInButton.IsEnabled = true;
        if (error is null)
        {
            HideSignIn();
            return;
        }
        SignInError.Text = error;
        SignInError.Visibility = Visibility.Visible;
    }

    private void SignInLater_Click(object sender, RoutedEventArgs e) => HideSignIn();

    private async void Register_Click(object sender, RoutedEventArgs e) =>
        await Launcher.LaunchUriAsync(new Uri(CyrilioAccount.RegisterPage));

    private async void Forgot_Click(object sender, RoutedEventArgs e) =>
        await Launcher.LaunchUriAsync(new Uri(CyrilioAccount.ForgotPage));

    // ─── Mise à jour de Zenvorix ─────────────────────────────────

    /// <summary>Montre l'écran de mise à jour ; sans progression connue, la barre tourne.</summary>
    public void ShowUpdateScreen(string text, double? progress)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => ShowUpdateScreen(text, progress));
            return;
        }
        UpdateText.Text = text;
        UpdateBar.IsIndeterminate = progress is null;
        UpdateBar.Value = progress ?? 0;
        UpdateScreen.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Recherche et installation au démarrage, si le réglage le permet. Vrai quand l'installateur
    /// est lancé : il fermera puis relancera Zenvorix. Sinon l'écran est caché et Zenvorix s'ouvre.
    /// </summary>
    public async Task<bool> UpdateAtStartupAsync()
    {
        if (!AppSettings.Current.CheckAppUpdates) return false;
        try
        {
            if (await SelfUpdate.UpdateAtStartupAsync(ShowUpdateScreen)) return true;
        }
        catch (Exception ex)
        {
            // Verrou des tests ou échec imprévu : l'échec est noté, la fenêtre reste utilisable.
            AppLog.Error("Mise à jour au démarrage", ex);
        }
        UpdateScreen.Visibility = Visibility.Collapsed;
        return false;
    }

    /// <summary>Installe la mise à jour téléchargée, qui relance Zenvorix une fois posée.</summary>
    public void InstallUpdateNow()
    {
        try
        {
            if (SelfUpdate.Install(relaunch: true)) Quit();
        }
        catch (TestSafetyException)
        {
        }
    }

    // ─── Fenêtre, icône, sortie ──────────────────────────────────

    /// <summary>Montre la fenêtre et la passe au premier plan (icône, second lancement).</summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        AppWindow.Show();
        Activate();
    }

    /// <summary>Après un changement de langue : ce programme relancé, puis fermé.</summary>
    public void Restart()
    {
        // La nouvelle instance attend la fin de celle-ci (Program.RelaunchArgument).
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, Program.RelaunchArgument))?.Dispose();
        // Une mise à jour installée maintenant, sans relance, fermerait la nouvelle instance.
        _installOnExit = false;
        Quit();
    }

    /// <summary>Fermeture réelle, comme « Quitter », sans sortir du programme : le test s'en charge.</summary>
    public void CloseForTest()
    {
        _exiting = true;
        Close();
    }

    public void RemoveTrayForTest() => RemoveTray();

    private void RemoveTray()
    {
        _tray?.Dispose();
        _tray = null;
    }

    /// <summary>Sortie réelle, depuis le menu de l'icône ou après une installation.</summary>
    private void Quit()
    {
        _exiting = true;
        Close();
        Application.Current.Exit();
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exiting || _tray is null) return;
        // L'icône reste : Zenvorix continue en arrière-plan.
        args.Cancel = true;
        sender.Hide();
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        CyrilioAccount.Changed -= OnAccountChanged;
        MaintenancePlan.StepValidated -= OnStepValidated;
        _watcher.Dispose();
        RemoveTray();
        // Promis par les réglages : une mise à jour téléchargée s'installe quand on quitte.
        if (_installOnExit && SelfUpdate.Ready is not null)
        {
            try { SelfUpdate.Install(relaunch: false); }
            catch (TestSafetyException) { }
        }
    }

    /// <summary>Proposition de la surveillance de la mémoire (thread de fond) : une notification de l'icône.</summary>
    private void ProposeMemoryAction(string text, Action run)
    {
        if (_tray is { } tray) tray.Notify(text, run);
        else AppLog.Info(text);
    }
}
