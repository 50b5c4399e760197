/*
 * Pins down the rules the uninstall code uses to name programs, judge registry keys and command
 * lines, and remove leftovers. Name tests check the reduced forms LeftoverScanner matches on. Rule
 * tests fix what PathSafety, ReferenceIndex, CommandLine and MsiRegistration accept. Flow tests
 * check when an uninstaller counts as reachable and how LeftoverRemover orders, counts and records
 * a removal.
 */
using Microsoft.Win32;
using Zenvorix.Services.Uninstall;
using Zenvorix.ViewModels;

namespace Zenvorix.Tests;

public class UninstallNameTests
{
    /// <summary>
    /// Versions, architecture tags, bracketed words and trailing dashes go, but a bare year such as
    /// 2024 stays in the name.
    /// </summary>
    [Theory]
    [InlineData("Acme Paint (x64) 2.4.1", "Acme Paint")]
    [InlineData("Foo Player 64-bit v3.2b", "Foo Player")]
    [InlineData("Contoso Studio [Beta] - ", "Contoso Studio")]
    [InlineData("Contoso Studio 2024", "Contoso Studio 2024")]
    public void Product_names_lose_versions_architectures_and_brackets(string displayName, string expected)
        => Assert.Equal(expected, LeftoverScanner.CleanProductName(displayName));

    /// <summary>
    /// Legal forms and the word Software are dropped, and a blank publisher gives null.
    /// </summary>
    [Theory]
    [InlineData("Acme Software, Inc.", "Acme")]
    [InlineData("Contoso Ltd.", "Contoso")]
    [InlineData("Northwind S.A.S.", "Northwind")]
    [InlineData("   ", null)]
    public void Publishers_lose_their_legal_forms(string publisher, string? expected)
        => Assert.Equal(expected, LeftoverScanner.CleanPublisher(publisher));

    [Fact]
    public void Normalize_keeps_only_lowercase_letters_and_digits()
        => Assert.Equal("acmepaint2", LeftoverScanner.Normalize("Acme-Paint 2 !"));

    [Fact]
    public void Identity_names_leave_out_generic_publishers()
    {
        // The generic publisher adds no name, so only the normalized product name is kept.
        var program = new InstalledProgram
        {
            Id = "test", Kind = ProgramKind.Desktop, Name = "Acme Paint", Publisher = "Microsoft Corporation",
        };
        Assert.Equal(["acmepaint"], LeftoverScanner.IdentityNames(program));
    }
}

