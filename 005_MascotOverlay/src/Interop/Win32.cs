/*
 * Declares the constants, structs and P/Invoke signatures the overlay needs for several jobs:
 * registering a window class, creating a layered, click-through, non-activating topmost popup, and
 * drawing it from a DIB section through UpdateLayeredWindow. The same bindings dispatch messages
 * and find the monitor nearest a point. Structs use sequential layout, so their fields line up
 * with the native definitions. Size fields such as cbSize and biSize must be set to the struct's
 * size before the call. W entry points with the Unicode char set keep strings in UTF-16.
 */
using System.Runtime.InteropServices;

namespace Mascot.Overlay.Interop;

/// <summary>
/// user32, gdi32 and kernel32 bindings for the layered window, its message pump and the monitor
/// lookup. All of them run on the overlay's STA thread and only on Windows.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// The shape of the window procedure stored in WNDCLASSEX. The marshaller hands it to Windows
    /// as a function pointer.
    /// </summary>
    public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// These extended styles are OR-ed together for CreateWindowEx's dwExStyle.
    /// </summary>
    public const int WS_EX_TOPMOST = 0x00000008;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_LAYERED = 0x00080000;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// The value exceeds int.MaxValue, so unchecked reinterprets the bit pattern as a negative int.
    /// </summary>
    public const int WS_POPUP = unchecked((int)0x80000000);
    public const int BI_RGB = 0;
    /// <summary>
    /// AC_SRC_OVER and AC_SRC_ALPHA fill BLENDFUNCTION so that the bitmap's own per-pixel alpha is
    /// used.
    /// </summary>
    public const byte AC_SRC_OVER = 0;
    public const byte AC_SRC_ALPHA = 1;
    /// <summary>
    /// Passed as UpdateLayeredWindow's dwFlags so that the blend function applies.
    /// </summary>
    public const uint ULW_ALPHA = 2;
    public const int SW_HIDE = 0;
    public const int SW_SHOWNOACTIVATE = 4;
    public const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// The class name and menu name marshal as UTF-16 strings, matching RegisterClassExW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// Describes the DIB passed to CreateDIBSection. biSize must hold this struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        /// <summary>
        /// This is the layered window's size in pixels, passed by reference to UpdateLayeredWindow.
        /// </summary>
        public int cx;
        public int cy;
        public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
        public POINT(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// Filled by the message pump and handed to TranslateMessage and DispatchMessage by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// cbSize must be set before GetMonitorInfo. rcWork is the monitor area minus taskbars, while
    /// rcMonitor is the full area.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// SetLastError lets a zero handle's cause be read with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateWindowExW")]
    public static extern nint CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    /// <summary>
    /// Passing null returns the handle of the process's own executable module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "RegisterClassExW")]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    /// <summary>
    /// ppvBits receives the pointer to the bitmap's pixel memory, which is written directly.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits,
        nint hSection, uint offset);

    /// <summary>
    /// Returns the object that was selected before, so it can be selected back in before cleanup.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint ho);

    /// <summary>
    /// This one call updates position, size and per-pixel-alpha content together, from a source DC.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref POINT pptDst, ref SIZE psize,
        nint hdcSrc, ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DispatchMessageW")]
    public static extern nint DispatchMessage(ref MSG lpMsg);

    /// <summary>
    /// With MONITOR_DEFAULTTONEAREST, a point off every screen still yields the nearest monitor.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
}
