using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Zenvorix.Services;

/// <summary>Actions sur un processus : l'arrêter, sauf s'il est vital, et montrer son fichier.</summary>
public static class ProcessActions
{
    private const uint ProcessTerminate = 0x0001;
    private const uint Synchronize = 0x00100000;
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;

    /// <summary>Processus dont l'arrêt fait planter Windows ou ferme la session.</summary>
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Secure System", "Registry", "Memory Compression", "smss.exe", "csrss.exe",
        "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "LsaIso.exe", "svchost.exe",
    };

    /// <summary>Vrai pour les processus vitaux de Windows et pour Zenvorix lui-même. Appelé pour
    /// chaque nouvelle ligne : ne lit que le PID et le nom.</summary>
    public static bool IsProtected(int pid, string imageName) =>
        pid is 0 or 4 || pid == Environment.ProcessId || Critical.Contains(imageName);

    /// <summary>Arrête le processus de la clé, s'il s'agit toujours du même (heure de création).</summary>
    public static TerminateResult Terminate(ProcessKey key, string imageName)
    {
        TestSafety.Guard("ProcessActions.Terminate");
        if (IsProtected(key.Pid, imageName)) return TerminateResult.Protected;

        var process = NativeMethods.OpenProcess(
            ProcessTerminate | Synchronize | NativeMethods.ProcessQueryLimitedInformation, false, (uint)key.Pid);
        if (process == 0)
            return Marshal.GetLastWin32Error() switch
            {
                ErrorAccessDenied => TerminateResult.AccessDenied,
                // Plus aucun processus sous ce PID.
                ErrorInvalidParameter => TerminateResult.NotFound,
                _ => TerminateResult.Failed,
            };
        try
        {
            if (!GetProcessTimes(process, out var created, out _, out _, out _)) return TerminateResult.Failed;
            // PID réattribué depuis l'instantané : ce n'est plus le processus choisi.
            if (created != key.CreateTime) return TerminateResult.NotFound;

            if (!TerminateProcess(process, 1))
                return Marshal.GetLastWin32Error() == ErrorAccessDenied ? TerminateResult.AccessDenied : TerminateResult.Failed;
            // L'arrêt est asynchrone : on attend sa fin pour que la liste rafraîchie ne le montre plus.
            WaitForSingleObject(process, 3000);
            AppLog.Info($"Processus arrêté : {imageName} (PID {key.Pid}).");
            return TerminateResult.Success;
        }
        finally { NativeMethods.CloseHandle(process); }
    }

    /// <summary>Ouvre l'Explorateur sur le dossier du fichier, le fichier sélectionné.</summary>
    public static void RevealInExplorer(string path) =>
        Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            $"/select,\"{path}\"") { UseShellExecute = false })?.Dispose();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessTimes(nint process, out long creationTime, out long exitTime,
        out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
}
