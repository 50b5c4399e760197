using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Recherche et suppression de l'enregistrement Windows Installer d'un MSI, pour l'assistant de
/// désinstallation. Une sauvegarde format .reg est obligatoire AVANT toute suppression : si la sauvegarde
/// échoue, la suppression n'a pas lieu.
///
/// Le "packed GUID" est l'encodage propre à Windows Installer du code produit : le GUID est écrit en hex
/// majuscule sans tirets, puis on inverse les 8, 4 et 4 premiers chiffres entièrement, et les deux chiffres
/// de chaque octet restant. On l'obtient ici par réécriture de la chaîne hex plutôt que par lecture des
/// octets d'un System.Guid.
/// </summary>
public static partial class MsiRegistration
{
    private const string ClassesInstaller = @"SOFTWARE\Classes\Installer";
    private const string UserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
    private const string UserInstaller = @"Software\Microsoft\Installer";
    private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    [GeneratedRegex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$")]
    private static partial Regex ProductCodePattern();

    /// <summary>
    /// Enregistrement Windows Installer d'un produit, tel que rempli par <see cref="Find"/>.
    /// </summary>
    public sealed class Footprint
    {
        public required string ProductCode { get; init; }
        public required string Packed { get; init; }

        /// <summary>Clés à supprimer entièrement, avec leur ruche.</summary>
        public List<(RegistryHive Hive, string Path)> Keys { get; } = [];
        /// <summary>Entrées du tableau Components (valeur portant le packed GUID), retirées sans toucher le reste.</summary>
        public List<string> ComponentKeys { get; } = [];
        /// <summary>UpgradeCodes dont une valeur porte le packed GUID de ce produit.</summary>
        public List<string> UpgradeKeys { get; } = [];
        /// <summary>Chemins de fichiers trouvés dans les composants, pour deviner le dossier d'installation.</summary>
        public List<string> Files { get; } = [];
        public bool IsEmpty => Keys.Count == 0 && ComponentKeys.Count == 0 && UpgradeKeys.Count == 0;
    }

    public static string? Pack(string productCode)
    {
        // Only a braced, dashed GUID is accepted; anything else yields null, and callers treat
        // that as an invalid code.
        if (!ProductCodePattern().IsMatch(productCode)) return null;
        string hex = productCode.Trim('{', '}').Replace("-", "").ToUpperInvariant();
        var sb = new StringBuilder(32);
        // Worked example: hex "12345678ABCD..." starts as "87654321" then "DCBA"; the first three
        // groups are reversed whole, and the rest are swapped digit pair by digit pair below.
        sb.Append(Reverse(hex[..8])).Append(Reverse(hex.Substring(8, 4))).Append(Reverse(hex.Substring(12, 4)));
        // The last 16 hex digits are the final 8 bytes; each pair is swapped, so "1A2B" becomes
        // "A1B2". The result is always 32 uppercase hex digits.
        for (int i = 16; i < 32; i += 2)
            sb.Append(hex[i + 1]).Append(hex[i]);
        return sb.ToString();
    }

    /// <summary>
    /// Vrai si le premier mirror UserData\...\InstallProperties du produit ne désigne aucun paquet .msi
    /// en cache (LocalPackage absent ou fichier introuvable).
    /// </summary>
    public static bool IsCachedPackageMissing(string productCode)
    {
        string? packed = Pack(productCode);
        if (packed is null) return false;
        foreach (string userKey in SubKeys(RegistryHive.LocalMachine, UserData))
        {
            using RegistryKey? k = Open(RegistryHive.LocalMachine, $@"{UserData}\{userKey}\Products\{packed}\InstallProperties");
            if (k is null) continue;
            string? path = k.GetValue("LocalPackage") as string;
            // Only the first UserData mirror that has InstallProperties is checked; the loop
            // always returns at that point.
            return path is null || !File.Exists(path);
        }
        // No mirror at all counts as "not missing", so a product with no UserData entry is never
        // flagged.
        return false;
    }

    /// <summary>
    /// Rassemble l'enregistrement Windows Installer du produit : clés Products et Features (machine et
    /// utilisateur courant), entrées de désinstallation, mirrors UserData, composants et UpgradeCodes qui
    /// le citent. Retourne null si le code produit n'est pas un GUID entre accolades.
    /// </summary>
    public static Footprint? Find(string productCode, CancellationToken ct)
    {
        string? packed = Pack(productCode);
        if (packed is null) return null;
        var fp = new Footprint { ProductCode = productCode, Packed = packed };

        void AddIfExists(RegistryHive hive, string path)
        {
            using RegistryKey? k = Open(hive, path);
            if (k is not null) fp.Keys.Add((hive, path));
        }

        AddIfExists(RegistryHive.LocalMachine, $@"{ClassesInstaller}\Products\{packed}");
        AddIfExists(RegistryHive.LocalMachine, $@"{ClassesInstaller}\Features\{packed}");
        AddIfExists(RegistryHive.CurrentUser, $@"{UserInstaller}\Products\{packed}");
        AddIfExists(RegistryHive.CurrentUser, $@"{UserInstaller}\Features\{packed}");
        AddIfExists(RegistryHive.LocalMachine, $@"{UninstallRoot}\{productCode}");
        AddIfExists(RegistryHive.LocalMachine, $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");

        foreach (string userKey in SubKeys(RegistryHive.LocalMachine, UserData))
        {
            ct.ThrowIfCancellationRequested();
            AddIfExists(RegistryHive.LocalMachine, $@"{UserData}\{userKey}\Products\{packed}");
            string components = $@"{UserData}\{userKey}\Components";
            using RegistryKey? comps = Open(RegistryHive.LocalMachine, components);
            if (comps is null) continue;
            foreach (string sub in comps.GetSubKeyNames())
            {
                using RegistryKey? c = comps.OpenSubKey(sub);
                // A component lists products as value names holding a key path; only components
                // that cite this packed GUID are kept.
                if (c?.GetValue(packed) is not string value) continue;
                fp.ComponentKeys.Add(components + "\\" + sub);
                // Chemin de fichier « C:\... » ou « C?\... » : ramené à la forme « C:\... ».
                if (value.Length > 3 && char.IsLetter(value[0]) && value[1] is ':' or '?' && value[2] == '\\')
                    fp.Files.Add(value[0] + ":" + value[2..]);
            }
        }

        using (RegistryKey? upgrades = Open(RegistryHive.LocalMachine, $@"{ClassesInstaller}\UpgradeCodes"))
        {
            foreach (string sub in upgrades?.GetSubKeyNames() ?? [])
            {
                using RegistryKey? u = upgrades!.OpenSubKey(sub);
                // Value names are compared case-insensitively, unlike the component lookup above,
                // which uses GetValue by exact name.
                if (u is not null && u.GetValueNames().Contains(packed, StringComparer.OrdinalIgnoreCase))
                    fp.UpgradeKeys.Add($@"{ClassesInstaller}\UpgradeCodes\{sub}");
            }
        }
        return fp;
    }

    /// <summary>
    /// Dossier d'installation le plus probable, déduit des fichiers des composants.
    /// </summary>
    public static string? GuessInstallDir(Footprint fp)
    {
        var programRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        return fp.Files
            .Select(file => programRoots.Where(r => r.Length > 0 && file.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .Select(r => Path.Combine(r, file[(r.Length + 1)..].Split(Path.DirectorySeparatorChar)[0])).FirstOrDefault())
            .Where(dir => dir is not null && Directory.Exists(dir))
            .GroupBy(dir => dir!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Supprime les entrées trouvées par <see cref="Find"/>. La sauvegarde est écrite d'abord dans un fichier
    /// format .reg (clés vides incluses) ; si elle échoue, rien n'est supprimé. Retourne null en cas de
    /// succès, sinon un message d'erreur.
    /// </summary>
    public static string? Remove(string productCode, string backupFile)
    {
        TestSafety.Guard("MsiRegistration.Remove");
        Footprint? fp = Find(productCode, CancellationToken.None);
        if (fp is null) return "Code produit invalide.";
        // Nothing found counts as success, and no backup file is written.
        if (fp.IsEmpty) return null;

        // The backup must succeed before any deletion; UTF-16 is what "Version 5.00" .reg files
        // expect.
        try { File.WriteAllText(backupFile, BuildBackup(fp), Encoding.Unicode); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        { return Loc.F($"Sauvegarde impossible, rien n'a été supprimé. {ex.Message}"); }

        try
        {
            foreach (var (hive, path) in fp.Keys)
            {
                using var key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                key.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
            }
            // Component and UpgradeCodes keys are shared with other products, so only this
            // product's value is removed, and the key itself goes only when it is left empty.
            foreach (var path in fp.ComponentKeys.Concat(fp.UpgradeKeys))
            {
                using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = localMachine.OpenSubKey(path, writable: true);
                if (key is null) continue;
                key.DeleteValue(fp.Packed, throwOnMissingValue: false);
                if (key.ValueCount == 0 && key.SubKeyCount == 0)
                {
                    // The open handle is released before the key itself is deleted.
                    key.Dispose();
                    localMachine.DeleteSubKey(path, throwOnMissingSubKey: false);
                }
            }
            AppLog.Info($"Inscription Windows Installer retirée : {productCode} ({fp.Keys.Count} clés, {fp.ComponentKeys.Count} composants). Sauvegarde : {backupFile}");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            AppLog.Error("Retrait de l'inscription Windows Installer " + productCode, ex);
            // Deletion can stop part way; earlier deletions are not rolled back, and the backup is
            // the only way back.
            return Loc.F($"Suppression incomplète ({ex.Message}). La sauvegarde permet de tout restaurer.");
        }
    }

    private static string BuildBackup(Footprint fp)
    {
        // The header and CRLF line endings are what reg.exe import requires.
        var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
        foreach (var (hive, path) in fp.Keys)
            ExportTree(sb, hive, path);
        foreach (var path in fp.ComponentKeys.Concat(fp.UpgradeKeys))
        {
            using var key = Open(RegistryHive.LocalMachine, path);
            if (key is null) continue;
            // The raw, unexpanded text is kept so an ExpandString value is restored with its
            // variables intact.
            var value = key.GetValue(fp.Packed, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is null) continue;
            sb.Append($"[HKEY_LOCAL_MACHINE\\{path}]\r\n");
            sb.Append(FormatValue(fp.Packed, value, key.GetValueKind(fp.Packed))).Append("\r\n\r\n");
        }
        return sb.ToString();
    }

    private static void ExportTree(StringBuilder sb, RegistryHive hive, string path)
    {
        using var key = Open(hive, path);
        if (key is null) return;
        sb.Append($"[{(hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER")}\\{path}]\r\n");
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is not null) sb.Append(FormatValue(name, value, key.GetValueKind(name))).Append("\r\n");
        }
        // The header is written even for a key with no values, so importing the file recreates
        // empty keys too.
        sb.Append("\r\n");
        foreach (var sub in key.GetSubKeyNames())
            ExportTree(sb, hive, path + "\\" + sub);
    }

    private static string FormatValue(string name, object value, RegistryValueKind kind)
    {
        static string Escape(string s) => s.Replace(@"\", @"\\").Replace("\"", "\\\"");
        static string Hex(byte[] bytes) => string.Join(",", bytes.Select(c => c.ToString("x2")));
        string head = name.Length == 0 ? "@" : "\"" + Escape(name) + "\"";
        return kind switch
        {
            RegistryValueKind.String => head + "=\"" + Escape((string)value) + "\"",
            RegistryValueKind.DWord => $"{head}=dword:{(uint)(int)value:x8}",
            RegistryValueKind.QWord => head + "=hex(b):" + Hex(BitConverter.GetBytes((long)value)),
            RegistryValueKind.ExpandString => head + "=hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value + "\0")),
            RegistryValueKind.MultiString => head + "=hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0")),
            _ => head + "=hex:" + Hex(value as byte[] ?? []),
        };
    }

    internal static string Reverse(string s) => new(s.Reverse().ToArray());

    private static RegistryKey? Open(RegistryHive hive, string path)
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            return root.OpenSubKey(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    private static string[] SubKeys(RegistryHive hive, string path)
    {
        using var k = Open(hive, path);
        try { return k?.GetSubKeyNames() ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

}
