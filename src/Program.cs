using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WinRT;
using WinRT.Interop;
using Zenvorix.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace Zenvorix;

public static class Program
{
    // Identifiant du processus principal : une marque stable retrouvée quelle que soit l'EXE
    const string InstanceKey = "Zenvorix.Principal";
    // Argument technique : relance de Zenvorix (élévation, changement de langue).
    public const string RelaunchArgument = "--relaunch";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);
    [DllImport("kernel32.dll")] static extern bool SetEvent(IntPtr handle);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("ole32.dll")]
    static extern uint CoWaitForMultipleObjects(uint flags, uint timeout, uint count, IntPtr[] handles, out uint index);
    // Autorise l'instance principale à passer au premier plan.
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    [STAThread]
    static int Main(string[] args)
    {
        // COM wrappers must be set up before the first WinRT call, which here is the AppInstance
        // lookup.
        ComWrappersSupport.InitializeComWrappers();
        if (RedirectToExistingInstance())
            return 0;

        // Avant App() — sinon les contrôles créés au démarrage lisent
        // des paramètres pas encore migrés.
        LegacyMigration.Run();

        // Contexte de synchronisation du thread UI : les await reviennent sur le DispatcherQueue.
        Application.Start(start =>
        {
            // Built inside the start callback because the DispatcherQueue only exists on the UI
            // thread once the application has started.
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
        return 0;
    }

    // Une seule instance : un second lancement redirige son activation vers la première.
    static bool RedirectToExistingInstance()
    {
        // Exclure les tests techniques de l'usage normal d'une instance déjà ouverte.
        if (Environment.GetCommandLineArgs().Skip(1).Any(a =>
            a.StartsWith("--audit-", StringComparison.Ordinal)
            || a.StartsWith("--selftest-", StringComparison.Ordinal)
            || a == "--who-locks"))
        {
            // Diagnostic runs skip registration entirely, so they neither claim the key nor hand
            // off to an open instance.
            return false;
        }

        var main = AppInstance.FindOrRegisterForKey(InstanceKey);

        // Relance : l'ancienne instance est sur le point de se fermer.
        if (!main.IsCurrent && Environment.GetCommandLineArgs().Contains(RelaunchArgument))
            for (var wait = 0; wait < 40 && !main.IsCurrent; wait++)
            {
                Thread.Sleep(250);
                main = AppInstance.FindOrRegisterForKey(InstanceKey);
            }

        if (main.IsCurrent)
        {
            // Activation recue d'un autre lancement : ramener la fenetre au premier plan.
            main.Activated += (_, _) => App.MainWindow?.DispatcherQueue.TryEnqueue(() => App.MainWindow?.BringToFront());
            return false;
        }

        // Must run before redirecting, so the running instance is allowed to bring its window
        // forward when it handles the activation.
        AllowSetForegroundWindow((int)main.ProcessId);

        var done = CreateEvent(IntPtr.Zero, manualReset: true, initialState: false, name: null);
        var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        // Redirection sur un thread de fond ; le thread STA attend en pompant les messages COM.
        _ = Task.Run(() =>
        {
            try { main.RedirectActivationToAsync(activationArgs).AsTask().Wait(); }
            finally { SetEvent(done); }
        });
        // The STA thread must keep pumping COM messages while the redirect completes on a
        // background thread; a plain blocking wait here could stall the redirect call. The
        // infinite timeout relies on the finally block always signalling the event, even when the
        // redirect throws.
        CoWaitForMultipleObjects(0, uint.MaxValue, 1, [done], out _);
        CloseHandle(done);
        return true;
    }
}
