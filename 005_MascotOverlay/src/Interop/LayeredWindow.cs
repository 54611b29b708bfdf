/*
 * Creates a topmost, click-through popup window and a 32-bit top-down DIB selected into a memory
 * DC, then shows each frame by copying the caller's pixels into the DIB memory and passing that DC
 * to UpdateLayeredWindow. The window class is registered once per process, and its window
 * procedure delegate is kept in a static field shared by all instances. The frame's screen
 * position and Opacity are read only inside Present, so MoveTo and opacity changes take effect on
 * the next frame. Dispose releases the DC, then the DIB, then the window, and turns every later
 * call into a no-op.
 */
using System.Runtime.InteropServices;
using static Mascot.Overlay.Interop.Win32;

namespace Mascot.Overlay.Interop;

/// <summary>
/// A borderless, always-on-top, click-through window whose pixels are
/// owned by the renderer: every frame we copy BGRA pixels into a 32-bit DIB and hand it
/// to <c>UpdateLayeredWindow</c> with per-pixel alpha.
/// </summary>
internal sealed class LayeredWindow : IDisposable
{
    private const string ClassName = "MascotOverlayLayeredWindow";
    private const uint WM_DESTROY = 0x0002;
    private static WndProc? _wndProcHolder; // keep alive so the native class keeps a valid pointer
    /// <summary>
    /// Nonzero once registration has succeeded, so EnsureClass registers the class only on the
    /// first construction in the process.
    /// </summary>
    private static ushort _classAtom;

    private readonly int _width;
    private readonly int _height;
    private nint _hwnd;
    private nint _memDc;
    private nint _dib;
    /// <summary>
    /// Pointer to the DIB's pixel memory, which Present writes into directly.
    /// </summary>
    private nint _bits;
    /// <summary>
    /// Bitmap that was selected into the memory DC before the DIB, kept so Dispose can select it
    /// back.
    /// </summary>
    private nint _oldBitmap;
    private bool _disposed;
    private bool _shown;
    /// <summary>
    /// Destination position for the next Present; nothing here moves the window until then.
    /// </summary>
    private int _posX;
    private int _posY;

    /// <summary>
    /// Constant alpha that UpdateLayeredWindow applies on top of per-pixel alpha: 255 leaves pixels
    /// as they are, 0 hides the whole frame.
    /// </summary>
    public byte Opacity { get; set; } = 255;

    public LayeredWindow(int width, int height)
    {
        _width = width;
        _height = height;
        EnsureClass();

        // Layered + Transparent: the whole window passes input through and never
        // takes activation or keyboard focus, which is what we want for a desktop pet.
        int exStyle = WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_LAYERED;
        // The window is created at (0,0) and stays hidden until Show, because nothing here calls
        // ShowWindow first.
        _hwnd = CreateWindowEx(
            dwExStyle: exStyle,
            lpClassName: ClassName,
            lpWindowName: "Mascot",
            dwStyle: unchecked((uint)WS_POPUP),
            x: 0,
            y: 0,
            nWidth: width,
            nHeight: height,
            hWndParent: IntPtr.Zero,
            hMenu: IntPtr.Zero,
            hInstance: GetModuleHandle(null),
            lpParam: IntPtr.Zero);

        if (_hwnd == IntPtr.Zero)
        {
            throw new InvalidOperationException($"CreateWindowEx failed: {Marshal.GetLastWin32Error()}");
        }

        // If the back buffer can't be created, Dispose frees the window and any DC made so far
        // before the exception is rethrown.
        try
        {
            CreateBackBuffer();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public nint Handle => _hwnd;

    private static void EnsureClass()
    {
        if (_classAtom != 0)
        {
            return;
        }

        // WM_DESTROY is answered with zero; every other message goes to DefWindowProc.
        _wndProcHolder = (h, m, w, l) => m == WM_DESTROY ? IntPtr.Zero : DefWindowProc(h, m, w, l);

        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            style = 0,
            lpfnWndProc = _wndProcHolder,
            hInstance = GetModuleHandle(null),
            lpszClassName = ClassName,
        };
        _classAtom = RegisterClassEx(ref wc);
        if (_classAtom == 0)
        {
            throw new InvalidOperationException($"RegisterClassEx failed: {Marshal.GetLastWin32Error()}");
        }
    }

    private void CreateBackBuffer()
    {
        // The screen DC is needed only to create a compatible memory DC, so it is released right
        // away.
        nint screenDc = GetDC(IntPtr.Zero);
        _memDc = CreateCompatibleDC(screenDc);
        ReleaseDC(IntPtr.Zero, screenDc);

        var info = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = _width,
            biHeight = -_height,     // top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = (uint)BI_RGB,
        };

        // With 32 bits per pixel, rows need no padding, so the buffer is exactly width*height*4
        // bytes, for example 200x300 gives 240000.
        _dib = CreateDIBSection(_memDc, ref info, 0, out _bits, IntPtr.Zero, 0);
        if (_dib == IntPtr.Zero)
        {
            throw new InvalidOperationException("CreateDIBSection failed.");
        }

        // Selecting the DIB makes it the source surface that UpdateLayeredWindow reads from
        // _memDc.
        _oldBitmap = SelectObject(_memDc, _dib);
    }

