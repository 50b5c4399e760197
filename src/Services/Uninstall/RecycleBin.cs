/*
 * Moves one file or folder to the Recycle Bin with SHFileOperation, run on a dedicated STA thread
 * while the caller waits for it. It returns null when the path is gone afterwards or was never
 * there, and otherwise returns a message. The operation runs silently, without confirmation or
 * error dialogs.
 */
using System.Runtime.InteropServices;

namespace Zenvorix.Services.Uninstall;

/// <summary>
/// L’API SHFileOperation est exécutée sur un thread STA dédié.
/// </summary>
public static class RecycleBin
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_ALLOWUNDO           = 0x0040;
    private const ushort FOF_NOCONFIRMATION      = 0x0010;
    private const ushort FOF_NOERRORUI           = 0x0400;
    private const ushort FOF_SILENT              = 0x0004;
    private const ushort FOF_WANTNUKEWARNING     = 0x4000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }

    public static string? Send(string path)
    {
        // A path that is already missing counts as a success, so a leftover deleted earlier is not
        // reported as a failure.
        if (!File.Exists(path) && !Directory.Exists(path))
            return null;

        string? error = null;
        var thread = new Thread(() =>
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc  = FO_DELETE,
                // Double terminateur : SHFileOperation attend une liste NULL-terminée.
                pFrom  = path + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI |
                         FOF_SILENT | FOF_WANTNUKEWARNING
            };
            var result = SHFileOperation(ref op);
            // The aborted flag is checked before the return code, so a cancelled operation reports
            // "Annulé." whatever the result.
            if (op.fAnyOperationsAborted)
                error = "Annulé.";
            else if (result != 0)
                error = Loc.F($"Fichier en cours d'utilisation ou accès refusé (code {result}).");
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks until the thread ends, so error is read only after the thread has set it.
        thread.Join();
        // Even when the call returns zero, a path that still exists is reported as partly in use.
        return error ?? (File.Exists(path) || Directory.Exists(path)
            ? "Certains fichiers sont encore utilisés." : null);
    }
}
