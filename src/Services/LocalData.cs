namespace Zenvorix.Services;

/// <summary>
/// Le poids du travail que Zenvorix conserve sur le poste — quarantaines, captures,
/// journaux, exports — et de quoi le rendre à l'utilisatrice.
/// </summary>
public static class LocalData
{
    /// <summary>Le dossier de données ; la variable ZENVORIX_TEST_DATA le remplace pour les essais.</summary>
    public static string Root { get; } =
        Environment.GetEnvironmentVariable("ZENVORIX_TEST_DATA") is { Length: > 0 } dev
            ? dev
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvorix");

    public static long Size()
    {
        try
        {
            // Counts every file under Root, including subfolders; a missing folder weighs 0.
            return Directory.Exists(Root)
                ? new DirectoryInfo(Root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // One unreadable file makes the whole total 0, not a partial sum.
            return 0; // inaccessible : on n'invente pas un poids
        }
    }

    /// <summary>
    /// On retire l'attribut en lecture seule d'abord : un fichier de quarantaine peut
    /// le porter. Les fichiers encore verrouillés échappent à la purge sans faire
    /// échouer l'ensemble ; leur nombre est renvoyé.
    /// </summary>
    public static int DeleteAll()
    {
        var failed = 0;
        if (Directory.Exists(Root))
        {
            // ToList takes a snapshot so deleting does not disturb the enumeration.
            foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).ToList())
            {
                try
                {
                    // Read-only would make File.Delete throw UnauthorizedAccessException.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only files are counted; a folder that survives is not reported.
                    failed++;
                }
            }

            try
            {
                // Removes the emptied subfolders; it fails quietly while any locked file remains.
                Directory.Delete(Root, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Les réglages en mémoire reviennent eux aussi à leurs valeurs par défaut.
        AppSettings.Current.ResetToDefaults();

        // Les fichiers approuvés sont oubliés avec le reste.
        Zenvorix.Services.Security.ApprovedFiles.Forget();

        // Le compte est oublié sur ce poste.
        CyrilioAccount.ForgetLocally();

        // Settings, approvals and account are reset even if some files stayed.
        return failed;
    }
}
