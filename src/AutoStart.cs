using System.Runtime.InteropServices;
using System.Security.Principal;
using Zenvorix.Services;

namespace Zenvorix;

/// <summary>
/// Démarrage avec Windows : une tâche planifiée « Zenvorix », lancée à l'ouverture de session
/// de l'utilisateur, qui ouvre Zenvorix caché dans la zone de notification (<see cref="TrayArgument"/>).
/// Elle remplace l'ancienne tâche « Sentinelle » que <see cref="LegacyMigration"/> retire, par le
/// même objet COM <c>Schedule.Service</c>.
/// </summary>
public static class AutoStart
{
    private const string TaskName = "Zenvorix";
    /// <summary>Lu par App.OnLaunched : la fenêtre reste cachée, seule l'icône paraît.</summary>
    public const string TrayArgument = "--tray";

    private const int TASK_TRIGGER_LOGON = 9, TASK_ACTION_EXEC = 0, TASK_CREATE_OR_UPDATE = 6;
    private const int TASK_LOGON_INTERACTIVE_TOKEN = 3, TASK_RUNLEVEL_LUA = 0;

    /// <summary>Vrai si la tâche existe et reste activée.</summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                dynamic? scheduler = Connect();
                dynamic? task = scheduler is null ? null : Find(scheduler.GetFolder("\\"));
                return task is not null && (bool)task.Enabled;
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
                                          or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                AppLog.Error("Lecture du démarrage avec Windows", ex);
                return false;
            }
        }
    }

    /// <summary>Crée ou retire la tâche. Null si c'est fait, sinon un message prêt à afficher.</summary>
    public static string? SetEnabled(bool enabled)
    {
        TestSafety.Guard("AutoStart.SetEnabled");
        try
        {
            dynamic? scheduler = Connect();
            if (scheduler is null)
                return "Le planificateur de tâches de Windows est indisponible.";
            dynamic root = scheduler.GetFolder("\\");
            if (enabled)
            {
                Register(scheduler, root);
            }
            else if (Find(root) is not null)
            {
                root.DeleteTask(TaskName, 0);
            }
            AppLog.Info($"Démarrage avec Windows {(enabled ? "activé" : "désactivé")}.");
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Une tâche posée par Zenvorix en administrateur ne se change qu'en administrateur.
            AppLog.Error("Démarrage avec Windows", ex);
            return "Windows refuse ce changement : relancez Zenvorix en administrateur pour le faire.";
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
                                      or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            AppLog.Error("Démarrage avec Windows", ex);
            return Loc.F($"Le démarrage avec Windows n'a pas pu être changé : {ex.Message}");
        }
    }

    /// <summary>
    /// Zenvorix déplacé ou mis à jour ailleurs : la tâche existante est pointée sur l'exécutable
    /// actuel, le reste de sa définition (activée ou non, droits) est gardé.
    /// </summary>
    public static void RefreshPath()
    {
        try
        {
            string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Chemin de Zenvorix inconnu.");
            dynamic? scheduler = Connect();
            if (scheduler is null) return;
            dynamic root = scheduler.GetFolder("\\");
            dynamic? task = Find(root);
            if (task is null) return;

            dynamic definition = task.Definition;
            foreach (dynamic action in definition.Actions)
            {
                if ((int)action.Type != TASK_ACTION_EXEC) continue;
                if (PointsTo(action.Path as string, exe)) return;
                TestSafety.Guard("AutoStart.RefreshPath");
                action.Path = exe;
                root.RegisterTaskDefinition(TaskName, definition, TASK_CREATE_OR_UPDATE, null, null, TASK_LOGON_INTERACTIVE_TOKEN);
                AppLog.Info($"Démarrage avec Windows : chemin mis à jour ({exe}).");
                return;
            }
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException
                                      or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            AppLog.Error("Mise à jour du chemin du démarrage avec Windows", ex);
        }
    }

    /// <summary>
    /// Le chemin enregistré désigne-t-il cet exécutable ? Guillemets et variables
    /// d'environnement écartés, sans tenir compte de la casse (chemins Windows).
    /// </summary>
    internal static bool PointsTo(string? registered, string exe) =>
        registered is not null
        && string.Equals(Environment.ExpandEnvironmentVariables(registered.Trim().Trim('"')), exe,
            StringComparison.OrdinalIgnoreCase);

    private static dynamic? Connect()
    {
        Type? type = Type.GetTypeFromProgID("Schedule.Service");
        if (type is null) return null;
        dynamic scheduler = Activator.CreateInstance(type)!;
        scheduler.Connect();
        return scheduler;
    }

    private static dynamic? Find(dynamic root)
    {
        try { return root.GetTask(TaskName); }
        catch (Exception ex) when (ex is COMException or FileNotFoundException)
        {
            return null; // une tâche absente se signale par une exception
        }
    }

    private static void Register(dynamic scheduler, dynamic root)
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Chemin de Zenvorix inconnu.");
        string user = WindowsIdentity.GetCurrent().Name;

        dynamic definition = scheduler.NewTask(0);
        definition.RegistrationInfo.Description = "Ouvre Zenvorix dans la zone de notification à l'ouverture de session.";
        definition.Principal.UserId = user;
        definition.Principal.LogonType = TASK_LOGON_INTERACTIVE_TOKEN;
        // Toujours avec les droits ordinaires de l'utilisateur.
        definition.Principal.RunLevel = TASK_RUNLEVEL_LUA;
        // Les réglages par défaut d'une tâche ne conviennent pas à un programme qui reste ouvert :
        // pas de départ sur batterie, arrêt au bout de 72 h, priorité basse.
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        definition.Settings.ExecutionTimeLimit = "PT0S";
        definition.Settings.Priority = 5;

        dynamic trigger = definition.Triggers.Create(TASK_TRIGGER_LOGON);
        trigger.UserId = user;
        dynamic action = definition.Actions.Create(TASK_ACTION_EXEC);
        action.Path = exe;
        action.Arguments = TrayArgument;

        root.RegisterTaskDefinition(TaskName, definition, TASK_CREATE_OR_UPDATE, user, null, TASK_LOGON_INTERACTIVE_TOKEN);
    }
}