public class UninstallRegistryRuleTests
{
    /// <summary>
    /// Deletable: a program's own key under SOFTWARE in either hive or the 32-bit view, and its
    /// Uninstall, App Paths, Active Setup or event log source entry. Refused: HKEY_USERS, the
    /// SOFTWARE root, shared keys such as Clients, the Application log key itself and a service
    /// key.
    /// </summary>
    [Theory]
    [InlineData(RegistryHive.CurrentUser, @"SOFTWARE\Acme\Paint", true)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Acme\Paint", true)]
    [InlineData(RegistryHive.Users, @"SOFTWARE\Acme\Paint", false)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\Acme", true)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE", false)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\Clients", false)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows", false)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Acme", true)]
    [InlineData(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\acme.exe", true)]
    [InlineData(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Active Setup\Installed Components\{7E57AB1E-0000-4000-8000-6A7264797801}", true)]
    [InlineData(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\EventLog\Application\Acme", true)]
    [InlineData(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\EventLog\Application", false)]
    [InlineData(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Acme", false)]
    public void Registry_keys_are_deletable_only_below_program_owned_roots(RegistryHive hive, string key, bool deletable)
        => Assert.Equal(deletable, PathSafety.IsDeletableRegistryKey(hive, key));

    /// <summary>
    /// Deletable: a named ProgID, a CLSID written as a GUID, an Applications entry, a verb under
    /// AllFilesystemObjects\shell and a ContextMenuHandlers entry. Kept: txtfile, the
    /// AllFilesystemObjects root, keys under *\shell, IconHandler entries, a non-GUID CLSID, a
    /// subkey of an Applications entry and a file extension.
    /// </summary>
    [Theory]
    [InlineData(@"SOFTWARE\Classes\Acme.Document", true)]
    [InlineData(@"SOFTWARE\Classes\txtfile", false)]
    [InlineData(@"SOFTWARE\Classes\AllFilesystemObjects", false)]
    [InlineData(@"SOFTWARE\Classes\AllFilesystemObjects\shell\AcmeScan", true)]
    [InlineData(@"SOFTWARE\Classes\*\shell\open", false)]
    [InlineData(@"SOFTWARE\Classes\*\shell\AcmeScan\command", false)]
    [InlineData(@"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\Acme", true)]
    [InlineData(@"SOFTWARE\Classes\*\shellex\IconHandler\Acme", false)]
    [InlineData(@"SOFTWARE\Classes\CLSID\{7E57AB1E-0000-4000-8000-6A7264797801}", true)]
    [InlineData(@"SOFTWARE\Classes\CLSID\Acme", false)]
    [InlineData(@"SOFTWARE\Classes\Applications\acme.exe", true)]
    [InlineData(@"SOFTWARE\Classes\Applications\acme.exe\shell", false)]
    [InlineData(@"SOFTWARE\Classes\.acme", false)]
    public void Class_keys_follow_their_own_rules(string key, bool deletable)
        => Assert.Equal(deletable, PathSafety.IsDeletableRegistryKey(RegistryHive.LocalMachine, key));

    /// <summary>
    /// commandLine lets an unquoted path stop before its arguments and driver strips the \??\
    /// prefix; a bare file name, a drive root and a UNC share all give null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Acme\\acme.exe\" \"%1\"", true, false, @"C:\Program Files\Acme\acme.exe")]
    [InlineData(@"C:\Program Files\Acme\acme.exe --tray", true, false, @"C:\Program Files\Acme\acme.exe")]
    [InlineData("\"C:\\Acme\\acme.exe\"", false, false, @"C:\Acme\acme.exe")]
    [InlineData(@"\??\C:\Program Files\Acme\acme.sys", false, true, @"C:\Program Files\Acme\acme.sys")]
    [InlineData("\"C:\\Program Files\\Acme\\service.exe\" -run", false, true, @"C:\Program Files\Acme\service.exe")]
    [InlineData("acme.exe /S", true, false, null)]
    [InlineData(@"C:\", false, false, null)]
    [InlineData(@"\\server\share\acme.exe", false, false, null)]
    public void PathOf_extracts_the_drive_rooted_program(string raw, bool commandLine, bool driver, string? expected)
        => Assert.Equal(expected, ReferenceIndex.PathOf(raw, commandLine, driver));

    /// <summary>
    /// An unquoted path with spaces still ends after uninst.exe, a name such as rundll32 ends at
    /// the first space, and an unclosed quote or blank text yields no executable and empty
    /// arguments.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Acme\\uninst.exe\" /S", @"C:\Program Files\Acme\uninst.exe", "/S")]
    [InlineData(@"C:\Program Files\Acme\uninst.exe /S", @"C:\Program Files\Acme\uninst.exe", "/S")]
    [InlineData("MsiExec.exe /X{7E57AB1E-0000-4000-8000-6A7264797801}", "MsiExec.exe", "/X{7E57AB1E-0000-4000-8000-6A7264797801}")]
    [InlineData("rundll32 acme.dll,Uninstall", "rundll32", "acme.dll,Uninstall")]
    [InlineData("\"C:\\Acme", null, "")]
    [InlineData("  ", null, "")]
    public void CommandLine_splits_the_executable_from_its_arguments(string command, string? exe, string args)
        => Assert.Equal((exe, args), CommandLine.Split(command));

    /// <summary>
    /// Traced: the first three groups are reversed character by character (12345678 to 87654321,
    /// ABCD to DCBA, EF01 to 10FE) and the last two swap each pair (2345 to 3254); lower case comes
    /// out upper, and a code without braces gives null.
    /// </summary>
    [Theory]
    [InlineData("{12345678-ABCD-EF01-2345-6789ABCDEF01}", "87654321DCBA10FE32547698BADCFE10")]
    [InlineData("{12345678-abcd-ef01-2345-6789abcdef01}", "87654321DCBA10FE32547698BADCFE10")]
    [InlineData("12345678-ABCD-EF01-2345-6789ABCDEF01", null)]
    public void Msi_product_codes_are_packed_as_Windows_Installer_stores_them(string productCode, string? packed)
        => Assert.Equal(packed, MsiRegistration.Pack(productCode));
}

public class UninstallFlowRuleTests
{
    [Fact]
    public void Forced_mode_is_needed_only_without_a_reachable_uninstaller()
    {
        var existing = Path.Combine(Path.GetTempPath(), $"zenvorix-uninst-{Guid.NewGuid():N}.exe");
        File.WriteAllText(existing, "");
        try
        {
            Assert.True(Program(msi: "{12345678-ABCD-EF01-2345-6789ABCDEF01}").HasUninstaller);
            Assert.True(Program(uninstall: $"\"{existing}\" /S").HasUninstaller);
            // A bare file name counts as reachable while a missing absolute path does not, and an
            // MSI product code suffices on its own.
            Assert.True(Program(uninstall: "uninst.exe /S").HasUninstaller);
            Assert.False(Program(uninstall: Path.Combine(Path.GetTempPath(), "zenvorix-absent", "uninst.exe")).HasUninstaller);
            Assert.False(Program().HasUninstaller);
        }
        finally { File.Delete(existing); }

        static InstalledProgram Program(string? uninstall = null, string? msi = null) => new()
        {
            Id = "test", Kind = ProgramKind.Desktop, Name = "Acme", UninstallString = uninstall, MsiProductCode = msi
        };
    }

    [Fact]
    public void Removal_goes_by_kind_keeps_going_after_a_failure_and_lists_each_outcome_in_the_backup()
    {
        // This file is never created, so its removal has nothing to delete.
        var gone = Path.Combine(TestEnvironment.DataRoot, "absent", "acme.ini");
        Leftover file = new() { Kind = LeftoverKind.File, Confidence = Confidence.Safe, DisplayPath = gone, Reason = "", FileSystemPath = gone };
        Leftover service = new() { Kind = LeftoverKind.Service, Confidence = Confidence.Safe, DisplayPath = "Service « AcmeSvc »", Reason = "", ServiceName = "AcmeSvc" };
        Leftover key = new() { Kind = LeftoverKind.RegistryKey, Confidence = Confidence.Safe, DisplayPath = @"HKEY_LOCAL_MACHINE\SOFTWARE", Reason = "", Hive = RegistryHive.LocalMachine, KeyPath = "SOFTWARE" };
        var progress = new List<int>();

        // Passed as file, key, service, the items come back ordered by kind: service, then
        // registry key, then file.
        var report = LeftoverRemover.Remove("Acme", [file, key, service], new SyncProgress<int>(progress.Add));

        // Hors de Windows, le service échoue (pas de reg.exe) ; le fichier déjà parti compte comme supprimé.
        Assert.Equal([service, key, file], report.Outcomes.Select(o => o.Item));
        // Only the missing file counts as removed; the service fails off Windows and SOFTWARE is
        // refused by the key rules above.
        Assert.Equal((1, 2), (report.Succeeded, report.Failed));
        Assert.Equal("Clé protégée.", report.Outcomes[1].Error);
        // One report per item, each carrying the running count.
        Assert.Equal([1, 2, 3], progress);
        // The manifest in the backup folder records the removed file with a [Supprimé] tag and the
        // refused key by its display path.
        var manifest = File.ReadAllText(Path.Combine(report.BackupFolder, "LISEZ-MOI.txt"));
        Assert.Contains($"[Supprimé] {gone}", manifest);
        Assert.Contains(@"HKEY_LOCAL_MACHINE\SOFTWARE", manifest);
    }
}
