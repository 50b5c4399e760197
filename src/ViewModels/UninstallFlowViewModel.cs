/*
 * Runs a step-by-step uninstall of one installed program through four visible steps: an optional
 * restore point, the program's own uninstaller (or a forced skip of it), a leftover scan, and
 * removal of the leftovers the user ticks. StartAsync runs the first three steps in order. It
 * returns to the Ready phase whenever a step is declined or fails, and leaves a ReadyMessage
 * explaining why. From the Review phase, the page then calls RemoveSelectedAsync or
 * FinishWithoutRemoving. Phase is the state the page follows, and each change of it re-raises the
 * Is flags and CanLeave. Folder anchors are captured before the uninstaller runs, kept in a field,
 * and handed to the scan afterwards.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;

using Zenvorix.Helpers;
using Zenvorix.Services;
using Zenvorix.Services.Uninstall;

using Microsoft.UI.Xaml.Media;

namespace Zenvorix.ViewModels;

/// <summary>
/// Le mode pas-à-pas : point de restauration, désinstalleur, analyse,
/// puis suppression des restes choisis.
/// </summary>
public sealed partial class UninstallFlowViewModel : ObservableObject
{
    /// <summary>
    /// Carries the target program and the list of all installed programs; both anchor capture and
    /// the scan receive that list.
    /// </summary>
    private readonly UninstallRequest _request;
    /// <summary>
    /// This token is passed to anchor capture and to the scan, and Cancel signals it; the
    /// uninstaller launch and the removal are not given it.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// A new one is created for each wait, and ContinueAfterUninstaller completes it; while it is
    /// still null, calling Continue does nothing.
    /// </summary>
    private TaskCompletionSource? _continueSignal;
    /// <summary>
    /// Captured before the uninstaller runs and then given to the scan; it stays null if the
    /// capture threw.
    /// </summary>
    private IReadOnlyList<LeftoverAnchor>? _anchors;

    public UninstallFlowViewModel(UninstallRequest request)
    {
        _request = request;
        // Restore points are offered, and pre-ticked, only when the process is elevated; otherwise
        // RunRestorePointAsync marks the step skipped with a note about administrator rights.
        CanCreateRestorePoint = Elevation.IsElevated;
        CreateRestorePoint = Elevation.IsElevated;

        // With no uninstaller, force mode is switched on and the choice is locked; with one, it
        // starts off and the user may tick it.
        CanChooseForceMode = Program.HasUninstaller;
        ForceMode = !Program.HasUninstaller;
    }

    public InstalledProgram Program => _request.Program;
    public string Name => Program.Name;

    /// <summary>
    /// Joins the publisher, the localized version and the size with " · " and drops missing parts.
    /// For example, a null publisher, version "2.1" and a known size give "version 2.1 ·
    /// &lt;size&gt;"; an empty version string is dropped by the Length &gt; 0 pattern.
    /// </summary>
    public string Details => string.Join(
        " · ",
        new[] { Program.Publisher, Program.Version is { Length: > 0 } v ? Loc.F($"version {v}") : null, Program.SizeBytes is { } bytes ? Format.Bytes(bytes, 1) : null }
        .Where(x => x != null));

    public string Location => Program.InstallLocation ?? "Emplacement non déclaré";
    public FlowStep RestoreStep { get; } = new("Point de restauration");
    public FlowStep UninstallerStep { get; } = new("Désinstalleur du programme");
    public FlowStep ScanStep { get; } = new("Recherche des restes");
    public FlowStep CleanupStep { get; } = new("Suppression des restes");
    public ObservableCollection<LeftoverItem> Leftovers { get; } = [];

    /// <summary>
    /// La fenêtre pose ici sa question (titre, texte) et rend la réponse de l'utilisateur.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmAsync { get; set; }

    [ObservableProperty]
    private ImageSource? icon;

    [ObservableProperty]
    private FlowPhase phase;

    [ObservableProperty]
    private bool createRestorePoint;

    [ObservableProperty]
    private bool canCreateRestorePoint;

    [ObservableProperty]
    private bool forceMode;

    [ObservableProperty]
    private bool canChooseForceMode;

    [ObservableProperty]
    private string workingText = "";

    [ObservableProperty]
    private bool showWaitingHint;

    [ObservableProperty]
    private string readyMessage = "";

    [ObservableProperty]
    private string leftoverSummary = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReviewNote))]
    private string reviewNote = "";

    [ObservableProperty]
    private string doneTitle = "";

    [ObservableProperty]
    private string doneText = "";

    [ObservableProperty]
    private string? backupFolder;

    /// <summary>
    /// These flags are computed from Phase and raise no notifications of their own; OnPhaseChanged
    /// raises them all together.
    /// </summary>
    public bool IsReady => Phase == FlowPhase.Ready;
    public bool IsWorking => Phase == FlowPhase.Working;
    public bool IsWaiting => Phase == FlowPhase.WaitingUninstaller;
    public bool IsReview => Phase == FlowPhase.Review;
    public bool IsDone => Phase == FlowPhase.Done;
    /// <summary>
    /// HasReadyMessage and HasBackup are raised by the partial change hooks below, and
    /// HasReviewNote by the NotifyPropertyChangedFor attribute.
    /// </summary>
    public bool HasReadyMessage => ReadyMessage.Length > 0;
    public bool HasReviewNote => ReviewNote.Length > 0;
    public bool HasBackup => BackupFolder != null;

    /// <summary>
    /// True when leaving the page loses nothing : before the start, or once done.
    /// </summary>
    public bool CanLeave => Phase is FlowPhase.Ready or FlowPhase.Done;

    /// <summary>
    /// Recounted on every read; UpdateSelectionSummary raises its change notification.
    /// </summary>
    public int SelectedCount => Leftovers.Count(l => l.IsSelected);

    /// <summary>
    /// The programme's icon, when there is one.
    /// </summary>
    public async Task LoadIconAsync() => Icon = await IconCache.GetAsync(Program.IconPath, 48);

    partial void OnPhaseChanged(FlowPhase value)
    {
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsReview));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(CanLeave));
    }

    partial void OnReadyMessageChanged(string value) => OnPropertyChanged(nameof(HasReadyMessage));

    partial void OnBackupFolderChanged(string? value) => OnPropertyChanged(nameof(HasBackup));

    /// <summary>
    /// Launches the uninstallation, then the leftover scan.
    /// </summary>
    public async Task StartAsync()
    {
        // Clears the message left by an earlier refused attempt and resets the four steps, so a
        // retry starts from a clean list.
        ReadyMessage = "";

        foreach (var step in new[] { RestoreStep, UninstallerStep, ScanStep, CleanupStep })
            step.Set(StepStatus.Pending, "");

        Phase = FlowPhase.Working;

        // A refused restore point returns to Ready before anything has been changed.
        if (!await RunRestorePointAsync())
        {
            Phase = FlowPhase.Ready;
            return;
        }

        try
        {
            // A failed capture is only logged and the flow goes on; the scan then receives null
            // anchors.
            _anchors = await Task.Run(() => LeftoverScanner.CaptureAnchors(Program, _request.AllPrograms, _cts.Token));
        }
        catch (Exception ex)
        {
            AppLog.Error($"Relevé des dossiers de « {Program.Name} »", ex);
        }

        if (ForceMode)
        {
            UninstallerStep.Set(StepStatus.Skipped, "Mode forcé : désinstalleur ignoré");

            // Nothing is uninstalled in force mode, so if the program is still registered, the
            // review page warns that removing the ticked items removes the program itself.
            ReviewNote = Program.IsStillRegistered()
                ? Loc.F($"Mode forcé : en supprimant les éléments cochés, Zenvorix retire « {Program.Name} » lui-même (tout est sauvegardé avant).")
                : "";
        }
        else if (!await RunUninstallerAsync())
        {
            // The uninstaller was refused, missing or broken. ReadyMessage explains which, and
            // ForceMode may already be on for the next attempt.
            Phase = FlowPhase.Ready;
            return;
        }

        // Reached either in force mode, or after the wait for the uninstaller ended through its
        // own completion or the user's Continue.
        await ScanAsync();
    }

    /// <summary>
    /// Creates the restore point when asked. When Windows refuses (a setting,
    /// policy or protection), the user chooses whether to go on without it.
    /// </summary>
    private async Task<bool> RunRestorePointAsync()
    {
        // The box can be off by choice or because it can't be ticked without elevation; the detail
        // text says which.
        if (!CreateRestorePoint)
        {
            RestoreStep.Set(StepStatus.Skipped,
                CanCreateRestorePoint ? "Non demandé" : "Nécessite les droits administrateur");

            return true;
        }

        RestoreStep.Set(StepStatus.Running, "Création en cours…");
        WorkingText = "Création du point de restauration Windows… Cela peut prendre une minute.";

        var result = await Task.Run(() => RestorePointService.Create(
            Loc.F($"Zenvorix — avant désinstallation de {Program.Name}"), 1));

        // Requested counts as success as well, so the flow goes on; only the detail text differs.
        if (result is RestorePointResult.Created or RestorePointResult.Requested)
        {
            RestoreStep.Set(StepStatus.Done, result is RestorePointResult.Created ? "Créé" : "Demandé à Windows");
            return true;
        }

        // A policy block and disabled protection get specific explanations; any other result gets
        // the generic one.
        var reason = result switch
        {
            RestorePointResult.DisabledByPolicy =>
                "La restauration du système est bloquée par une stratégie Windows sur ce PC (souvent ajoutée par un logiciel d'optimisation). Vous pouvez la réactiver dans Outils › Entretien.",
            RestorePointResult.ProtectionDisabled =>
                "La protection du système semble désactivée sur ce PC : Windows n'a pas créé de point de restauration.",
            _ => "Windows n'a pas pu créer de point de restauration.",
        };

        RestoreStep.Set(StepStatus.Failed, "Non créé");

        // With no ConfirmAsync handler set, the answer counts as no, so the flow never goes on
        // without a restore point unless the user agreed.
        var proceed = ConfirmAsync is not null &&
                       await ConfirmAsync(
                       "Continuer sans point de restauration ?",
                       reason + Loc.T(" Les restes supprimés seront tout de même sauvegardés (registre exporté, fichiers dans la Corbeille)."));

        if (!proceed)
            RestoreStep.Set(StepStatus.Pending, ""); // reset for the next attempt

        return proceed;
    }

    private async Task<bool> RunUninstallerAsync()
    {
        UninstallerStep.Set(StepStatus.Running, "Lancement…");

        // MSI uninstaller whose cached .msi/.msp file is missing : its uninstall would need the
        // installation source (a disc or the original file), so it can't work. Switch to forced
        // mode instead and let the user start again.
        if (Program.MsiProductCode is { } productCode && await Task.Run(() => MsiRegistration.IsCachedPackageMissing(productCode)))
        {
            UninstallerStep.Set(StepStatus.Pending, "");
            ForceMode = true;

            ReadyMessage = Loc.T("Le désinstalleur de ce programme est cassé : Windows a perdu son fichier d'installation et vous demanderait ") +
                           Loc.T("le disque ou le fichier d'origine. Le mode forcé a été activé : Zenvorix va retirer le programme lui-même ") +
                           Loc.T("(fichiers, registre et inscription Windows Installer), en sauvegardant tout.");

            AppLog.Info($"Désinstalleur .msi cassé pour « {Program.Name} » (fichier en cache manquant) : mode forcé proposé.");
            return false;
        }

        // Launch runs off the UI thread and returns a result together with a process, which may be
        // null.
        var (launchResult, process) = await Task.Run(() => UninstallRunner.Launch(Program));

        // Only these three results return early; every other result falls through to the waiting
        // phase.
        switch (launchResult)
        {
            case LaunchResult.Cancelled:
                UninstallerStep.Set(StepStatus.Pending, "");
                ReadyMessage = "L'autorisation administrateur a été refusée : rien n'a été modifié.";
                return false;

            case LaunchResult.NotFound:
                UninstallerStep.Set(StepStatus.Pending, "");
                // Turning ForceMode on here makes the next StartAsync skip the uninstaller and go
                // straight to the scan.
                ForceMode = true;
                ReadyMessage = "Le désinstalleur de ce programme est introuvable (programme déjà supprimé ou endommagé). Le mode forcé a été activé : Zenvorix recherchera directement les restes.";
                return false;

            case LaunchResult.Failed:
                UninstallerStep.Set(StepStatus.Pending, "");
                ReadyMessage = "Le désinstalleur n'a pas pu être lancé. Vous pouvez essayer le mode forcé.";
                return false;
        }

        UninstallerStep.Set(StepStatus.Running, "En cours");
        // While in this phase, ContinueAfterUninstaller can end the wait below.
        Phase = FlowPhase.WaitingUninstaller;

        await WaitForUninstallerAsync(process);
        // Disposed after the wait whatever ended it; the null-conditional covers a launch that
        // returned no process.
        process?.Dispose();

        // Registration is checked again because the wait can end through Continue while the
        // program is still installed.
        var stillThere = await Task.Run(Program.IsStillRegistered);
        // The step is marked Done in both cases; a program that is still installed is reported
        // through the detail text and ReviewNote, not as a failure.
        UninstallerStep.Set(StepStatus.Done, stillThere ? "Non terminé : programme toujours installé" : "Programme désinstallé");

        ReviewNote = stillThere
            ? Loc.F($"Le désinstalleur d'origine n'est pas allé au bout : « {Program.Name} » est toujours installé. ") +
              Loc.T("En supprimant les éléments cochés, Zenvorix le retire de force (tout est sauvegardé avant).")
            : "";

        // Returns true even when the program is still installed, so the scan still runs and forced
        // removal stays possible.
        return true;
    }

    /// <summary>
    /// Waits until the user clicks Continue, or until the uninstaller is
    /// clearly finished : registry key gone and process exited, or key gone for 30 s.
    /// </summary>
    private async Task WaitForUninstallerAsync(Process? process)
    {
        // The hint and the signal are reset on every wait, so an earlier hint or click doesn't
        // carry over.
        ShowWaitingHint = false;
        _continueSignal = new TaskCompletionSource();

        // Per condition, the moment it was first seen.
        DateTime? exitedWhileRegisteredAt = null; // launcher finished but key still there
        DateTime? unregisteredAt = null;        // key gone but process still running (cleanup)

        while (true)
        {
            // Polls about once a second; a Continue click wins the race and returns at once.
            if (await Task.WhenAny(Task.Delay(1000), _continueSignal.Task) == _continueSignal.Task)
                return;

            var registered = await Task.Run(Program.IsStillRegistered);
            var exited = HasExited(process);

            if (!registered)
            {
                // Keeps the first moment the key was seen missing.
                unregisteredAt ??= DateTime.Now;

                // For example, if the key disappears at t=0 while the process keeps running, the
                // poll just after t=30 s returns anyway.
                if (exited || DateTime.Now - unregisteredAt > TimeSpan.FromSeconds(30))
                    return; // key gone, and the process exited or 30 s went by
            }
            else
            {
                if (exited)
                {
                    // For example, if the launcher exits at t=0 with the key still present, polls
                    // after t=3 s show the hint, but the loop keeps waiting for the key to go or
                    // for Continue.
                    exitedWhileRegisteredAt ??= DateTime.Now;

                    if (DateTime.Now - exitedWhileRegisteredAt > TimeSpan.FromSeconds(3))
                        ShowWaitingHint = true;
                }
            }
        }
    }

    /// <summary>
    /// A null process counts as exited, so the wait then depends only on the registry key. Errors
    /// while reading HasExited also count as exited.
    /// </summary>
    private static bool HasExited(Process? process)
    {
        if (process is null)
            return true;

        try
        {
            return process.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// TrySetResult makes repeated clicks, or a click after the wait has ended, harmless.
    /// </summary>
    public void ContinueAfterUninstaller() => _continueSignal?.TrySetResult();

    private async Task ScanAsync()
    {
        // Entered from the waiting phase or directly from the force-mode path; either way the page
        // shows the working view again.
        Phase = FlowPhase.Working;
        WorkingText = "Recherche des restes : dossiers, registre, types de fichiers, clic droit, pare-feu, raccourcis, services et tâches planifiées…";
        ScanStep.Set(StepStatus.Running, "Analyse…");

        IReadOnlyList<Leftover> leftovers;
        try
        {
            leftovers = await Task.Run(() => LeftoverScanner.Scan(Program, _request.AllPrograms, _cts.Token, _anchors, null));
        }
        catch (Exception ex)
        {
            // A failed search ends the flow as failed, never as a clean PC.
            AppLog.Error($"Recherche des restes de « {Program.Name} »", ex);
            ScanStep.Set(StepStatus.Failed, "Échec de l'analyse");
            CleanupStep.Set(StepStatus.Skipped, "Rien à supprimer");

            Finish(
                "Désinstallation terminée",
                Loc.F($"La recherche des restes de « {Program.Name} » a échoué : aucun reste n'a été supprimé."));

            return;
        }

        // Drops any items from an earlier scan before filling in the new results.
        Leftovers.Clear();

        foreach (var leftover in leftovers)
        {
            var item = new LeftoverItem(leftover);
            // Any property change on an item, such as ticking it, refreshes the summary and
            // SelectedCount.
            item.PropertyChanged += (_, _) => UpdateSelectionSummary();
            Leftovers.Add(item);
        }

        // An empty result ends the flow at once with no backup folder, skipping Review.
        if (Leftovers.Count == 0)
        {
            ScanStep.Set(StepStatus.Done, "Aucun reste");
            CleanupStep.Set(StepStatus.Skipped, "Rien à supprimer");

            Finish(
                "Désinstallation terminée",
                Loc.F($"Aucun reste de « {Program.Name} » n'a été trouvé. Votre PC est propre."),
                backup: null);

            return;
        }

        ScanStep.Set(StepStatus.Done, Leftovers.Count == 1 ? "1 élément trouvé" : Loc.F($"{Leftovers.Count} éléments trouvés"));
        UpdateSelectionSummary();
        Phase = FlowPhase.Review;
    }

    private void UpdateSelectionSummary()
    {
        // Selected items with unknown size count as 0. For example, sizes 1000, null and 500 give
        // 1500 bytes; a total of 0 omits the size part.
        var bytes = Leftovers.Where(l => l.IsSelected).Sum(l => l.Leftover.Size ?? 0);

        LeftoverSummary = Loc.F($"{Leftovers.Count} éléments trouvés · {SelectedCount} sélectionnés") +
            (bytes > 0 ? " · " + Format.Bytes(bytes, 1) : "");

        OnPropertyChanged(nameof(SelectedCount));
    }

    /// <summary>
    /// Each assignment raises that item's PropertyChanged, so the summary is rebuilt once per item.
    /// </summary>
    public void SelectAll(bool selected)
    {
        foreach (var leftover in Leftovers)
            leftover.IsSelected = selected;
    }

    public async Task RemoveSelectedAsync()
    {
        // A snapshot of the selection is taken before the work starts, so later ticks don't change
        // what is removed.
        var selected = Leftovers.Where(l => l.IsSelected).Select(l => l.Leftover).ToList();

        // With nothing ticked, the call returns and the page stays in Review.
        if (selected.Count == 0)
            return;

        Phase = FlowPhase.Working;
        WorkingText = "Sauvegarde puis suppression des restes…";
        CleanupStep.Set(StepStatus.Running, $"0 / {selected.Count}");

        // Progress<int> is created here, before Task.Run, so its callback runs through this
        // caller's synchronization context. For example, 2 of 5 done shows "2 / 5".
        var progress = new Progress<int>(done => CleanupStep.Detail = $"{done} / {selected.Count}");

        var report = await Task.Run(() => LeftoverRemover.Remove(Program.Name, selected, progress));

        // A single failure marks the whole step Failed, while still reporting how many items
        // succeeded.
        CleanupStep.Set(report.Failed == 0 ? StepStatus.Done : StepStatus.Failed,
            report.Failed == 0
                ? Loc.F($"{report.Succeeded} supprimés")
                : Loc.F($"{report.Succeeded} supprimés, {report.Failed} échecs"));

        // The suggested cause depends on elevation: when elevated, failures are put down to files
        // in use; otherwise to missing administrator rights.
        var text = report.Failed == 0
            ? Loc.F($"{report.Succeeded} restes supprimés. Tout a été sauvegardé : le registre est exporté et les fichiers sont dans la Corbeille.")
            : Loc.F($"{report.Succeeded} restes supprimés, {report.Failed} n'ont pas pu l'être")
              + (Elevation.IsElevated ? Loc.T(" (fichiers en cours d'utilisation).") : Loc.T(" (droits administrateur nécessaires)."))
              + Loc.T(" Le détail est dans le fichier LISEZ-MOI de la sauvegarde.");

        // This is the one Finish call that passes a backup folder; every other call leaves
        // HasBackup false.
        Finish("Désinstallation terminée", text, report.BackupFolder);
    }

    /// <summary>
    /// Leaves Review keeping every leftover; nothing is backed up or removed.
    /// </summary>
    public void FinishWithoutRemoving()
    {
        CleanupStep.Set(StepStatus.Skipped, "Ignoré");
        Finish("Désinstallation terminée", "Les restes ont été conservés.");
    }

    /// <summary>
    /// Phase is set last, so the Done view already has its title, text and backup folder when it
    /// appears.
    /// </summary>
    private void Finish(string title, string text, string? backup = null)
    {
        DoneTitle = title;
        DoneText = text;
        BackupFolder = backup;
        Phase = FlowPhase.Done;
    }

    public void Cancel() => _cts.Cancel();
}
