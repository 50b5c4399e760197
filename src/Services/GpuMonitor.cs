using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvorix.Services;

public sealed record GpuSample(string Name, double UsagePercent, ulong MemoryUsed, ulong MemoryTotal, int? Temperature);

/// <summary>
/// Telemetry of the graphics card. Utilization and memory come from PDH
/// ("GPU Engine"/"GPU Adapter Memory" counters), temperature from NVML when it is
/// an NVIDIA card. Both sources go through P/Invoke: no NuGet package to add.
/// </summary>
public sealed partial class GpuMonitor
{
    public static GpuMonitor Shared { get; } = new();

    private const uint VendorNvidia = 0x10DE;
    private const uint PdhFormatDouble = 0x0200;
    private const uint PdhMoreData = 0x800007D2;

    private readonly Lock _gate = new();
    private readonly Adapter? _adapter;
    private readonly nint _query;
    private readonly nint _engines;
    private readonly nint _memory;
    private readonly nint _nvmlDevice;

    private sealed record Adapter(string Name, ulong DedicatedMemory, string LuidTag, uint VendorId);

    private GpuMonitor()
    {
        _adapter = FindMainAdapter();
        if (_adapter is null || PdhOpenQuery(null, 0, out _query) != 0)
            _query = 0;
        else
        {
            if (PdhAddEnglishCounter(_query, @"\GPU Engine(*)\Utilization Percentage", 0, out _engines) != 0) _engines = 0;
            if (PdhAddEnglishCounter(_query, @"\GPU Adapter Memory(*)\Dedicated Usage", 0, out _memory) != 0) _memory = 0;
            // The first collection only primes the counters: no sample before the
            // second one, otherwise the first reading would be a delta from zero.
            PdhCollectQueryData(_query);
            // NVML is opened only for an NVIDIA adapter; otherwise _nvmlDevice stays 0 and every
            // sample reports no temperature.
            if (_adapter.VendorId == VendorNvidia)
                _nvmlDevice = OpenNvml();
        }
    }

    /// <summary>The dominant engine, so the 31 engines of a card do not hide
    /// the game's 3D load; memory is the sum of all the local adapters.</summary>
    public GpuSample? Sample()
    {
        // Null when no adapter was found, the query failed to open or neither counter could be
        // added; a later call will return null again, since these fields are set only in the
        // constructor.
        if (_adapter is null || _query == 0 || (_engines == 0 && _memory == 0)) return null;
        lock (_gate)
        {
            // Collection is serialized by the lock because both counters share one query and one
            // collection step, and two callers would split the interval between them.
            if (PdhCollectQueryData(_query) != 0) return null;
            double usage = 0;
            if (_engines != 0)
            {
                // The per-engine counter truncates each value; the sum keeps the
                // denominator of the truncations, the engine-by-engine maximum loses
                // it (8% can read 0). Clamped because the sums of several engines can
                // slightly exceed 100%.
                Dictionary<string, double> byEngine = new(StringComparer.OrdinalIgnoreCase);
                foreach ((string name, double value) in ReadValues(_engines))
                    if (name.Contains(_adapter.LuidTag, StringComparison.OrdinalIgnoreCase))
                    {
                        // Instance names carry the process id before "_eng_", so cutting the name
                        // there lets every process running on the same engine add into one key;
                        // the maximum over those sums is then taken per engine.
                        int keyStart = name.IndexOf("_eng_", StringComparison.OrdinalIgnoreCase);
                        string key = keyStart >= 0 ? name[keyStart..] : name;
                        byEngine[key] = byEngine.GetValueOrDefault(key) + value;
                    }
                // Example: engine 3D at 62 and copy at 8 give 62; a sum of 100.4 across processes
                // is clamped to 100. No matching instance leaves the usage at 0.
                usage = byEngine.Count > 0 ? Math.Clamp(byEngine.Values.Max(), 0, 100) : 0;
            }
            ulong used = 0;
            // Memory instances are summed across all matching entries; negative or zero values are
            // skipped before the unsigned cast.
            foreach ((string name, double value) in ReadValues(_memory))
                if (name.Contains(_adapter.LuidTag, StringComparison.OrdinalIgnoreCase) && value > 0)
                    used += (ulong)value;
            return new GpuSample(_adapter.Name, usage, used, _adapter.DedicatedMemory, ReadTemperature());
        }
    }

