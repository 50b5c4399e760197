using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Creates a Windows restore point before irreversible changes (uninstall, resets, NTFS change…), so
/// the user can roll back if something goes wrong. Best-effort: many machines run with System Restore
/// disabled or too frequently throttled, which is reported rather than treated as an error.
/// </summary>
public static class RestorePointService
{
    /// <summary>"System Restore" settings key (HKLM), where the creation-frequency throttle lives.</summary>
    private const string SettingsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

    /// <summary>Value controlling how often a restore point may be created (minutes, 1440 = once a day)
    /// on Windows 8 and later; absent on older builds.</summary>
    private const string FrequencyValue = "SystemRestorePointCreationFrequency";

    private const int APPLICATION_UNINSTALL = 1;
    public const int ModifySettings = 12;
    private const int BEGIN_SYSTEM_CHANGE = 100;

    /// <summary>HRESULT 0x800704EC (ERROR_ACCESS_DISABLED_BY_POLICY): the request was blocked because a
    /// policy turned System Restore off.</summary>
    private const int ERROR_ACCESS_DISABLED_BY_POLICY = unchecked((int)0x800704EC);

    /// <summary>"Turn off System Restore" policy key (HKLM). Absent on a machine never under policy.</summary>
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore";

    public static RestorePointResult Create(string description, int type = APPLICATION_UNINSTALL)
    {
        TestSafety.Guard(nameof(RestorePointService) + "." + nameof(Create));
        // Checked before anything touches HKLM or WMI, so a non-admin run never reaches the
        // throttle write.
        if (!Elevation.IsElevated) return RestorePointResult.NotElevated;
        // A group policy turning System Restore off always wins.
        if (IsBlockedByPolicy()) return RestorePointResult.DisabledByPolicy;

        // First, verify whether the watermark has moved: it only rises when a new point lands. Otherwise,
        // CreateRestorePoint may return "success" while the throttle silently skipped the point.
        uint before = LatestSequenceNumber();
        // On Windows 8+, System Restore skips point creation if one was taken recently.
        // Temporarily disable that throttle (HKLM\...\SystemRestore\SystemRestorePointCreationFrequency=0),
        // create the point, then restore the previous value.
        object? previousFrequency = null;
        // Kept open across both try blocks so that the finally block restores the throttle through
        // the same writable handle. It stays null when the key is missing or cannot be opened for
        // writing, and then every throttle step is skipped.
        RegistryKey? srKey = null;
        try
        {
            srKey = Registry.LocalMachine.OpenSubKey(SettingsKey, writable: true);
            previousFrequency = srKey?.GetValue(FrequencyValue);
            // Open and write failures are swallowed. Creation still proceeds with the throttle in
            // place, and the sequence-number check then catches a point that was skipped.
            srKey?.SetValue(FrequencyValue, 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        try
        {
            using var cls = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var inParams = cls.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description;
            inParams["RestorePointType"] = type;
            inParams["EventType"] = BEGIN_SYSTEM_CHANGE;
            using var result = cls.InvokeMethod("CreateRestorePoint", inParams, null);
            // A missing result or a missing ReturnValue counts as 1, so it takes the failure path
            // and never passes as success.
            uint code = Convert.ToUInt32(result?["ReturnValue"] ?? 1u);
            if (code == 0)
            {
                // The watermark confirms the point actually exists. Give the system up to 45 s to update it,
                // stopping at the first evidence.
                var deadline = DateTime.UtcNow.AddSeconds(45);
                while (DateTime.UtcNow < deadline)
                {
                    // The comparison is strict. If the sequence number could not be read before
                    // (0) and can still not be read now, the loop runs until the deadline.
                    // Example: with before = 0 a new point at 12 succeeds, and with 0 again
                    // nothing does. Each round waits 1.5 s, so there are about 30 tries.
                    if (LatestSequenceNumber() > before)
                    {
                        AppLog.Info($"Point de restauration créé : {description}");
                        return RestorePointResult.Created;
                    }
                    System.Threading.Thread.Sleep(1500);
                }
            }
            if (!IsProtectionEnabled())
            {
                // Protection switched off on the system volume: no point can be created there.
                AppLog.Info($"Point de restauration non créé (code {code}) : protection désactivée sur le disque système.");
                return RestorePointResult.ProtectionDisabled;
            }
            AppLog.Info($"Point de restauration demandé (code {code}), pas encore visible après 45 s.");
            // Reached when the call reported success but the sequence number never rose within 45
            // s, or when it returned non-zero while protection still reads as on. A zero code is
            // reported as Requested: Windows accepted the point but it is not confirmed yet.
            return code == 0 ? RestorePointResult.Requested : RestorePointResult.Failed;
        }
        catch (COMException ex) when (ex.HResult == ERROR_ACCESS_DISABLED_BY_POLICY)
        {
            AppLog.Info("Point de restauration refusé : restauration du système bloquée par une stratégie.");
            return RestorePointResult.DisabledByPolicy;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            AppLog.Error("Création du point de restauration", ex);
            return RestorePointResult.Failed;
        }
        finally
        {
            try
            {
                // A null previous value means the frequency value was absent before, so it is
                // deleted rather than left at 0. Any earlier setting is written back as a DWord.
                if (previousFrequency is null) srKey?.DeleteValue(FrequencyValue, throwOnMissingValue: false);
                else srKey?.SetValue(FrequencyValue, previousFrequency, RegistryValueKind.DWord);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
            }
            srKey?.Dispose();
        }
    }

    /// <summary>Whether system protection is enabled for the system volume, read from the SPP clients
    /// list (the volume appears there as "(C%3A)"). Reports true when the key cannot be read.</summary>
    public static bool IsProtectionEnabled()
    {
        try
        {
            // If the system directory has no root, C:\ is used as the fallback. Only the drive
            // letter is kept, to build the escaped "(C%3A)" form.
            char drive = (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\")[0];
            using var sr = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients");
            // If the clients value is absent or is not a multi-string, protection counts as off. A
            // read exception counts as on instead.
            if (sr?.GetValue("{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}") is not string[] clients) return false;
            return clients.Any(v => v.Contains($"({drive}%3A)", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true; // undecided: never claim a disabled protection we could not observe
        }
    }

    /// <summary>Whether the "Turn off System Restore" policy is in effect for this machine. Only the policy
    /// values are authoritative: the key itself may exist without any policy forcing the feature off
    /// (an empty key is exactly what RemovePolicyBlock leaves behind).</summary>
    public static bool IsBlockedByPolicy()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            // Either value set to 1 counts as a block.
            return key?.GetValue("DisableSR") is 1 || key?.GetValue("DisableConfig") is 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false; // unknown: never claim a policy block we could not prove exists
        }
    }

    /// <summary>Removes the group policy turning System Restore off. The key is backed up (.reg) first.
    /// Returns the backup path, or null when the backup or the removal failed.</summary>
    public static string? RemovePolicyBlock()
    {
        TestSafety.Guard(nameof(RestorePointService) + "." + nameof(RemovePolicyBlock));
        try
        {
            string folder = Path.Combine(LeftoverRemover.BackupRoot, Loc.F($"{DateTime.Now:yyyy-MM-dd_HH-mm-ss} Stratégie restauration du système"));
            Directory.CreateDirectory(folder);
            string backup = Path.Combine(folder, "strategie-restauration.reg");
            var export = Process.Start(new ProcessStartInfo("reg.exe",
                $"export \"HKLM\\{PolicyKey}\" \"{backup}\" /y /reg:64") { UseShellExecute = false, CreateNoWindow = true })!;
            using (export)
            {
                // A wait that runs out counts as a failed export. A key that does not exist makes
                // reg.exe fail, so nothing is deleted.
                if (!export.WaitForExit(15000) || export.ExitCode != 0) return null; // no policy saved, no policy lifted
            }
            // The key itself is kept and only the values are removed. An empty key is what
            // IsBlockedByPolicy treats as no block.
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey, writable: true);
            // Both values, whichever is present.
            key?.DeleteValue("DisableSR", false);
            key?.DeleteValue("DisableConfig", false);
            AppLog.Info("Stratégie bloquant la restauration du système retirée (sauvegarde : " + backup + ").");
            return backup;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            AppLog.Error("Retrait de la stratégie de restauration du système", ex);
            return null;
        }
    }

    /// <summary>Largest sequence number currently present in the engine, or 0 if none (or unreadable).</summary>
    private static uint LatestSequenceNumber()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber FROM SystemRestore");
            uint latest = 0;
            foreach (ManagementObject mo in searcher.Get())
                using (mo)
                    latest = Math.Max(latest, Convert.ToUInt32(mo["SequenceNumber"]));
            return latest;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // Returning 0 here makes the wait loop above depend on a later successful read.
            return 0;
        }
    }
}
