/*
 * Reads and changes the local Windows Task Scheduler through the Schedule.Service COM object,
 * using late binding so no interop assembly is referenced. Connect creates and connects the
 * service. Enumerate and EnumerateStartup then walk the folder tree from the root through Walk and
 * WalkStartup, which add to a shared list and skip the top-level \Microsoft subtree. SetEnabled
 * and ExportAndDelete split a full task path into folder and name to reach a single task. The read
 * paths swallow scheduler, access and binding errors and return whatever was collected, while
 * ExportAndDelete lets those errors reach the caller.
 */
namespace Zenvorix.Services.Uninstall;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Tâches planifiées (Planificateur de tâches → Bibliothèque) via l’objet COM <c>Schedule.Service</c>
/// en <b>liaison tardive</b> (<c>Type.GetTypeFromProgID</c> + <c>System.Activator.CreateInstance</c>
/// + <c>dynamic</c>). Tâches locales uniquement (<c>\Microsoft</c> écarté).
/// </summary>
public static class ScheduledTasks
{
    /// <summary>
    /// These values match the Task Scheduler action and trigger type enumerations and are compared
    /// with the int read from each dynamic Type property.
    /// </summary>
    private const int TASK_ACTION_EXEC = 0;
    private const int TASK_TRIGGER_BOOT = 8, TASK_TRIGGER_LOGON = 9;

    private static dynamic? Connect()
    {
        // Returns null when the ProgID is not registered, so callers get null instead of an
        // exception.
        var t = System.Type.GetTypeFromProgID("Schedule.Service");
        if (t is null)
            return null;
        dynamic? svc = System.Activator.CreateInstance(t);
        // With no arguments this connects to the local machine as the current user, and GetFolder
        // cannot be used until this call succeeds.
        svc.Connect();
        return svc;
    }