    // Double[] layout (x64): name pointer, status (4) + padding (4), value (8).
    private static List<(string Name, double Value)> ReadValues(nint counter)
    {
        List<(string, double)> values = [];
        if (counter == 0) return values;
        uint bufferSize = 0;
        // First call with a null buffer and size 0 only asks for the size; anything other than
        // PDH_MORE_DATA, or a zero size, means there is nothing to read, and an empty list comes
        // back.
        if (PdhGetFormattedCounterArray(counter, PdhFormatDouble, ref bufferSize, out uint count, 0) != PdhMoreData
            || bufferSize == 0) return values;
        nint buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            if (PdhGetFormattedCounterArray(counter, PdhFormatDouble, ref bufferSize, out count, buffer) != 0) return values;
            // Each PDH_FMT_COUNTERVALUE_ITEM_W is a name pointer followed by a 16-byte value
            // block: on x64 that is 8 + 4 + 4 padding + 8 = 24 bytes, on x86 4 + 16 = 20 bytes,
            // because the double keeps 8-byte alignment after the 4-byte status.
            int entrySize = nint.Size + 16; // name pointer + status(4, padded to 8) + double
            for (int i = 0; i < count; i++)
            {
                nint entry = buffer + i * entrySize;
                uint status = (uint)Marshal.ReadInt32(entry, nint.Size); // PDH_FMT_COUNTERVALUE.CStatus
                // CStatus 0 and 1 are the success codes for a valid value and a new value; any
                // other status marks an instance whose reading is not usable, so it is skipped
                // rather than reported as 0.
                if (status > 1) continue;
                string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(entry)) ?? "";
                double value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(entry, nint.Size + 8));
                values.Add((name, value));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return values;
    }

    // --- Adapter: the main graphics card, found through DXGI. ---

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        void EnumAdapters();
        void MakeWindowAssociation();
        void GetWindowAssociation();
        void CreateSwapChain();
        void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, [MarshalAs(UnmanagedType.Interface)] out IDXGIAdapter1? adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        void EnumOutputs();
        void GetDesc();
        void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1? factory);

    private static Adapter? FindMainAdapter()
    {
        Adapter? best = null;
        try
        {
            Guid factoryId = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(in factoryId, out IDXGIFactory1? factory) != 0) return null;
            // EnumAdapters1 returns a non-zero code once the index passes the last adapter, which
            // ends the loop.
            for (uint i = 0; factory!.EnumAdapters1(i, out IDXGIAdapter1? adapter) == 0 && adapter is not null; i++)
            {
                if (adapter.GetDesc1(out DXGI_ADAPTER_DESC1 desc) != 0) continue;
                // The software rasteriser counts as an adapter: excluded from the choice.
                if ((desc.Flags & 0x2) != 0) continue;
                // The adapter with the most dedicated video memory wins; on equal memory the first
                // one enumerated stays, since the test is strictly greater.
                if (best is null || desc.DedicatedVideoMemory > best.DedicatedMemory)
                    best = new Adapter(desc.Description.Trim(), desc.DedicatedVideoMemory,
                        $"luid_0x{desc.LuidHigh:X8}_0x{desc.LuidLow:X8}", desc.VendorId);
            }
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException)
        {
            AppLog.Info($"Carte graphique : énumération impossible ({ex.Message}).");
        }
        return best;
    }

    // --- Temperature: NVML, NVIDIA cards only, optional (the load side matters). ---

    [LibraryImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int NvmlInit();

    [LibraryImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int NvmlGetHandleByIndex(uint index, out nint device);

    [LibraryImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int NvmlGetTemperature(nint device, int sensor, out uint celsius);

    /// <summary>Ouvre NVML et renvoie la carte 0 ; 0 quand NVML est absent ou échoue.</summary>
    private static nint OpenNvml()
    {
        try
        {
            if (NvmlInit() != 0 || NvmlGetHandleByIndex(0, out nint device) != 0) return 0;
            return device;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            AppLog.Info($"Carte graphique : NVML indisponible ({ex.Message}).");
            return 0;
        }
    }

    private int? ReadTemperature()
    {
        if (_nvmlDevice == 0) return null;
        if (NvmlGetTemperature(_nvmlDevice, /*NVML_TEMPERATURE_GPU*/ 0, out uint celsius) != 0) return null;
        // A reading outside 1 to 149 °C is treated as no reading and gives null.
        return celsius is > 0 and < 150 ? (int)celsius : null;
    }

    // --- PDH ---

    [LibraryImport("pdh.dll", EntryPoint = "PdhOpenQueryW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [LibraryImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);

    [LibraryImport("pdh.dll")]
    private static partial uint PdhCollectQueryData(nint query);

    [LibraryImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static partial uint PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);
}
