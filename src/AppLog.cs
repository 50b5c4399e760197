using System.IO;
using System.Text;
using Zenvorix.Services;

namespace Zenvorix;

/// <summary>
/// Journal de l'application : une ligne horodatée par événement, ajoutée au fichier
/// du jour dans <see cref="Folder"/>. Utilisable avant App et depuis n'importe quel
/// fil ; une écriture qui échoue ne lève jamais.
/// </summary>
public static class AppLog
{
    private static readonly Lock Gate = new();

    /// <summary>Dossier des journaux, sous les données locales de Zenvorix.</summary>
    public static string Folder { get; } = Path.Combine(LocalData.Root, "Journaux");

    /// <summary>Fichier du journal (celui qu'on joint à un signalement).</summary>
    public static string LogFile { get; } = Path.Combine(Folder, "zenvorix.log");

    /// <summary>Événement ordinaire.</summary>
    public static void Info(string message) => Write("INFO", message);

    /// <summary>Erreur, avec son contexte et le détail complet de l'exception.</summary>
    public static void Error(string context, Exception ex) => Write("ERREUR", $"{context} : {ex}");

    private static void Write(string level, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message.ReplaceLineEndings(Environment.NewLine + "    ")}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(LogFile, line, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Journal inaccessible : on ne fait pas tomber l'appelant pour une trace.
                System.Diagnostics.Debug.WriteLine(line);
            }
        }
    }
}