    /// <summary>Enumère récursivement les tâches, hors dossier <c>\Microsoft</c> (jamais la cible d’une
    /// suppression utilisateur : tâches Windows critiques). Chaque entrée : chemin <c>\Dossier\Tâche</c>,
    /// nom de la tâche et liste des exécutables de ses actions « Exec ».</summary>
    public static IReadOnlyList<(string Path, string Name, IReadOnlyList<string> Actions)> Enumerate()
    {
        var result = new List<(string, string, IReadOnlyList<string>)>();
        try
        {
            dynamic? svc = Connect();
            if (svc is null)
                return result;
            // A failure to connect or to open the root is logged, and the list is returned as it
            // stands, usually empty.
            Walk(svc.GetFolder("\\"), result);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        { AppLog.Error("Lecture des tâches planifiées", ex); }
        return result;
    }
    private static void Walk(dynamic folder, List<(string, string, IReadOnlyList<string>)> result)
    {
        // If listing this folder fails, its remaining tasks and subfolders are abandoned, but the
        // caller's loop over sibling folders carries on.
        try
        {
            // Flag 1 includes hidden tasks, which the default enumeration leaves out.
            foreach (dynamic task in folder.GetTasks(1) /* TASK_ENUM_HIDDEN */)
            {
                // This per-task catch drops a task whose definition cannot be read and keeps
                // listing the rest of the folder.
                try
                {
                    var actions = new List<string>();
                    foreach (dynamic a in task.Definition.Actions)
                        if ((int)a.Type == TASK_ACTION_EXEC)
                            if (a.Path as string is { } p)
                                actions.Add(p);
                    // Tasks with no Exec action are still kept, with an empty action list.
                    result.Add(((string)task.Path, (string)task.Name, actions));
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            }
            foreach (dynamic sub in folder.GetFolders(0))
            {
                // Only a direct child of the root has the path \Microsoft, and skipping it before
                // recursion leaves out its whole subtree.
                if (((string)sub.Path).Equals("\\Microsoft", StringComparison.OrdinalIgnoreCase))
                    continue;
                Walk(sub, result);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
    }

    public sealed record StartupTask(string Path, string Name, string Command, string Executable, bool Enabled, bool AtBoot);

    /// <summary>Ne retient que les tâches déclenchées au démarrage du PC ou à l’ouverture de session
    /// (programmes d’accompagnement, pas les tâches de maintenance planifiées ponctuellement), avec le
    /// chemin de l’exécutable démarré. Les tâches sans action « Exec » sont ignorées.</summary>
    public static IReadOnlyList<StartupTask> EnumerateStartup()
    {
        var result = new List<StartupTask>();
        try
        {
            dynamic? svc = Connect();
            if (svc is null)
                return result;
            WalkStartup(svc.GetFolder("\\"), result);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        { AppLog.Error("Lecture des tâches de démarrage", ex); }
        return result;
    }
    private static void WalkStartup(dynamic folder, List<StartupTask> result)
    {
        try
        {
            foreach (dynamic task in folder.GetTasks(1))
            {
                try
                {
                    var atBoot = false;
                    var onLogon = false;
                    foreach (dynamic trigger in task.Definition.Triggers)
                    {
                        var type = (int)trigger.Type;
                        // The flags accumulate over all triggers, so a task with both a boot and a
                        // logon trigger sets both.
                        atBoot |= type == TASK_TRIGGER_BOOT;
                        onLogon |= type == TASK_TRIGGER_LOGON;
                    }
                    // Tasks with only time, idle or other triggers are not startup tasks and are
                    // skipped.
                    if (!atBoot && !onLogon)
                        continue;

                    string? executable = null;
                    var command = "";
                    foreach (dynamic action in task.Definition.Actions)
                    {
                        if ((int)action.Type != TASK_ACTION_EXEC)
                            continue;
                        if (action.Path as string is not { } exePath)
                            continue;
                        // Only the first Exec action with a string path is used. For instance, a
                        // quoted "%ProgramFiles%\App\app.exe" loses its quotes and then has its
                        // variables expanded.
                        executable = System.Environment.ExpandEnvironmentVariables(exePath.Trim('\"'));
                        // A null Arguments interpolates as an empty string, and Trim removes the
                        // trailing space, leaving just the quoted executable.
                        command = $"\"{executable}\" {action.Arguments as string}".Trim();
                        break;
                    }
                    if (executable is null)
                        continue;

                    var path = (string)task.Path;
                    var name = (string)task.Name;
                    // A name like "Updater.job" is shown as "Updater", and other names are
                    // unchanged.
                    var displayName = name.EndsWith(".job", StringComparison.OrdinalIgnoreCase)
                        ? name[..^4]
                        : name;
                    // AtBoot is true only for boot-only tasks, so a task triggered at both boot
                    // and logon reports false.
                    result.Add(new StartupTask(path, displayName, command, executable, (bool)task.Enabled, atBoot && !onLogon));
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            }
            foreach (dynamic sub in folder.GetFolders(0))
            {
                if (((string)sub.Path).Equals("\\Microsoft", StringComparison.OrdinalIgnoreCase))
                    continue;
                WalkStartup(sub, result);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
    }

    /// <summary>Active ou désactive une tâche Windows existante.</summary>
    public static bool SetEnabled(string taskPath, bool enabled)
    {
        TestSafety.Guard("ScheduledTasks.SetEnabled");
        try
        {
            // The throw on a missing service is caught below with the other errors, so the method
            // logs it and returns false.
            dynamic svc = Connect() ?? throw new InvalidOperationException("Planificateur de tâches indisponible.");
            // For example, "\Vendor\Updater" gives i = 7, folder "\Vendor" and name "Updater".
            // With "\Updater" (i = 0), or a path with no backslash (i = -1), the folder is the
            // root, and i + 1 = 0 keeps the whole string as the name in the second case.
            var i = taskPath.LastIndexOf('\\');
            dynamic folder = svc.GetFolder(i <= 0 ? "\\" : taskPath[..i]);
            dynamic task = folder.GetTask(taskPath[(i + 1)..]);
            task.Enabled = enabled;
            AppLog.Info($"Tâche de démarrage {(enabled ? "activée" : "désactivée")} : {taskPath}");
            return true;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.UnauthorizedAccessException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            AppLog.Error($"Modification de la tâche {taskPath}", ex);
            return false;
        }
    }

    /// <summary>Sauvegarde la définition XML d’une tâche avant suppression, puis la supprime.</summary>
    public static void ExportAndDelete(string taskPath, string backupFile)
    {
        TestSafety.Guard("ScheduledTasks.ExportAndDelete");
        dynamic svc = Connect() ?? throw new InvalidOperationException("Planificateur de tâches indisponible.");
        var i = taskPath.LastIndexOf('\\');
        var folderPath = i <= 0 ? "\\" : taskPath[..i];
        var name = taskPath[(i + 1)..];
        dynamic folder = svc.GetFolder(folderPath);
        dynamic task = folder.GetTask(name);
        // The XML backup is written first, so if writing fails the exception propagates,
        // DeleteTask is never reached and the task stays registered.
        File.WriteAllText(backupFile, (string)task.Xml);
        // The second argument is the reserved flags value of the COM method, passed as 0.
        folder.DeleteTask(name, 0);
    }
}
