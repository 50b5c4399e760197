/*
 * Paints the tray icon's popup menus in a dark palette by owner-drawing each item and repainting
 * each menu window's frame. Prepare sets the theme mode once per process and gives the menu and
 * its submenus one shared background brush. Measure and Draw answer the owner-draw messages,
 * reading each item's index from itemData into a caller-supplied list, where a null entry marks a
 * separator. Between BeginTracking and EndTracking, a thread CBT hook subclasses each new menu
 * window so that its frame is filled with the background colour and DWM is asked for rounded
 * corners. Brushes and fonts live in static fields, and the fonts are rebuilt when the DPI
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zenvorix.Services;

/// <summary>
/// Dark, owner-drawn tray menus with square item corners and rounded frame corners.
/// </summary>
internal static partial class TrayMenuPainter
{
    /// <summary>
    /// Sizes are logical pixels at 96 DPI and are converted by Scale, so at 144 DPI an ItemHeight
    /// of 34 becomes round(34*144/96) = 51 device pixels. IconColumn is where item text starts, and
    /// IconColumn + RightPadding (72) is added to the measured text width.
    /// </summary>
    private const int ItemHeight = 34;
    private const int SeparatorHeight = 9;
    private const int IconColumn = 44;
    private const int RightPadding = 28;

    /// <summary>
    /// Rgb puts red in the low byte and blue in bits 16–23, the GDI COLORREF layout, so Rgb(14, 22,
    /// 54) yields 0x0036160E.
    /// </summary>
    private static readonly uint Background = Rgb(14, 22, 54);
    private static readonly uint Hover = Rgb(139, 92, 246);
    private static readonly uint Text = Rgb(230, 233, 245);
    private static readonly uint Accent = Rgb(34, 211, 238);
    private static readonly uint Icon = Rgb(167, 139, 250);
    private static readonly uint White = Rgb(255, 255, 255);
    private static readonly uint Separator = Rgb(30, 42, 82);

    /// <summary>
    /// The background brush is created on first use by Prepare or PaintFrame and kept for the
    /// process lifetime, while EnsureFonts deletes and replaces the fonts.
    /// </summary>
    private static nint _backgroundBrush;
    /// <summary>
    /// This is the DPI the current fonts were built for. It stays zero until Measure first runs,
    /// and Draw then falls back to 96.
    /// </summary>
    private static uint _fontDpi;
    private static nint _textFont, _boldFont, _iconFont;

    private static uint Rgb(byte r, byte g, byte b) => (uint)(r | (g << 8) | (b << 16));

    public static void Prepare(nint menu)
    {
        // Dark context menus (uxtheme ordinals 135/136), then the menu background,
        // which inherits to submenus.
        if (!_darkModeApplied)
        {
            // The flag is set before the calls so that a missing export is looked up only once,
            // not again for every menu; the filter swallows only a missing uxtheme export or DLL.
            _darkModeApplied = true;
            try { SetPreferredAppMode(2); FlushMenuThemes(); }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { }
        }

        if (_backgroundBrush == 0) _backgroundBrush = CreateSolidBrush(Background);
        var info = new MENUINFO
        {
            cbSize = (uint)Marshal.SizeOf<MENUINFO>(),
            fMask = MIM_BACKGROUND | MIM_APPLYTOSUBMENUS,
            hbrBack = _backgroundBrush,
        };
        SetMenuInfo(menu, ref info);
    }

    // -------------------------------------------------------- frame (non-client)

    private static readonly HookProc CbtHook = OnCbt;
    /// <summary>
    /// The delegates are held in static fields so the garbage collector cannot reclaim them while
    /// native code still holds function pointers to them.
    /// </summary>
    private static readonly MenuWndProc MenuProc = OnMenuMessage;
    /// <summary>
    /// Maps each subclassed menu window to the procedure it had before; entries are added in OnCbt
    /// and removed at WM_NCDESTROY.
    /// </summary>
    private static readonly Dictionary<nint, nint> OriginalProcs = [];
    private static nint _hook;

    /// <summary>
    /// The hook covers only the calling thread, so only menu windows created on it between
    /// BeginTracking and EndTracking get the painted frame.
    /// </summary>
    public static void BeginTracking() => _hook = SetWindowsHookEx(WH_CBT, CbtHook, nint.Zero, GetCurrentThreadId());
    public static void EndTracking()
    {
        // Zeroing the handle makes a repeated EndTracking call do nothing.
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private static unsafe bool IsMenuWindow(nint hwnd)
    {
        // GetClassName returns the count of characters copied, without a terminator, so the string
        // is built from exactly that length; "#32768" is the system class of popup menu windows.
        var buffer = stackalloc char[16];                // "#32768" plus slack
        int length = GetClassName(hwnd, buffer, 16);
        return new string(buffer, 0, length) == "#32768";
    }

    private static nint OnCbt(int code, nint wParam, nint lParam)
    {
        // For HCBT_CREATEWND, wParam is the window being created. The ContainsKey check keeps a
        // repeat from saving MenuProc itself as the original, which would make forwarding call
        // itself.
        if (code == HCBT_CREATEWND && IsMenuWindow(wParam) && !OriginalProcs.ContainsKey(wParam))
            OriginalProcs[wParam] = SetWindowLongPtr(wParam, GWLP_WNDPROC, MenuProc);
        // The hook always passes the event on, because a nonzero return from a CBT hook would
        // cancel the window's creation.
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private static nint OnMenuMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Every message not handled below is forwarded to this saved procedure.
        var original = OriginalProcs.GetValueOrDefault(hwnd);
        switch (msg)
        {
            case WM_CREATE:
                // The original handler runs first, so the window exists before its DWM attributes
                // are set.
                var result = CallWindowProc(original, hwnd, msg, wParam, lParam);
                ApplyRoundedCorners(hwnd);
                return result;
            case WM_NCPAINT:
                // A zero DC tells PaintFrame to fetch its own window DC. Returning 0 without
                // forwarding keeps the default frame painting from drawing over it.
                PaintFrame(hwnd, 0);                     // real non-client paint
                return 0;
            case WM_PRINT:
                // TrackPopupMenuEx animates by blitting a bitmap of the menu that
                // never calls WM_NCPAINT, so the painting has to happen here.
                var printed = CallWindowProc(original, hwnd, msg, wParam, lParam);
                // For WM_PRINT, wParam is the target DC, and the frame is painted after the
                // default print so it covers the default border in the animation bitmap.
                if ((lParam & PRF_NONCLIENT) != 0) PaintFrame(hwnd, wParam);
                return printed;
            case WM_NCDESTROY:
                // The original procedure is restored and the entry dropped before the last message
                // is forwarded, so no later message reaches MenuProc for an unmapped handle.
                SetWindowLongPtr(hwnd, GWLP_WNDPROC, original);
                OriginalProcs.Remove(hwnd);
                return CallWindowProc(original, hwnd, msg, wParam, lParam);
            default:
                return CallWindowProc(original, hwnd, msg, wParam, lParam);
        }
    }

    private static void ApplyRoundedCorners(nint hwnd)
    {
        uint cornerRound = 2;                            // DWMWCP_ROUND
        var border = Rgb(42, 58, 110);
        DwmSetWindowAttribute(hwnd, 33, ref cornerRound, sizeof(uint));   // DWMWA_WINDOW_CORNER_PREFERENCE
        DwmSetWindowAttribute(hwnd, 34, ref border, sizeof(uint));        // DWMWA_BORDER_COLOR
    }

    private static void PaintFrame(nint hwnd, nint printDc)
    {
        // printDc is already positioned for the non-client area (WM_PRINT); a
        // real WM_NCPAINT carries no DC, so take one spanning the whole window.
        nint dc = printDc != 0 ? printDc : GetWindowDC(hwnd);
        // Without a DC nothing can be painted, so the frame is left to the default.
        if (dc == 0) return;

        // SaveDC and RestoreDC undo the clip change, so a DC passed in by WM_PRINT goes back to
        // its sender unchanged.
        int saved = SaveDC(dc);
        GetWindowRect(hwnd, out var window);
        GetClientRect(hwnd, out var client);
        var origin = new POINT();
        ClientToScreen(hwnd, ref origin);

        // Window-DC coordinates start at the window's top-left. For example, a window at (100,100)
        // with its client origin at (103,103) and a 200x300 client area excludes (3,3)-(203,303),
        // so the fill below reaches only the border.
        int left = origin.X - window.Left, top = origin.Y - window.Top;
        ExcludeClipRect(dc, left, top, left + client.Right, top + client.Bottom);

        var frame = new RECT { Right = window.Right - window.Left, Bottom = window.Bottom - window.Top };
        if (_backgroundBrush == 0) _backgroundBrush = CreateSolidBrush(Background);
        FillRect(dc, ref frame, _backgroundBrush);

        RestoreDC(dc, saved);
        // Only a DC fetched here is released; a WM_PRINT DC belongs to the sender.
        if (printDc == 0) ReleaseDC(hwnd, dc);
    }

    private static void EnsureFonts(uint dpi)
    {
        // A negative height asks CreateFont for character height rather than cell height. Px(14)
        // at 120 DPI is 17.5, which Math.Round rounds to even 18, giving -18.
        int Px(int logical) => -(int)Math.Round(logical * dpi / 96.0);
        // All three fonts are created together, so checking _textFont is enough to know they
        // exist; they are rebuilt only when the DPI changes.
        if (dpi == _fontDpi && _textFont != 0) return;
        foreach (var font in new[] { _textFont, _boldFont, _iconFont })
            if (font != 0) DeleteObject(font);

        _textFont = CreateFont(Px(14), 0, 0, 0, 400, 0, 0, 0, 1,
            0, 0, 5 /*CLEARTYPE_QUALITY*/, 0, "Segoe UI Variable Text");
        _boldFont = CreateFont(Px(14), 0, 0, 0, 600, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI Variable Text");
        // The icon font face is chosen by whether the OS build is 22000 or later.
        var iconFace = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000) ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";
        _iconFont = CreateFont(Px(16), 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, iconFace);
        _fontDpi = dpi;
    }

    /// <summary>
    /// This uses the same rounding as Px but stays positive, for layout in device pixels.
    /// </summary>
    private static int Scale(int logical, uint dpi) => (int)Math.Round(logical * dpi / 96.0);

    public static bool Measure(nint hwnd, nint lParam, IReadOnlyList<TrayIcon.MenuEntry> menu)
    {
        var measure = Marshal.PtrToStructure<MEASUREITEMSTRUCT>(lParam);
        // itemData holds the entry's index. Other controls and out-of-range indexes return false
        // so the caller can handle the message itself.
        if (measure.CtlType != ODT_MENU || measure.itemData < 0 || measure.itemData >= menu.Count)
            return false;

        // A zero from GetDpiForWindow falls back to 96 so that Scale never yields zero sizes.
        uint dpi = GetDpiForWindow(hwnd); dpi = dpi > 0 ? dpi : 96u;
        EnsureFonts(dpi);
        var entry = menu[(int)measure.itemData];
        if (entry is null)
        {
            measure.itemHeight = (uint)Scale(SeparatorHeight, dpi);
            // A zero width keeps a separator from ever widening the menu.
            measure.itemWidth = 0;
        }
        else
        {
            nint dc = GetDC(hwnd);
            // The text is measured with the same font Draw uses (bold for the default entry), so
            // the width fits the drawn text.
            var old = SelectObject(dc, entry.IsDefault ? _boldFont : _textFont);
            GetTextExtentPoint32(dc, entry.Text, entry.Text.Length, out var extent);
            SelectObject(dc, old);
            ReleaseDC(hwnd, dc);
            // Example: 100 pixels of text at 96 DPI gives 100 + 72 = 172.
            measure.itemWidth = (uint)(extent.Cx + Scale(IconColumn + RightPadding, dpi));
            measure.itemHeight = (uint)Scale(ItemHeight, dpi);
        }
        // PtrToStructure made a copy, so the results must be written back to lParam for the system
        // to see them.
        Marshal.StructureToPtr(measure, lParam, false);
        return true;
    }

    public static bool Draw(nint lParam, IReadOnlyList<TrayIcon.MenuEntry> menu)
    {
        var draw = Marshal.PtrToStructure<DRAWITEMSTRUCT>(lParam);
        if (draw.CtlType != ODT_MENU || draw.itemData < 0 || draw.itemData >= menu.Count)
            return false;

        nint dc = draw.hDC;
        var rect = draw.rcItem;
        // Layout uses the DPI the fonts were last built for in Measure, so spacing matches glyph
        // sizes.
        uint dpi = _fontDpi == 0 ? 96u : _fontDpi;
        // The whole item is refilled first so that a highlight from an earlier selected state is
        // erased when the item is redrawn unselected.
        FillRect(dc, ref rect, _backgroundBrush);

        var entry = menu[(int)draw.itemData];
        if (entry is null)                               // separator
        {
            // This draws a one-pixel line across the vertical middle, inset 12 logical pixels each
            // side; an item spanning rows 0 to 9 gets its line at row 4.
            var line = new RECT { Left = rect.Left + Scale(12, dpi), Right = rect.Right - Scale(12, dpi),
                Top = (rect.Top + rect.Bottom) / 2, Bottom = (rect.Top + rect.Bottom) / 2 + 1 };
            nint brush = CreateSolidBrush(Separator);
            FillRect(dc, ref line, brush);
            DeleteObject(brush);
            return true;
        }

        bool selected = (draw.itemState & ODS_SELECTED) != 0;
        if (selected)
        {
            nint brush = CreateSolidBrush(Hover), oldBrush = SelectObject(dc, brush);
            // With the null pen, RoundRect fills without an outline but leaves the right and
            // bottom edges unfilled, which the +1 on those coordinates restores.
            nint oldPen = SelectObject(dc, GetStockObject(8));   // NULL_PEN
            // Rounded highlight inside a square item.
            int radius = Scale(8, dpi);
            RoundRect(dc, rect.Left + Scale(4, dpi), rect.Top + Scale(1, dpi),
                rect.Right - Scale(4, dpi) + 1, rect.Bottom - Scale(1, dpi) + 1, radius, radius);
            // The previous objects are reselected before the brush is deleted, because GDI objects
            // must not be deleted while selected into a DC.
            SelectObject(dc, oldPen); SelectObject(dc, oldBrush); DeleteObject(brush);
        }

        // Transparent mode keeps DrawText from painting a background box over the highlight.
        SetBkMode(dc, 1);                                 // TRANSPARENT

        if (entry.Glyph is { } glyph)                     // icon column
        {
            // The glyph is centred between 8 and 40 logical pixels, left of the text start at
            // IconColumn (44).
            var glyphRect = new RECT { Left = rect.Left + Scale(8, dpi), Right = rect.Left + Scale(40, dpi),
                Top = rect.Top, Bottom = rect.Bottom };
            SelectObject(dc, _iconFont);
            // Colour precedence is white when selected, then the accent for the default entry,
            // then the normal colour.
            SetTextColor(dc, selected ? White : entry.IsDefault ? Accent : Icon);
            DrawText(dc, glyph, glyph.Length, ref glyphRect, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
        }

        var textRect = new RECT { Left = rect.Left + Scale(IconColumn, dpi), Right = rect.Right - Scale(8, dpi),
            Top = rect.Top, Bottom = rect.Bottom };
        SelectObject(dc, entry.IsDefault ? _boldFont : _textFont);
        SetTextColor(dc, selected ? White : entry.IsDefault ? Accent : Text);
        // DT_NOPREFIX draws an ampersand literally instead of as a mnemonic underline.
        DrawText(dc, entry.Text, entry.Text.Length, ref textRect, DT_LEFT | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
        return true;
    }

    // ------------------------------------------------------------ interop

    private const int WH_CBT = 5, HCBT_CREATEWND = 3, GWLP_WNDPROC = -4;
    private const uint WM_CREATE = 0x0001, WM_NCDESTROY = 0x0082, WM_NCPAINT = 0x0085, WM_PRINT = 0x0317;
    /// <summary>
    /// This is typed as nint so it can be masked directly against lParam.
    /// </summary>
    private const nint PRF_NONCLIENT = 0x0002;
    /// <summary>
    /// A process-wide flag, so Prepare sets the theme mode only once.
    /// </summary>
    private static bool _darkModeApplied;

    [LibraryImport("user32.dll")] private static partial uint GetDpiForWindow(nint hwnd);
    [LibraryImport("user32.dll")] private static partial nint GetDC(nint hwnd);
    [LibraryImport("user32.dll")] private static partial int ReleaseDC(nint hwnd, nint dc);
    [LibraryImport("gdi32.dll")] private static partial nint CreateSolidBrush(uint color);
    [LibraryImport("gdi32.dll")] private static partial int DeleteObject(nint obj);
    [LibraryImport("gdi32.dll")] private static partial nint SelectObject(nint dc, nint obj);
    [LibraryImport("gdi32.dll")] private static partial uint SetTextColor(nint dc, uint color);
    [LibraryImport("gdi32.dll")] private static partial int SetBkMode(nint dc, int mode);
    [LibraryImport("gdi32.dll")] private static partial nint GetStockObject(int obj);
    [LibraryImport("gdi32.dll")] private static partial int RoundRect(nint dc, int left, int top, int right, int bottom, int width, int height);
    [LibraryImport("uxtheme.dll", EntryPoint = "#135")] private static partial int SetPreferredAppMode(int mode);
    [LibraryImport("uxtheme.dll", EntryPoint = "#136")] private static partial void FlushMenuThemes();

    /// <summary>
    /// Overloads with a delegate parameter use DllImport, which marshals a delegate to a native
    /// function pointer.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, MenuWndProc proc);

    /// <summary>
    /// This raw-pointer overload restores the saved procedure at WM_NCDESTROY.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static partial nint SetWindowLongPtr(nint hwnd, int index, nint proc);
    [LibraryImport("user32.dll")] private static partial int UnhookWindowsHookEx(nint hook);
    [LibraryImport("user32.dll")] private static partial nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [LibraryImport("user32.dll", EntryPoint = "CallWindowProcW")] private static partial nint CallWindowProc(nint proc, nint hwnd, uint msg, nint wParam, nint lParam);
    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")] private static unsafe partial int GetClassName(nint hwnd, char* name, int max);
    [LibraryImport("kernel32.dll")] private static partial uint GetCurrentThreadId();
    [LibraryImport("user32.dll")] private static partial nint GetWindowDC(nint hwnd);
    [LibraryImport("gdi32.dll")] private static partial int ExcludeClipRect(nint dc, int left, int top, int right, int bottom);
    [LibraryImport("gdi32.dll")] private static partial int SaveDC(nint dc);
    [LibraryImport("gdi32.dll")] private static partial int RestoreDC(nint dc, int saved);

    private delegate nint HookProc(int code, nint wParam, nint lParam);
    private delegate nint MenuWndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [LibraryImport("user32.dll")] private static partial int SetMenuInfo(nint menu, ref MENUINFO info);
    [LibraryImport("user32.dll")] private static partial int FillRect(nint dc, ref RECT rect, nint brush);
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16, EntryPoint = "DrawTextW")]
    private static partial int DrawText(nint dc, string text, int length, ref RECT rect, uint format);

    [LibraryImport("gdi32.dll", StringMarshalling = StringMarshalling.Utf16, EntryPoint = "GetTextExtentPoint32W")]
    private static partial int GetTextExtentPoint32(nint dc, string text, int length, out SIZE size);

    [LibraryImport("gdi32.dll", StringMarshalling = StringMarshalling.Utf16, EntryPoint = "CreateFontW")]
    private static partial nint CreateFont(int height, int width, int escapement, int orientation,
        int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision,
        uint clipPrecision, uint quality, uint pitchAndFamily, string face);

    [LibraryImport("user32.dll")] private static partial int GetWindowRect(nint hwnd, out RECT rect);
    [LibraryImport("user32.dll")] private static partial int GetClientRect(nint hwnd, out RECT rect);
    [LibraryImport("user32.dll")] private static partial int ClientToScreen(nint hwnd, ref POINT point);
    [LibraryImport("dwmapi.dll")] private static partial int DwmSetWindowAttribute(nint hwnd, uint attribute, ref uint value, uint size);

    private const uint MIM_BACKGROUND = 0x0002, MIM_APPLYTOSUBMENUS = 0x80000000;
    private const uint ODT_MENU = 1, ODS_SELECTED = 0x1, DT_SINGLELINE = 0x20, DT_VCENTER = 0x4, DT_LEFT = 0x0, DT_CENTER = 0x1, DT_NOPREFIX = 0x800;

    /// <summary>
    /// These layouts mirror the Win32 structures field for field; Prepare takes the MENUINFO size
    /// from Marshal.SizeOf for cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MENUINFO { public uint cbSize, fMask, dwStyle, cyMax; public nint hbrBack; public uint dwContextHelpID; public nint dwMenuData; }
    [StructLayout(LayoutKind.Sequential)] private struct MEASUREITEMSTRUCT { public uint CtlType, CtlID, itemID, itemWidth, itemHeight; public nint itemData; }
    [StructLayout(LayoutKind.Sequential)] private struct DRAWITEMSTRUCT { public uint CtlType, CtlID, itemID, itemAction, itemState; public nint hwndItem, hDC; public RECT rcItem; public nint itemData; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int Cx, Cy; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
}
