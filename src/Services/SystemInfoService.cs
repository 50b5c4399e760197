/*
 * Builds a read-only hardware and OS report from WMI, the registry, Win32 calls and .NET drive and
 * network APIs, and renders it as text. GetReportAsync runs BuildReport on the thread pool and
 * keeps the resulting task in one static field, so every caller shares the same report until a
 * refresh or a fault. BuildReport calls one builder per section, and each builder returns an
 * InfoSection and, for most, a short string for the summary. All WMI access goes through Query,
 * Str, Num and WmiDate, which turn missing classes, missing properties and unconvertible values
 * into empty lists, null or 0 rather than exceptions, so a section still renders with dashes when
 * data is absent.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Zenvorix.Helpers;
using Zenvorix.Models;

namespace Zenvorix.Services;

/// <summary>
/// Aggregates hardware and OS information that Windows already knows but does not gather in
/// one place: CPU, motherboard and BIOS, installed RAM, graphics card, disks, network and OS
/// build. WMI reads are slow on some machines, so the report is built off the UI thread and
/// cached.
/// </summary>
public static class SystemInfoService
{
    /// <summary>
    /// Shared by all callers; holds the task rather than the report, so callers arriving while a
    /// build is still running await the same work instead of starting another.
    /// </summary>
    private static Task<SystemReport>? _cached;

    /// <summary>Returns the report, building it on first call or when <paramref name="refresh"/> is set.</summary>
    public static Task<SystemReport> GetReportAsync(bool refresh = false)
    {
        // A faulted task is replaced on the next call, so one failed build does not stick for the
        // rest of the session; a cancelled or successful task is reused.
        if (refresh || _cached == null || _cached.IsFaulted)
            _cached = Task.Run(BuildReport);
        return _cached;
    }

    /// <summary>Renders the report as plain text, for the "copy to clipboard" action.</summary>
    public static string ToText(SystemReport report)
    {
        var sb = new StringBuilder();
        // Output shape: a title line, then per section a blank line and "== Title ==", an optional
        // "-- Header" line per group, and one "Label : Value" line per row.
        sb.AppendLine(Loc.F($"Rapport système Zenvorix — {Format.DateAndTime(DateTime.Now)}"));
        foreach (var section in report.Sections)
        {
            sb.AppendLine().AppendLine($"== {section.Title} ==");
            foreach (var group in section.Groups)
            {
                // Groups built with a null header (single CPU, single GPU, the memory summary)
                // print their rows directly under the section title.
                if (group.HasHeader)
                    sb.AppendLine($"-- {group.Header}");
                foreach (var row in group.Rows)
                    sb.AppendLine($"{row.Label} : {row.Value}");
            }
        }
        return sb.ToString();
    }

    private static SystemReport BuildReport()
    {
        // Queried once here because both the summary's machine name and the motherboard section
        // use it; a missing row is passed on as null.
        var computer = Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
        var (osSection, osShort) = BuildOperatingSystem();
        var (cpuSection, cpuShort) = BuildProcessor();
        var motherboardSection = BuildMotherboard(computer);
        var (ramSection, ramShort) = BuildMemory();
        var (gpuSection, gpuShort) = BuildGraphics();
        var (storageSection, storageShort) = BuildStorage();
        // The section list below fixes display order; the summary takes the short strings in its
        // own order.
        var networkSection = BuildNetwork();

        var summary = new SystemSummary(
            Format.OrDash(computer == null ? Environment.MachineName : JoinDistinct(Str(computer, "Manufacturer"), Str(computer, "Model"))),
            osShort, cpuShort, gpuShort, ramShort, storageShort);

        return new SystemReport(summary, [osSection, cpuSection, motherboardSection, ramSection, gpuSection, storageSection, networkSection]);
    }

    private static (InfoSection Section, string Short) BuildOperatingSystem()
    {
        var os = Query("SELECT Caption, OSArchitecture, InstallDate, LastBootUpTime FROM Win32_OperatingSystem").FirstOrDefault();
        // For example a caption "Microsoft Windows 11 Pro" becomes "Windows 11 Pro"; with no WMI
        // row or no caption the edition is just "Windows".
        var edition = (os == null ? "Windows" : Str(os, "Caption") ?? "Windows").Replace("Microsoft ", "");

        // The release label lives in the registry: "24H2" since Windows 10 20H2.
        string? display = null, build = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            display = key?.GetValue("DisplayVersion") as string;
            var currentBuild = key?.GetValue("CurrentBuild") as string;
            var ubr = key?.GetValue("UBR");
            // UBR is appended as a revision: CurrentBuild "26100" with UBR 2314 gives
            // "26100.2314"; without UBR the bare build number is used.
            build = ubr == null ? currentBuild : $"{currentBuild}.{ubr}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { /* registry unreadable — the caption alone is still useful */ }

        // With DisplayVersion "24H2" and the build above, this gives "24H2 (build 26100.2314)".
        var version = display == null ? $"Build {build}" : $"{display} (build {build})";

        var rows = new List<InfoRow>
        {
            new("Édition", edition),
            new("Version", version),
            new("Architecture", Format.OrDash(os == null ? null : Str(os, "OSArchitecture"))),
            new("Nom de l'ordinateur", Environment.MachineName),
            new("Utilisateur", Environment.UserName),
            new("Installé le", Format.Date(os == null ? null : WmiDate(os, "InstallDate"))),
            new("Dernier démarrage", Format.DateAndTime(os == null ? null : WmiDate(os, "LastBootUpTime"))),
        };

        // The short form is the edition plus release label, e.g. "Windows 11 Pro 24H2", or the
        // edition alone when the registry had no label.
        return (new InfoSection("Système d'exploitation", "\uE7F8", [new InfoGroup(null, rows)]),
            display == null ? edition : $"{edition} {display}");
    }

    private static (InfoSection Section, string Short) BuildProcessor()
    {
        var rows = Query("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, SocketDesignation FROM Win32_Processor");

        var groups = new List<InfoGroup>();
        // One group per Win32_Processor row; the index only numbers headers, which appear only
        // when more than one processor is reported.
        foreach (var (cpu, index) in rows.Select((c, i) => (c, i)))
        {
            // WMI reports cache sizes in KB, so they are multiplied by 1024 before formatting: an
            // L3 of 32768 KB becomes 33554432 bytes.
            var l2 = Num(cpu, "L2CacheSize"); // KB
            var l3 = Num(cpu, "L3CacheSize"); // KB
            groups.Add(new InfoGroup(
                rows.Count > 1 ? Loc.F($"Processeur {index + 1}") : null,
            [
                new InfoRow("Modèle", Format.OrDash(Str(cpu, "Name"))),
                new InfoRow("Fabricant", Format.OrDash(Str(cpu, "Manufacturer"))),
                new InfoRow("Cœurs / threads", Loc.F($"{Num(cpu, "NumberOfCores")} cœurs · {Num(cpu, "NumberOfLogicalProcessors")} threads")),
                new InfoRow("Fréquence de base", Format.Frequency(Num(cpu, "MaxClockSpeed"))),
                new InfoRow("Cache L2 / L3", $"{Format.Bytes(l2 * 1024)} / {Format.Bytes(l3 * 1024)}"),
                new InfoRow("Socket", Format.OrDash(Str(cpu, "SocketDesignation"))),
            ]));
        }

        // The summary shows only the first processor's name, or a dash when the query returned no
        // rows.
        var name = rows.Count > 0 ? Format.OrDash(Str(rows[0], "Name")) : "—";
        return (new InfoSection("Processeur", "\uE950", groups), name);
    }

    private static InfoSection BuildMotherboard(ManagementObject? computer)
    {
        var board = Query("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
        var bios = Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();

        // The firmware type is mapped only when the native call succeeds; 1 and 2 are named and
        // any other value, or a failed call, reads "Inconnu".
        var firmware = NativeMethods.GetFirmwareType(out var type)
            ? type switch { 1 => "BIOS hérité (Legacy)", 2 => "UEFI", _ => "Inconnu" }
            : "Inconnu";

        var secureBoot = "—";
        try
        {
            // Only present on UEFI machines; on a BIOS machine the key simply does not exist.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // The value must come back as an int (a DWORD); a missing key or a value of another
            // type leaves the dash in place.
            if (key?.GetValue("UEFISecureBootEnabled") is int state)
                secureBoot = state == 1 ? "Activé" : "Désactivé";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { /* not UEFI, or access denied */ }

        var rows = new List<InfoRow>();
        // The computer row is added only when Win32_ComputerSystem returned a row, so this section
        // can have five or six rows.
        if (computer != null)
            rows.Add(new InfoRow("Ordinateur", Format.OrDash(JoinDistinct(Str(computer, "Manufacturer"), Str(computer, "Model")))));
        rows.Add(new InfoRow("Carte mère", Format.OrDash(board == null ? null : JoinDistinct(Str(board, "Manufacturer"), Str(board, "Product")))));
        rows.Add(new InfoRow("BIOS", Format.OrDash(bios == null ? null : JoinDistinct(Str(bios, "Manufacturer"), Str(bios, "SMBIOSBIOSVersion")))));
        rows.Add(new InfoRow("Date du BIOS", Format.Date(bios == null ? null : WmiDate(bios, "ReleaseDate"))));
        rows.Add(new InfoRow("Mode de démarrage", firmware));
        rows.Add(new InfoRow("Secure Boot", secureBoot));

        return new InfoSection("Carte mère et BIOS", "\uE964", [new InfoGroup(null, rows)]);
    }

    private static (InfoSection Section, string Short) BuildMemory()
    {
        var modules = Query("SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, DeviceLocator, SMBIOSMemoryType FROM Win32_PhysicalMemory");
        // Slot counts are summed over every memory array, so a board reporting two arrays of 2
        // devices gives 4; 0 means unknown.
        var slots = Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Aggregate(0UL, (sum, a) => sum + Num(a, "MemoryDevices"));

        var total = modules.Aggregate(0UL, (sum, m) => sum + Num(m, "Capacity"));
        // When no module reports a capacity (empty query or all zeros), the total falls back to
        // the physical memory figure from GlobalMemoryStatusEx.
        if (total == 0)
        {
            // dwLength must hold the structure size before the call, as GlobalMemoryStatusEx
            // requires; if the call fails the total stays 0.
            var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
            if (NativeMethods.GlobalMemoryStatusEx(ref status))
                total = status.ullTotalPhys;
        }

        // The first module whose SMBIOS code MemoryType recognises decides the type for the whole
        // machine; null when none match.
        var type = modules.Select(m => MemoryType(Num(m, "SMBIOSMemoryType"))).FirstOrDefault(t => t != null);
        // Per module, the configured speed is preferred and the rated Speed used when it is 0; the
        // maximum wins, e.g. modules (3200, 0) and (0, 2666) give 3200. DefaultIfEmpty keeps Max
        // from throwing when no modules were returned.
        var speed = modules.Select(m => Num(m, "ConfiguredClockSpeed") is var cs && cs > 0 ? cs : Num(m, "Speed")).DefaultIfEmpty(0UL).Max();

        var summaryRows = new List<InfoRow>
        {
            new("Total installé", Format.Bytes(total)),
            new("Type", type ?? "—"),
            new("Fréquence", speed > 0 ? $"{speed} MHz" : "—"),
            new("Emplacements utilisés", slots > 0 ? Loc.F($"{modules.Count} sur {slots}") : modules.Count.ToString()),
        };

        var groups = new List<InfoGroup> { new(null, summaryRows) };
        foreach (var module in modules)
        {
            // Each module gets its own group headed by its slot label, after the summary group
            // that always comes first.
            groups.Add(new InfoGroup(Format.OrDash(Str(module, "DeviceLocator")),
            [
                new InfoRow("Capacité", Format.Bytes(Num(module, "Capacity"))),
                new InfoRow("Fabricant", Format.OrDash(Str(module, "Manufacturer"))),
                new InfoRow("Référence", Format.OrDash(Str(module, "PartNumber"))),
            ]));
        }

        // Parts that are null are dropped before joining, so an unknown type or speed leaves just
        // the size rather than empty separators.
        var inline = string.Join(" · ", new[] { Format.Bytes(total), type, speed > 0 ? $"{speed} MHz" : null }.Where(s => s != null));
        return (new InfoSection("Mémoire vive", "\uEEA0", groups), inline);
    }

    /// <summary>Decodes the SMBIOS memory type code used by Win32_PhysicalMemory.</summary>
    private static string? MemoryType(ulong smbiosType) => smbiosType switch
    {
        18 => "DDR",
        19 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        29 => "LPDDR3",
        30 => "LPDDR4",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => null,
    };

    private static (InfoSection Section, string Short) BuildGraphics()
    {
        var controllers = Query("SELECT Name, DriverVersion, DriverDate, AdapterRAM, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController");
        var dedicated = ReadDedicatedVideoMemory();

        var groups = new List<InfoGroup>();
        foreach (var gpu in controllers)
        {
            var name = Format.OrDash(Str(gpu, "Name"));
            // Win32_VideoController caps AdapterRAM at 4 GB; the registry has the real figure.
            var memory = dedicated.TryGetValue(name, out var bytes) ? bytes : Num(gpu, "AdapterRAM");
            var width = Num(gpu, "CurrentHorizontalResolution");
            var height = Num(gpu, "CurrentVerticalResolution");
            var refresh = Num(gpu, "CurrentRefreshRate");

            groups.Add(new InfoGroup(controllers.Count > 1 ? name : null,
            [
                new InfoRow("Modèle", name),
                new InfoRow("Mémoire dédiée", memory > 0 ? Format.Bytes(memory) : "—"),
                new InfoRow("Version du pilote", Format.OrDash(Str(gpu, "DriverVersion"))),
                new InfoRow("Date du pilote", Format.Date(WmiDate(gpu, "DriverDate"))),
                new InfoRow("Affichage", width > 0 ? $"{width} × {height} · {refresh} Hz" : "—"),
            ]));
        }

        // Null names are dropped, as are names containing "Basic" or "Virtual" in any case, so the
        // summary lists only the remaining adapters joined with " + ".
        var names = controllers.Select(g => Str(g, "Name")).OfType<string>()
            .Where(n => !n.Contains("Basic", StringComparison.OrdinalIgnoreCase)
                        && !n.Contains("Virtual", StringComparison.OrdinalIgnoreCase)).ToList();
        var inline = names.Count > 0 ? string.Join(" + ", names) : "—";

        return (new InfoSection("Carte graphique", "\uE7F4", groups), inline);
    }

    /// <summary>
    /// Dedicated video memory per adapter, keyed by adapter name. The registry value
    /// qwMemorySize is 64 bits; Win32_VideoController.AdapterRAM is a 32-bit WMI property
    /// that overflows above 4 GB.
    /// </summary>
    private static Dictionary<string, ulong> ReadDedicatedVideoMemory()
    {
        // Case-insensitive keys so the WMI name matches the registry description regardless of
        // casing.
        var result = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var display = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (display == null) return result;

            // Numeric subkeys are the adapter instances (0000, 0001, ...).
            foreach (var instance in display.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
            {
                try
                {
                    using var adapter = display.OpenSubKey(instance);
                    // Instances without a string DriverDesc cannot be matched to a WMI name, so
                    // they are skipped.
                    if (adapter?.GetValue("DriverDesc") is not string name) continue;

                    // The 64-bit value may be stored as a QWORD (read back as long) or as binary
                    // of at least 8 bytes, read in machine byte order; otherwise the 32-bit
                    // MemorySize value is tried.
                    ulong bytes = adapter.GetValue("HardwareInformation.qwMemorySize") switch
                    {
                        long qword => (ulong)qword,
                        byte[] qbytes when qbytes.Length >= 8 => BitConverter.ToUInt64(qbytes, 0),
                        _ => adapter.GetValue("HardwareInformation.MemorySize") switch
                        {
                            int dword => (uint)dword,
                            byte[] dbytes when dbytes.Length >= 4 => BitConverter.ToUInt32(dbytes, 0),
                            _ => 0UL,
                        },
                    };
                    // Zero sizes are not stored so the WMI figure is used instead; two instances
                    // with the same description leave the later one's value.
                    if (bytes > 0) result[name.Trim()] = bytes;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                { /* one unreadable instance must not hide the others */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { /* key unreadable — callers fall back to the 32-bit WMI figure */ }
        return result;
    }

    private static (InfoSection Section, string Short) BuildStorage()
    {
        // MSFT_PhysicalDisk covers internal and USB-attached drives with real health data;
        // Storage Spaces and virtual disks are filtered out.
        const int BusTypeVirtual = 14, BusTypeFileBackedVirtual = 15, BusTypeSpaces = 16;

        // This query uses the Storage namespace, which Query turns into an empty list where it is
        // unavailable, leaving only the volume group.
        var disks = Query("SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk",
                "root\\Microsoft\\Windows\\Storage")
            .Where(d => Num(d, "BusType") is not (BusTypeVirtual or BusTypeFileBackedVirtual or BusTypeSpaces) && Num(d, "Size") != 0)
            .OrderBy(d => Num(d, "DeviceId"))
            .ToList();

        var groups = new List<InfoGroup>();
        ulong totalBytes = 0;
        foreach (var disk in disks)
        {
            var size = Num(disk, "Size");
            totalBytes += size;

            // Media and bus codes outside these lists become null, and JoinDistinct then shows
            // whichever is known: "SSD" and "NVMe" give "SSD NVMe", null and "SATA" give "SATA".
            var media = Num(disk, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => (string?)null };
            var bus = Num(disk, "BusType") switch
            {
                7 => "USB (externe)", 8 => "RAID", 10 => "SAS", 11 => "SATA", 12 => "SD", 17 => "NVMe", _ => (string?)null,
            };
            // Any health code other than 0, 1 or 2 reads "Inconnu".
            var health = Num(disk, "HealthStatus") switch { 0 => "Bon", 1 => "Avertissement", 2 => "Défaillant", _ => "Inconnu" };

            groups.Add(new InfoGroup(Format.OrDash(Str(disk, "FriendlyName")),
            [
                new InfoRow("Type", Format.OrDash(JoinDistinct(media, bus))),
                new InfoRow("Capacité", Format.Bytes(size)),
                new InfoRow("État de santé", health),
            ]));
        }

        // Mounted volumes (per letter), which is what people look at when files are filling up.
        var driveRows = new List<InfoRow>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready removable and fixed drives are listed; network, optical and RAM
                // drives are skipped.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Removable or DriveType.Fixed)) continue;
                // Produces "C: (Data)" with a label, or just "C:" without one.
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name.TrimEnd('\\') : $"{drive.Name.TrimEnd('\\')} ({drive.VolumeLabel})";
                driveRows.Add(new InfoRow(label,
                    Loc.F($"{Format.Bytes(drive.AvailableFreeSpace, 1)} libres sur {Format.Bytes(drive.TotalSize, 1)} · {drive.DriveFormat}")));
            }
            catch (IOException) { /* a removable reader with no media */ }
        }
        // The volume group is added after the physical disks, and only when at least one volume
        // qualified.
        if (driveRows.Count > 0)
            groups.Add(new InfoGroup("Volumes", driveRows));

        // Bus type 7 is the one labelled "USB (externe)" above, so the count matches those disks.
        var usbCount = disks.Count(d => Num(d, "BusType") == 7);
        // One disk shows its size and name; several show the count and total, with a suffix
        // counting external disks only when there is at least one.
        var inline = disks.Count switch
        {
            0 => "—",
            1 => Format.Bytes(totalBytes) + " · " + Str(disks[0], "FriendlyName"),
            _ => Loc.F($"{disks.Count} disques · {Format.Bytes(totalBytes, 1)}") + usbCount switch { 0 => "", 1 => Loc.T(" · dont 1 externe"), _ => Loc.F($" · dont {usbCount} externes") },
        };
        return (new InfoSection("Stockage", "\uEDA2", groups), inline);
    }

    private static InfoSection BuildNetwork()
    {
        var groups = new List<InfoGroup>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up are listed, and loopback and tunnel interfaces are
                // excluded even then.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

                // Only IPv4 addresses are shown; an adapter with only IPv6 joins to an empty
                // string, which goes through Format.OrDash.
                var addresses = nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString());
                // Each byte becomes two uppercase hex digits joined by colons, e.g. bytes 0, 26,
                // 43 give "00:1A:2B".
                var mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));

                groups.Add(new InfoGroup(nic.Name,
                [
                    new InfoRow("Carte", nic.Description),
                    new InfoRow("Type", nic.NetworkInterfaceType switch
                    {
                        NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                        NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                        _ => nic.NetworkInterfaceType.ToString(),
                    }),
                    new InfoRow("Vitesse de liaison", nic.Speed > 0 ? $"{nic.Speed / 1_000_000} Mbit/s" : "—"),
                    new InfoRow("Adresse IPv4 locale", Format.OrDash(string.Join(", ", addresses))),
                    new InfoRow("Adresse MAC", Format.OrDash(mac)),
                ]));
            }
        }
        catch (NetworkInformationException)
        { /* no adapter information — reported below as no active connection */ }

        // Guarantees the section is never empty: with no qualifying adapter a single status row is
        // shown.
        if (groups.Count == 0)
            groups.Add(new InfoGroup(null, [new InfoRow("État", "Aucune connexion active")]));

        return new InfoSection("Réseau", "\uE968", groups);
    }

    /// <summary>Runs a WQL query; an error yields an empty result instead of an exception (some classes/namespaces are absent on some builds, notably the Storage ones on older SKUs).</summary>
    private static List<ManagementObject> Query(string wql, string scope = @"root\cimv2")
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            // The results are copied into a list before the searcher is disposed, and callers such
            // as FirstOrDefault then see null when nothing came back.
            return searcher.Get().Cast<ManagementObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            return [];
        }
    }

    private static object? Prop(ManagementBaseObject obj, string name)
    {
        // Asking for a property the object does not carry throws ManagementException, which is
        // turned into null here.
        try { return obj[name]; }
        catch (ManagementException) { return null; }
    }

    private static string? Str(ManagementBaseObject obj, string name)
    {
        // Values are trimmed and an empty or all-space result becomes null, so Format.OrDash and
        // JoinDistinct treat blank WMI strings as missing.
        var value = Prop(obj, name)?.ToString()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static ulong Num(ManagementBaseObject obj, string name)
    {
        // A missing or null property becomes 0; a value that cannot be converted or does not fit
        // in a ulong also gives 0, so callers use 0 as "unknown".
        try { return Convert.ToUInt64(Prop(obj, name) ?? 0UL); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0; }
    }

    private static DateTime? WmiDate(ManagementBaseObject obj, string name)
    {
        try
        {
            var value = Str(obj, name);
            // WMI dates arrive as DMTF strings; ManagementDateTimeConverter parses them, and a
            // malformed string yields null rather than an exception.
            return value == null ? null : ManagementDateTimeConverter.ToDateTime(value);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        { return null; }
    }

    /// <summary>Joins two values, dropping the second when it merely repeats the first ("ASUS" + "ASUS TUF Gaming" keeps just the model).</summary>
    private static string? JoinDistinct(string? first, string? second)
    {
        // When the first value is blank, the second is returned as is, so both blank returns the
        // second, which may be null.
        if (string.IsNullOrWhiteSpace(first)) return second;
        if (string.IsNullOrWhiteSpace(second)) return first;
        // The check is case-insensitive and prefix-only: "Maker" with "maker X1" gives "maker X1",
        // while "Maker" with "Board" gives "Maker Board".
        return second.StartsWith(first, StringComparison.OrdinalIgnoreCase) ? second : $"{first} {second}";
    }
}
