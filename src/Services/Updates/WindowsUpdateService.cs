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
    private const int UpdateTypeSoftware = 1;
    private const int UpdateTypeDriver = 2;

    private const int Succeeded = 2;
    private const int SucceededWithErrors = 3;

    private static dynamic CreateSession()
    {
        var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update n'est pas disponible sur ce PC.");
        dynamic session = Activator.CreateInstance(type)!;
        // Identifies this application to the update service for the session.
        session.ClientApplicationID = "Zenvorix";
        return session;
    }

    /// <summary>Lance une recherche synchrone WUA, projette les pilotes disponibles et compte les logiciels.</summary>
    public static UpdateScanResult Scan()
    {
        var session = CreateSession();
        var searcher = session.CreateUpdateSearcher();
        // Only updates not yet installed and not hidden by the user are returned; the search
        // blocks until it completes.
        dynamic search = searcher.Search("IsInstalled=0 and IsHidden=0");

        var drivers = new List<DriverUpdate>();
        int softwareCount = 0;

        // Updates is a COM collection, so it is cast to IEnumerable for enumeration through
        // dynamic.
        foreach (dynamic u in (System.Collections.IEnumerable)search.Updates)
        {
            try
            {
                // Types other than software and driver are neither listed nor counted.
                int type = (int)u.Type;
                if (type == UpdateTypeDriver)
                {
                    // ComUpdate keeps the live COM object so a later install can use it without
                    // searching again.
                    drivers.Add(new DriverUpdate
                    {
                        Title = (string)u.Title,
                        Manufacturer = u.DriverManufacturer as string,
                        DeviceClass = u.DriverClass as string,
                        DriverDate = u.DriverVerDate is DateTime d ? d : null,
                        SizeBytes = Convert.ToInt64(u.MaxDownloadSize),
                        ComUpdate = u,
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
}
