using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zenvorix.Services;

/// <summary>Identité d'un processus : l'heure de création du noyau distingue deux usages du même PID.</summary>
public readonly record struct ProcessKey(int Pid, long CreateTime);

/// <summary>Instantané d'un processus.</summary>
public sealed record ProcessSample(
    ProcessKey Key,
    int ParentPid,
    string ImageName,
    double CpuPercent,
    long PrivateWorkingSet,
    int Threads,
    int Handles,
    int SessionId);

/// <summary>Ce que l'image d'un processus dit de lui : chemin, description et éditeur (nuls si illisibles).</summary>
public sealed record ProcessDetails(string? Path, string? Description, string? Company);

/// <summary>Énumération unique des processus du noyau : une interrogation brute coûte moins cher
/// qu'une passe de <see cref="Process"/> complète.</summary>
public sealed class ProcessMonitor
{
    // Un retour STATUS_INFO_LENGTH_MISMATCH la double et relance.
    private int _bufferSize = 1 << 20;
    /// <summary>
    /// CPU totals from the previous sample, keyed by exact process identity so a reused PID never
    /// inherits another process's time.
    /// </summary>
    private Dictionary<ProcessKey, long> _lastCpuTimes = new();
    private long _lastTimestamp;

    public unsafe IReadOnlyList<ProcessSample> Sample()
    {
        var now = Stopwatch.GetTimestamp();
        // On the first call there is no previous timestamp, so elapsed is zero and every CPU share
        // stays at zero.
        var elapsed = _lastTimestamp == 0 ? 0 : Stopwatch.GetElapsedTime(_lastTimestamp, now).Ticks;
        var cpuCount = Environment.ProcessorCount;
        var samples = new List<ProcessSample>(400);
        var nextCpu = new Dictionary<ProcessKey, long>(400);
        // The returned length is not needed because the walk follows NextEntryOffset links until a
        // zero offset.
        var buffer = (byte*)QuerySnapshot(out _);
        try
        {
            for (var offset = 0L;;)
            {
                var entry = (NativeMethods.SYSTEM_PROCESS_INFORMATION*)(buffer + offset);
                var pid = (int)entry->UniqueProcessId;
                var key = new ProcessKey(pid, entry->CreateTime);
                var cpuTotal = entry->UserTime + entry->KernelTime;
                // Every entry, including PID 0, is recorded so the next sample can compute a
                // delta.
                nextCpu[key] = cpuTotal;
                // PID 0 is kept for CPU bookkeeping but left out of the returned list.
                if (pid != 0)
                {
                    var percent = 0.0;
                    if (elapsed > 0 && _lastCpuTimes.TryGetValue(key, out var previous))
                        percent = Math.Clamp(100.0 * (cpuTotal - previous) / (elapsed * cpuCount), 0, 100);
                    var name = entry->ImageName.Buffer == 0
                        ? (pid == 4 ? "System" : "Inconnu")
                        : new string((char*)entry->ImageName.Buffer, 0, entry->ImageName.Length / 2);
                    samples.Add(new ProcessSample(key, (int)entry->InheritedFromUniqueProcessId, name, percent,
                        entry->WorkingSetPrivateSize, (int)entry->NumberOfThreads, (int)entry->HandleCount,
                        (int)entry->SessionId));
                }
                if (entry->NextEntryOffset == 0) break;
                offset += entry->NextEntryOffset;
            }
        }
        finally { NativeMemory.Free(buffer); }
        // Replacing the whole map drops processes that have exited, so it never grows beyond one
        // snapshot.
        _lastCpuTimes = nextCpu;
        _lastTimestamp = now;
        return samples;
    }

    /// <summary>Interroge le noyau en doublant la mémoire tant que le tampon reste trop petit,
    /// ce qui est la règle documentée de l'API (STATUS_INFO_LENGTH_MISMATCH).</summary>
    private unsafe void* QuerySnapshot(out uint length)
    {
        for (;;)
        {
            var buffer = NativeMemory.Alloc((nuint)_bufferSize);
            var status = NativeMethods.NtQuerySystemInformation(
                NativeMethods.SystemProcessInformation, buffer, (uint)_bufferSize, out length);
            if (status == 0) return buffer;
            NativeMemory.Free(buffer);
            if (status != NativeMethods.StatusInfoLengthMismatch)
                throw new InvalidOperationException($"NtQuerySystemInformation a échoué (0x{status:X8}).");
            // Grows to at least the size the kernel reported plus 64 KiB, because new processes
            // can appear before the retry. Example: 1 MiB with a reported 1.5 MiB becomes 2 MiB.
            _bufferSize = (int)Math.Max((long)_bufferSize * 2, length + 64 * 1024);
        }
    }
}

/// <summary>Identifie les processus : chemin de l'image, description et éditeur. Le résultat est
/// conservé pour l'identité exacte du processus et nettoyé selon l'instantané noyau.</summary>
public static class ProcessInfoResolver
{
    private static readonly ConcurrentDictionary<ProcessKey, ProcessDetails> Cache = new();

    /// <summary>Informations disponibles ; tout est nul quand le chemin de l'image n'est pas
    /// lisible (système, processus protégés).</summary>
    public static ProcessDetails Get(ProcessKey key) => Cache.GetOrAdd(key, Resolve);

    /// <summary>Retire les entrées des processus terminés pour borner le cache.</summary>
    public static void Prune(IReadOnlySet<ProcessKey> alive)
    {
        // Cache.Keys is a snapshot, so removing entries while looping does not throw.
        foreach (var key in Cache.Keys)
            if (!alive.Contains(key)) Cache.TryRemove(key, out _);
    }

    /// <summary>Chemin Win32 complet de l'image, ou null si le processus n'est pas accessible.</summary>
    public static unsafe string? GetImagePath(int pid)
    {
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, (uint)pid);
        if (process == 0) return null;
        try
        {
            // 1024 characters covers long image paths. If the path is longer, the query fails and
            // the method returns null.
            Span<char> buffer = stackalloc char[1024];
            var size = (uint)buffer.Length;
            fixed (char* pointer = buffer)
                return NativeMethods.QueryFullProcessImageName(process, 0, pointer, ref size)
                    ? new string(pointer, 0, (int)size) : null;
        }
        finally { NativeMethods.CloseHandle(process); }
    }

    private static ProcessDetails Resolve(ProcessKey key)
    {
        var path = GetImagePath(key.Pid);
        // An inaccessible process is still cached with empty details, so it is not queried again
        // while it lives.
        if (path is null) return new ProcessDetails(null, null, null);
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return new ProcessDetails(path, Clean(info.FileDescription), Clean(info.CompanyName));
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            return new ProcessDetails(path, null, null);
        }
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
