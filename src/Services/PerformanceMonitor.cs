using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Zenvorix.Services;

/// <summary>Mesures globales du PC à un instant : processeur, mémoire, réseau, durée de fonctionnement.</summary>
public sealed record PerformanceSample(
    double CpuPercent,
    double MemoryPercent,
    ulong MemoryUsed,
    ulong MemoryTotal,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    TimeSpan Uptime);

/// <summary>
/// Charge du processeur et débit réseau calculés entre deux appels de <see cref="Sample"/> ;
/// le premier appel sert de référence et donne 0 pour ces deux mesures.
/// </summary>
public sealed partial class PerformanceMonitor
{
    private long _lastIdle, _lastKernel, _lastUser;
    /// <summary>Totaux de la mesure précédente, par carte : une carte qui apparaît ou disparaît ne fausse pas le débit.</summary>
    private Dictionary<string, (long Received, long Sent)> _lastCounters = [];
    private long _lastTimestamp;

    public PerformanceSample Sample()
    {
        var now = Stopwatch.GetTimestamp();
        var counters = ReadNetworkCounters();
        long received = 0, sent = 0;
        // Seules les cartes présentes aux deux mesures comptent ; un compteur remis à zéro ne
        // donne jamais de débit négatif.
        foreach (var (id, current) in counters)
            if (_lastCounters.TryGetValue(id, out var previous))
            {
                received += Math.Max(0, current.Received - previous.Received);
                sent += Math.Max(0, current.Sent - previous.Sent);
            }
        var seconds = _lastTimestamp == 0 ? 0 : Stopwatch.GetElapsedTime(_lastTimestamp, now).TotalSeconds;
        double download = seconds > 0 ? received / seconds : 0;
        double upload = seconds > 0 ? sent / seconds : 0;
        _lastCounters = counters;
        _lastTimestamp = now;

        var memory = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        ulong total = 0, used = 0;
        if (NativeMethods.GlobalMemoryStatusEx(ref memory))
        {
            total = memory.ullTotalPhys;
            used = memory.ullTotalPhys - memory.ullAvailPhys;
        }

        return new PerformanceSample(
            ReadCpu(),
            total > 0 ? 100.0 * used / total : 0,
            used,
            total,
            download,
            upload,
            TimeSpan.FromMilliseconds(Environment.TickCount64));
    }

    /// <summary>
    /// Part du temps processeur non inactif depuis l'appel précédent. Le temps noyau compte
    /// aussi le temps inactif : occupé = noyau + utilisateur − inactif.
    /// </summary>
    private double ReadCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        var first = _lastKernel == 0 && _lastUser == 0;
        var idleDelta = idle - _lastIdle;
        var totalDelta = (kernel - _lastKernel) + (user - _lastUser);
        _lastIdle = idle;
        _lastKernel = kernel;
        _lastUser = user;
        if (first || totalDelta <= 0) return 0;
        return Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
    }

    /// <summary>Octets reçus et envoyés depuis le démarrage, par carte active (hors boucle locale et tunnels).</summary>
    private static Dictionary<string, (long Received, long Sent)> ReadNetworkCounters()
    {
        var counters = new Dictionary<string, (long Received, long Sent)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var stats = nic.GetIPStatistics();
                counters[nic.Id] = (stats.BytesReceived, stats.BytesSent);
            }
        }
        catch (NetworkInformationException)
        { /* compteurs illisibles : le débit reste à 0 jusqu'à la mesure suivante */ }
        return counters;
    }

    // Les FILETIME sont lus directement en entiers de 64 bits (unités de 100 ns).
    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}
