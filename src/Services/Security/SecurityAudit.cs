/*
 * Runs five independent scans (trust, navigation, browser extensions, registry leftovers, network
 * connections) and collects their results in one in-memory text report. Each section has its own
 * try/catch, so a failing scan adds a line with the exception and the later sections still run.
 * The report is written to the given file as UTF-8 only at the end.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Zenvorix.Services.Security;

/// <summary>Audit de sécurité : écrit les résultats dans le fichier passé en argument.</summary>
public static partial class SecurityAudit
{
    public static void Run(string outputFile)
    {
        var sb = new StringBuilder();
        // Elapsed time is read right after the trust scan returns, so the header's duration covers
        // only that scan.
        var sw = Stopwatch.StartNew();

        try
        {
            var report = TrustScanner.Scan();
            sb.AppendLine($"=== ANALYSE DE CONFIANCE : {report.Checked} fichiers en {sw.Elapsed.TotalSeconds:0.0} s ===");
            // Line breaks in Detail become spaces so each finding stays on one report line.
            foreach (var f in report.Findings)
                sb.AppendLine($"[{f.Severity}] {f.Category} | {f.Title} | {f.Detail.Replace('\n', ' ')}");
        }
        catch (Exception ex) { sb.AppendLine("ERREUR confiance : " + ex); }

        try
        {
            sb.AppendLine().AppendLine("=== NAVIGATION ===");
            foreach (var f in NavigationChecker.Check())
                sb.AppendLine($"[{f.Severity}] {f.Title} | {f.Detail}");
        }
        catch (Exception ex) { sb.AppendLine("ERREUR navigation : " + ex); }

        try
        {
            sb.AppendLine().AppendLine("=== EXTENSIONS ===");
            foreach (var e in BrowserExtensions.GetAll())
                sb.AppendLine($"[{e.Risk}] {e.Browser} | {e.Name} {e.Version} | actif={e.Enabled} | {string.Join(" ; ", e.Reasons)}");
        }
        catch (Exception ex) { sb.AppendLine("ERREUR extensions : " + ex); }

        try
        {
            sb.AppendLine().AppendLine("=== RESTES DANS LE REGISTRE ===");
            foreach (var leftover in Uninstall.RegistryLeftoverScanner.Scan())
                sb.AppendLine($"[{leftover.Confidence}] {leftover.DisplayPath} | {leftover.Reason}");
        }
        catch (Exception ex) { sb.AppendLine("ERREUR registre : " + ex); }

        try
        {
            sb.AppendLine().AppendLine("=== CONNEXIONS ===");
            // Only the first four internet peers are listed; local peers appear just as a count.
            foreach (var p in NetworkConnections.GetActivity())
                sb.AppendLine($"{p.Name} (PID {p.Pid}, {p.Signature}) | internet=" +
                              string.Join(", ", p.InternetPeers.Take(4)) + " | local=" + p.LocalPeers.Count +
                              " | écoute=" + string.Join(",", p.ListeningPorts));
        }
        catch (Exception ex) { sb.AppendLine("ERREUR connexions : " + ex); }

        // Reached even when every section failed, because every exception is caught above.
        File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
    }
}