    /// <summary>Upload premultiplied-alpha BGRA pixels (length == width*height*4) and present.</summary>
    public unsafe void Present(ReadOnlySpan<byte> bgraPremultiplied)
    {
        if (_disposed)
        {
            return;
        }
        // checked makes a huge size throw OverflowException instead of wrapping to a wrong byte
        // count.
        int expected = checked(_width * _height * 4);
        // Longer spans are accepted; only the first expected bytes are copied.
        if (bgraPremultiplied.Length < expected)
        {
            throw new ArgumentException($"Frame has {bgraPremultiplied.Length} bytes; expected {expected}.", nameof(bgraPremultiplied));
        }

        bgraPremultiplied[..expected].CopyTo(new Span<byte>((void*)_bits, expected));

        var size = new SIZE(_width, _height);
        var src = new POINT(0, 0);
        var blend = new BLENDFUNCTION
        {
            BlendOp = AC_SRC_OVER,
            BlendFlags = 0,
            SourceConstantAlpha = Opacity,
            AlphaFormat = AC_SRC_ALPHA,
        };
        var dst = new POINT(_posX, _posY);

        // AC_SRC_ALPHA with ULW_ALPHA blends per pixel and expects premultiplied colours, so the
        // colour channels must not exceed alpha.
        if (!UpdateLayeredWindow(_hwnd, IntPtr.Zero, ref dst, ref size, _memDc, ref src, 0, ref blend, ULW_ALPHA))
        {
            throw new InvalidOperationException($"UpdateLayeredWindow failed: {Marshal.GetLastWin32Error()}");
        }
    }

    public void MoveTo(int screenX, int screenY)
    {
        _posX = screenX;
        _posY = screenY;
    }

    public void Show()
    {
        if (_disposed || _shown)
        {
            return;
        }
        // SW_SHOWNOACTIVATE shows the window without taking focus away from the active
        // application.
        ShowWindow(_hwnd, SW_SHOWNOACTIVATE);
        _shown = true;
    }

    public void Hide()
    {
        if (_disposed || !_shown)
        {
            return;
        }
        ShowWindow(_hwnd, SW_HIDE);
        _shown = false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a second Dispose, and any Present, Show or Hide after it,
        // returns early.
        _disposed = true;
        if (_memDc != IntPtr.Zero)
        {
            if (_oldBitmap != IntPtr.Zero)
            {
                // The original bitmap is put back so the DIB is no longer selected when the DC and
                // the DIB are deleted.
                SelectObject(_memDc, _oldBitmap);
            }
            DeleteDC(_memDc);
            _memDc = IntPtr.Zero;
        }
        if (_dib != IntPtr.Zero)
        {
            DeleteObject(_dib);
            _dib = IntPtr.Zero;
        }
        if (_hwnd != IntPtr.Zero)
        {
            DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }
    }
}
