using System.Runtime.InteropServices;
using Zenvorix.Services;

namespace Zenvorix;

/// <summary>
/// L'icône de Zenvorix dans la zone de notification. Une fenêtre Win32 cachée reçoit ses clics,
/// dessine son menu (<see cref="TrayMenuPainter"/>) et reçoit les clics sur ses notifications.
/// Créée et libérée sur le thread de l'interface, dont la boucle de messages la fait vivre.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>Une ligne du menu ; dans la liste, une entrée nulle est un séparateur.</summary>
    public sealed record MenuEntry(string Text, string? Glyph, bool IsDefault, Action Run);

    private const string ClassName = "Zenvorix.TrayIcon";
    private const string IconFile = "Zenvorix.ico";

    private readonly IReadOnlyList<MenuEntry> _menu;
    // Gardé en champ : Windows garde le pointeur de la procédure tant que la fenêtre existe.
    private readonly WndProc _proc;
    private readonly uint _taskbarCreated;
    private readonly nint _window, _icon;
    private readonly bool _ownsIcon;
    private Action? _notificationClick;
    private bool _removed;

    private TrayIcon(IReadOnlyList<MenuEntry> menu)
    {
        _menu = menu;
        _proc = OnMessage;
        nint module = GetModuleHandle(null);
        WNDCLASSEX windowClass = new()
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = module,
            lpszClassName = ClassName,
        };
        RegisterClassEx(ref windowClass);
        _window = CreateWindowEx(0, ClassName, "Zenvorix", 0, 0, 0, 0, 0, 0, 0, module, 0);

        // Explorateur redémarré : la barre des tâches annonce ce message, l'icône est remise.
        // Il doit pouvoir franchir l'isolation quand Zenvorix tourne en administrateur.
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        ChangeWindowMessageFilterEx(_window, _taskbarCreated, MSGFLT_ALLOW, 0);

        _icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", IconFile), IMAGE_ICON,
            GetSystemMetrics(SM_CXSMICON), GetSystemMetrics(SM_CYSMICON), LR_LOADFROMFILE);
        _ownsIcon = _icon != 0;
        if (!_ownsIcon) _icon = LoadIcon(0, IDI_APPLICATION);

        // Environment.Exit (relance en administrateur) ne ferme pas la fenêtre : sans ceci,
        // une icône fantôme resterait dans la zone de notification.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    /// <summary>
    /// Pose l'icône avec son menu : ouvrir la fenêtre (l'entrée par défaut, aussi au clic
    /// gauche), puis quitter. Null quand la zone de notification refuse l'icône.
    /// </summary>
    public static TrayIcon? TryCreate(Action open, Action quit)
    {
        TrayIcon tray = new(BuildMenu(open, quit));
        if (tray._window != 0 && tray.Add()) return tray;
        AppLog.Info("Icône de la zone de notification indisponible : la fenêtre s'ouvre seule.");
        tray.Dispose();
        return null;
    }

    internal static IReadOnlyList<MenuEntry> BuildMenu(Action open, Action quit) =>
    [
        new(Loc.T("Ouvrir Zenvorix"), "\uE8A7", true, open),
        null!, // séparateur
        new(Loc.T("Quitter"), "\uE7E8", false, quit),
    ];

    /// <summary>
    /// L'entrée choisie dans le menu : TrackPopupMenuEx rend l'identifiant de l'entrée (son
    /// rang + 1), ou 0 quand le menu est fermé sans choix.
    /// </summary>
    internal static MenuEntry? EntryFor(IReadOnlyList<MenuEntry> menu, int command) =>
        command >= 1 && command <= menu.Count ? menu[command - 1] : null;

    /// <summary>
    /// Affiche une notification de l'icône ; un clic dessus lance <paramref name="onClick"/>
    /// sur un thread de fond. Utilisable depuis n'importe quel thread.
    /// </summary>
    public void Notify(string text, Action onClick)
    {
        Volatile.Write(ref _notificationClick, onClick);
        NOTIFYICONDATA data = IconData(NIF_INFO);
        data.szInfoTitle = "Zenvorix";
        data.szInfo = text;
        data.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    private NOTIFYICONDATA IconData(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _window,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = "Zenvorix",
    };

    private bool Add()
    {
        NOTIFYICONDATA data = IconData(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
        if (!Shell_NotifyIcon(NIM_ADD, ref data)) return false;
        // Version 4 : événements dans le mot bas de lParam, position du clic dans wParam.
        data.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref data);
        return true;
    }

    private void Remove()
    {
        if (_removed) return;
        _removed = true;
        NOTIFYICONDATA data = IconData(0);
        Shell_NotifyIcon(NIM_DELETE, ref data);
    }

    private void OnProcessExit(object? sender, EventArgs e) => Remove();

    public void Dispose()
    {
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        Remove();
        if (_window != 0) DestroyWindow(_window);
        UnregisterClass(ClassName, GetModuleHandle(null));
        if (_ownsIcon) DestroyIcon(_icon);
    }

    private nint OnMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case CallbackMessage:
                switch ((uint)(lParam & 0xFFFF))
                {
                    case NIN_SELECT:
                    case NIN_KEYSELECT:
                        if (_menu.FirstOrDefault(e => e?.IsDefault == true) is { } main) Run(main);
                        return 0;
                    case WM_CONTEXTMENU:
                        ShowMenu((short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
                        return 0;
                    case NIN_BALLOONUSERCLICK:
                        if (Interlocked.Exchange(ref _notificationClick, null) is { } click)
                            Task.Run(click);
                        return 0;
                }
                break;
            case WM_MEASUREITEM:
                if (TrayMenuPainter.Measure(hwnd, lParam, _menu)) return 1;
                break;
            case WM_DRAWITEM:
                if (TrayMenuPainter.Draw(lParam, _menu)) return 1;
                break;
            default:
                if (msg == _taskbarCreated && _taskbarCreated != 0 && !_removed) Add();
                break;
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void ShowMenu(int x, int y)
    {
        nint menu = CreatePopupMenu();
        // Entrées dessinées par TrayMenuPainter : la donnée de chaque entrée est son rang.
        for (int i = 0; i < _menu.Count; i++)
            AppendMenu(menu, MF_OWNERDRAW | (_menu[i] is null ? MF_SEPARATOR : 0), (nuint)(i + 1), i);
        TrayMenuPainter.Prepare(menu);

        // Sans premier plan, le menu ne se ferme pas quand on clique ailleurs.
        SetForegroundWindow(_window);
        TrayMenuPainter.BeginTracking();
        int command;
        try
        {
            command = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_BOTTOMALIGN, x, y, _window, 0);
        }
        finally { TrayMenuPainter.EndTracking(); }
        PostMessage(_window, WM_NULL, 0, 0);
        DestroyMenu(menu);

        if (EntryFor(_menu, command) is { } entry) Run(entry);
    }

    /// <summary>Une exception ne doit pas traverser la procédure de fenêtre : elle fermerait le programme.</summary>
    private static void Run(MenuEntry entry)
    {
        try { entry.Run(); }
        catch (Exception ex) { AppLog.Error("Menu de la zone de notification", ex); }
    }

    // ------------------------------------------------------------ Win32

    private const uint WM_NULL = 0x0000, WM_DRAWITEM = 0x002B, WM_MEASUREITEM = 0x002C, WM_CONTEXTMENU = 0x007B;
    private const uint CallbackMessage = 0x8000 + 1;                     // WM_APP + 1
    private const uint NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401, NIN_BALLOONUSERCLICK = 0x0405;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4, NOTIFYICON_VERSION_4 = 4;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10, NIF_SHOWTIP = 0x80, NIIF_INFO = 0x1;
    private const uint MF_OWNERDRAW = 0x100, MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2, TPM_BOTTOMALIGN = 0x20, TPM_RETURNCMD = 0x100;
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10, MSGFLT_ALLOW = 1;
    private const int SM_CXSMICON = 49, SM_CYSMICON = 50;
    private const nint IDI_APPLICATION = 32512;

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW")]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "UnregisterClassW")]
    private static extern bool UnregisterClass(string className, nint instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
    private static extern nint CreateWindowEx(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint msg, uint action, nint info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadImageW")]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "LoadIconW")] private static extern nint LoadIcon(nint instance, nint name);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", EntryPoint = "AppendMenuW")]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, nint data);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
