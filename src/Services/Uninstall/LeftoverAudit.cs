using System.Text;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// Audit en lecture seule : pour chaque programme installé, les restes que l'analyse proposerait
/// après sa désinstallation. Rien n'est supprimé ni modifié.
/// </summary>
public static class LeftoverAudit
{
    public static void Run(string outputFile)
    {
        var sb = new StringBuilder();
        var programs = ProgramInventory.GetDesktopPrograms();
        sb.AppendLine($"Programmes de bureau : {programs.Count}");

        // L'index des références ne dépend pas du programme : construit une fois pour tous.
        var index = ReferenceIndex.Build(CancellationToken.None);
        sb.AppendLine($"Index : {index.Entries.Count} entrées, {index.Dependents.Count} dépendances, {index.Shortcuts.Count} raccourcis");

        int total = 0, failures = 0;
        // Trié par nom pour comparer deux rapports d'une machine à l'autre.
        foreach (var program in programs.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            sb.AppendLine();
            try
            {
                var leftovers = LeftoverScanner.Scan(program, programs, CancellationToken.None, index: index);
                total += leftovers.Count;
                sb.AppendLine($"{program.Name} | {program.Publisher ?? "-"} | dossier={LeftoverScanner.GuessInstallDir(program) ?? "-"} | restes={leftovers.Count}");
                foreach (var leftover in leftovers)
                    sb.AppendLine($"  {leftover.Confidence,-8} {leftover.Kind,-14} {leftover.DisplayPath}   ({leftover.Reason})");
            }
            catch (Exception ex)
            {
                failures++;
                sb.AppendLine($"{program.Name} | ERREUR : {ex.Message}");
            }
        }

        sb.AppendLine();
        sb.AppendLine($"Total : {total} restes proposés pour {programs.Count} programmes · {failures} analyse(s) en échec");
        File.WriteAllText(outputFile, sb.ToString(), Encoding.UTF8);
    }
}
