using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zenvorix.Services;

/// <summary>Répartition de la mémoire vive, en octets. InUse comprend la mémoire compressée et modifiée.</summary>
public sealed record MemoryBreakdown(
    ulong Total,
    ulong InUse,
    ulong Compressed,
    ulong Modified,
    ulong Standby,
    ulong Free,
    ulong CommitUsed,
    ulong CommitLimit);

/// <summary>Issue d'une action sur la mémoire : Message est une phrase entière, à montrer telle quelle.</summary>
public sealed record MemoryActionResult(bool Success, string Message, ulong FreedBytes);

/// <summary>
/// Lecture de la mémoire (état global de Windows, listes de pages par les compteurs de
/// performance) et les deux actions proposées : vider la liste de veille, alléger les programmes.
/// </summary>
public static class MemoryService
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const uint ProcessSetQuota = 0x0100;
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x0002;
    private const int ErrorNotAllAssigned = 1300;
    private const uint PdhFormatLarge = 0x0400;

    /// <summary>Listes de pages lues par les compteurs de Windows, lisibles sans droits administrateur :
    /// modifiée, les trois priorités de la veille, libre.</summary>
    private static readonly string[] ListCounters =
    [
        @"\Memory\Modified Page List Bytes",
        @"\Memory\Standby Cache Reserve Bytes",
        @"\Memory\Standby Cache Normal Priority Bytes",
        @"\Memory\Standby Cache Core Bytes",
        @"\Memory\Free & Zero Page List Bytes",
    ];

    private static readonly Lock Gate = new();
    private static nint _query;
    private static nint[]? _counters;

    public static MemoryBreakdown Read()
    {
        var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        NativeMethods.GlobalMemoryStatusEx(ref status);
        var lists = ReadLists();

        // « Disponible » = veille + libre : le reste est utilisé. La limite de validation est la
        // mémoire plus le fichier d'échange.
        return new MemoryBreakdown(
            status.ullTotalPhys,
            status.ullTotalPhys - status.ullAvailPhys,
            CompressedBytes(),
            lists[0],
            lists[1] + lists[2] + lists[3],
            lists[4],
            status.ullTotalPageFile - status.ullAvailPageFile,
            status.ullTotalPageFile);
    }

    private static ulong[] ReadLists()
    {
        lock (Gate)
        {
            if (_counters is null)
            {
                // Requête ouverte une fois pour la session ; un compteur absent reste à 0.
                PdhOpenQuery(null, 0, out _query);
                _counters = ListCounters
                    .Select(path => PdhAddEnglishCounter(_query, path, 0, out var counter) == 0 ? counter : 0)
                    .ToArray();
            }
            PdhCollectQueryData(_query);
            return _counters
                .Select(c => c != 0 && PdhGetFormattedCounterValue(c, PdhFormatLarge, out _, out var value) == 0
                    ? (ulong)Math.Max(0, value.LargeValue) : 0UL)
                .ToArray();
        }
    }

    /// <summary>Le magasin de pages compressées vit dans le processus « Memory Compression » :
    /// sa plage de travail est la mémoire qu'il occupe. Lue dans l'instantané, sans ouvrir le processus.</summary>
    private static ulong CompressedBytes()
    {
        var processes = Process.GetProcessesByName("Memory Compression");
        try { return (ulong)processes.Sum(p => p.WorkingSet64); }
        finally { foreach (var p in processes) p.Dispose(); }
    }

    /// <summary>Vide la liste de veille (le cache de fichiers) : administrateur et droit
    /// SeProfileSingleProcessPrivilege requis.</summary>
    public static MemoryActionResult PurgeStandbyList()
    {
        TestSafety.Guard("MemoryService.PurgeStandbyList");
        if (!Elevation.IsElevated)
            return new(false, Loc.T("Vider le cache mémoire demande les droits administrateur : relancez Zenvorix en administrateur."), 0);
        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
            return new(false, Loc.T("Windows a refusé à Zenvorix le droit de vider le cache mémoire."), 0);

        var before = Read();
        int command = MemoryPurgeStandbyList;
        var status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        if (status != 0)
            return new(false, Loc.F($"Windows n'a pas vidé le cache mémoire (code 0x{status:X8})."), 0);

        var after = Read();
        AppLog.Info($"Liste de veille vidée : {before.Standby} → {after.Standby} octets.");
        // Les pages de la veille passent dans la liste libre.
        return new(true, Loc.T("Le cache mémoire a été vidé."), Gain(before.Free, after.Free));
    }

    /// <summary>Vide la plage de travail des programmes, sauf celui au premier plan : leurs pages
    /// reviennent à la demande. Sans droits administrateur, seuls ceux de l'utilisateur sont allégés.</summary>
    public static MemoryActionResult TrimBackgroundProcesses()
    {
        TestSafety.Guard("MemoryService.TrimBackgroundProcesses");
        var before = Read();
        GetWindowThreadProcessId(GetForegroundWindow(), out var foreground);

        int trimmed = 0;
        foreach (var sample in new ProcessMonitor().Sample())
        {
            var pid = sample.Key.Pid;
            if (pid == foreground || ProcessActions.IsProtected(pid, sample.ImageName)) continue;
            var process = NativeMethods.OpenProcess(ProcessSetQuota | NativeMethods.ProcessQueryLimitedInformation, false, (uint)pid);
            // Processus d'un autre compte ou protégé : on passe.
            if (process == 0) continue;
            try { if (EmptyWorkingSet(process)) trimmed++; }
            finally { NativeMethods.CloseHandle(process); }
        }

        var after = Read();
        AppLog.Info($"Programmes allégés : {trimmed}, mémoire utilisée {before.InUse} → {after.InUse} octets.");
        return trimmed == 0
            ? new(false, Loc.T("Aucun programme n'a pu être allégé."), 0)
            : new(true, Loc.F($"{trimmed} programmes en arrière-plan ont été allégés."), Gain(after.InUse, before.InUse));
    }

    private static ulong Gain(ulong before, ulong after) => after > before ? after - before : 0;

    private static bool EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token)) return false;
        try
        {
            var privileges = new TokenPrivileges { Count = 1, Attributes = SePrivilegeEnabled };
            if (!LookupPrivilegeValue(null, name, out privileges.Luid)) return false;
            // AdjustTokenPrivileges réussit aussi quand le jeton n'a pas ce droit : seule
            // ERROR_NOT_ALL_ASSIGNED le dit.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0)
                && Marshal.GetLastWin32Error() != ErrorNotAllAssigned;
        }
        finally { NativeMethods.CloseHandle(token); }
    }

    /// <summary>TOKEN_PRIVILEGES à un seul droit (le LUID suit le compteur sans alignement sur 8).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    /// <summary>PDH_FMT_COUNTERVALUE : l'état, puis l'union de la valeur alignée sur 8 octets.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PdhValue
    {
        [FieldOffset(0)] public uint CStatus;
        [FieldOffset(8)] public long LargeValue;
    }

    [DllImport("ntdll.dll")]
    private static extern uint NtSetSystemInformation(int systemInformationClass, ref int systemInformation, int length);

    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyWorkingSet(nint process);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out int processId);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        ref TokenPrivileges newState, uint bufferLength, nint previousState, nint returnLength);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PdhValue value);
}
