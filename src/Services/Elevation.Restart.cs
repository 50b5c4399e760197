using System.Diagnostics;

namespace Zenvorix.Services;

// Relance élevée : tient au point d'entrée du programme (Program), d'où ce fichier à part.
public static partial class Elevation
{
    /// <summary>
    /// Relance cet exécutable en administrateur (verbe « runas »), avec les arguments
    /// d'origine et <see cref="Program.RelaunchArgument"/> pour que la nouvelle instance
    /// attende celle-ci, puis quitte. <see cref="AutoStart.TrayArgument"/> n'est pas repris :
    /// la fenêtre en cours d'usage ne doit pas disparaître dans la zone de notification.
    /// Faux si l'utilisatrice refuse l'élévation.
    /// </summary>
    public static bool RestartElevated()
    {
        string? exe = Environment.ProcessPath;
        if (exe is null) return false;
        ProcessStartInfo start = new(exe) { UseShellExecute = true, Verb = "runas" };
        foreach (string arg in Environment.GetCommandLineArgs().Skip(1).Where(a => a != Program.RelaunchArgument && a != AutoStart.TrayArgument))
            start.ArgumentList.Add(arg);
        start.ArgumentList.Add(Program.RelaunchArgument);
        try
        {
            Process.Start(start)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // ERROR_CANCELLED (1223) : la demande d'élévation a été refusée.
            AppLog.Info($"Élévation refusée ou impossible : {ex.Message}");
            return false;
        }
        AppLog.Info("Relance en administrateur.");
        Environment.Exit(0);
        return true;
    }
}
