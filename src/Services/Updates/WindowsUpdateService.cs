/*
 * Wraps the Windows Update Agent COM API, reached through dynamic late binding, to find and
 * install pending driver updates. Scan runs one synchronous search for updates that are neither
 * installed nor hidden. It turns each driver entry into a DriverUpdate that keeps its live COM
 * object, and it only counts software entries. Install relies on that stored ComUpdate object and,
 * for each driver, accepts the licence, downloads if needed, then installs, collecting one result
 * per driver. Each call opens its own session and shares no state with other calls.
 */
using System.Runtime.InteropServices;

namespace Zenvorix.Services.Updates;

/// <summary>
/// Catalogue des mises à jour Windows : pilotes et logiciels
/// via l'API COM <c>Microsoft.Update.Session</c>.
///
/// Ces API WUA sont en late-binding pur, donc l'accès est en <c>dynamic</c>.
/// </summary>
public static class WindowsUpdateService
{
    /// <summary>
    /// These match the WUA UpdateType values; entries of any other type are neither listed nor
    /// counted by Scan.
    /// </summary>
    private const int UpdateTypeSoftware = 1;
    private const int UpdateTypeDriver = 2;

    /// <summary>
    /// These are WUA OperationResultCode values, and both count as success, so a result with
    /// partial errors is still reported as installed.
    /// </summary>
    private const int Succeeded = 2;
    private const int SucceededWithErrors = 3;

    /// <summary>
    /// Throws InvalidOperationException when the ProgID is not registered; neither Scan nor Install
    /// catches it, so it reaches their callers.
    /// </summary>
    private static dynamic CreateSession()
    {
        var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update n'est pas disponible sur ce PC.");
        dynamic session = Activator.CreateInstance(type)!;
        // ClientApplicationID identifies the calling application to the Windows Update Agent.
        session.ClientApplicationID = "Zenvorix";
        return session;
    }

    /// <summary>Lance une recherche synchrone WUA, projette les pilotes disponibles et compte les logiciels.</summary>
    public static UpdateScanResult Scan()
    {
        var session = CreateSession();
        var searcher = session.CreateUpdateSearcher();
        // Search is synchronous, so Scan blocks its calling thread until WUA answers.
        dynamic search = searcher.Search("IsInstalled=0 and IsHidden=0");

        var drivers = new List<DriverUpdate>();
        int softwareCount = 0;

        // The COM collection is cast to IEnumerable so foreach can walk it; a bad entry is skipped
        // inside the loop without ending the scan.
        foreach (dynamic update in (System.Collections.IEnumerable)search.Updates)
        {
            try
            {
                int type = (int)update.Type;
                if (type == UpdateTypeDriver)
                {
                    // Non-string or non-DateTime values become null instead of throwing, and the
                    // COM object is kept so Install can use it without searching again.
                    drivers.Add(new DriverUpdate
                    {
                        Title = (string)update.Title,
                        Manufacturer = update.DriverManufacturer as string,
                        DeviceClass = update.DriverClass as string,
                        DriverDate = update.DriverVerDate is DateTime d ? d : null,
                        SizeBytes = Convert.ToInt64(update.MaxDownloadSize),
                        ComUpdate = update,
                    });
                }
                else if (type == UpdateTypeSoftware)
                {
                    softwareCount++;
                }
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
            {
                // Élément COM illisible : on l'ignore plutôt que d'échouer tout le scan.
            }
        }

        return new UpdateScanResult(drivers, softwareCount);
    }

    /// <summary>
    /// Télécharge puis installe les pilotes un par un. Chaque résultat reprend l'objet
    /// <see cref="DriverUpdate"/> reçu (la page retrouve ses lignes par référence) ; le booléen dit
    /// si Windows demande un redémarrage.
    /// </summary>
    public static (IReadOnlyList<DriverInstallResult> Results, bool RebootRequired) Install(
        IReadOnlyList<DriverUpdate> drivers, IProgress<(DriverUpdate Driver, string Status)>? progress)
    {
        TestSafety.Guard("WindowsUpdateService.Install");
        var session = CreateSession();
        var results = new List<DriverInstallResult>();
        var reboot = false;

        // Drivers are handled one at a time in list order, and a failure on one adds a failed
        // result before moving to the next.
        foreach (var driver in drivers)
        {
            try
            {
                dynamic update = driver.ComUpdate;
                // Les pilotes ont rarement un contrat de licence, mais l'installation le refuse s'il n'est pas accepté.
                if (!(bool)update.EulaAccepted) update.AcceptEula();
                // A single-item collection makes the downloader and installer act on this driver
                // only.
                var collection = NewUpdateCollection();
                collection.Add(update);

                // Drivers that are already downloaded skip both the download and its progress
                // report.
                if (!(bool)update.IsDownloaded)
                {
                    progress?.Report((driver, "Téléchargement…"));
                    var downloader = session.CreateUpdateDownloader();
                    downloader.Updates = collection;
                    int downloadResult = (int)downloader.Download().ResultCode;
                    // A failed download records a failure and skips installing this driver.
                    if (downloadResult is not (Succeeded or SucceededWithErrors))
                    {
                        results.Add(new DriverInstallResult(driver, false, "Le téléchargement a échoué. Réessayez plus tard."));
                        continue;
                    }
                }

                progress?.Report((driver, "Installation…"));
                var installer = session.CreateUpdateInstaller();
                installer.Updates = collection;
                // RebootRequired from any driver sets the overall flag, which stays true once set.
                var outcome = installer.Install();
                int code = (int)outcome.ResultCode;
                bool needsReboot = (bool)outcome.RebootRequired;
                reboot |= needsReboot;

                // Any code other than the two success values shows the HRESULT formatted as eight
                // uppercase hex digits.
                results.Add(code is Succeeded or SucceededWithErrors
                    ? new DriverInstallResult(driver, true, needsReboot ? "Installé : redémarrage nécessaire." : "Installé.")
                    : new DriverInstallResult(driver, false, Loc.F($"Windows Update n'a pas pu installer ce pilote (code 0x{(int)outcome.HResult:X8}).")));
            }
            // Accès refusé, ou WU_E_PER_MACHINE_UPDATE_ACCESS_DENIED : il faut les droits administrateur.
            catch (COMException ex) when (ex.HResult is unchecked((int)0x80070005) or unchecked((int)0x80240044))
            {
                results.Add(new DriverInstallResult(driver, false, "Droits administrateur requis : relancez Zenvorix en administrateur."));
            }
            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
            {
                // Only COM, binding and cast errors are caught here; their message is shown as is,
                // and any other exception type leaves Install.
                AppLog.Error($"Installation du pilote « {driver.Title} »", ex);
                results.Add(new DriverInstallResult(driver, false, ex.Message));
            }
        }

        return (results, reboot);
    }

    /// <summary>
    /// As with CreateSession, a missing ProgID throws InvalidOperationException, which Install's
    /// catch clauses do not handle.
    /// </summary>
    private static dynamic NewUpdateCollection()
    {
        var type = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")
            ?? throw new InvalidOperationException("Windows Update n'est pas disponible sur ce PC.");
        return Activator.CreateInstance(type)!;
    }
}
