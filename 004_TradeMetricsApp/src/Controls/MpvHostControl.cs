using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace TradeMetricsApp.Controls;

public sealed class MpvHostKeyPressedEventArgs : EventArgs
{
    public MpvHostKeyPressedEventArgs(Key key)
    {
        Key = key;
    }

    public Key Key { get; }

    /// <summary>Set by a handler that used the key; the key then goes no further.</summary>
    public bool Handled { get; set; }
}

/// <summary>
/// A native child window that mpv draws into (its handle goes to mpv as --wid). mpv's own window
/// covers it, so clicks over the video are seen through a low-level mouse hook limited to this
/// window's rectangle; keys reach it while it has the focus. HostDoubleClick and HostRightClick may
/// be raised from the hook, so handlers marshal to the dispatcher themselves.
/// </summary>
public sealed class MpvHostControl : HwndHost
{
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipChildren = 0x02000000;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WhMouseLl = 14;
    private const int SmCxDoubleClk = 36;
    private const int SmCyDoubleClk = 37;

    private LowLevelMouseProc? _mouseHookProc;
    private IntPtr _mouseHook;
    private uint _lastLeftDownTime;
    private NativePoint _lastLeftDownPoint;

    public event EventHandler? HostDoubleClick;

    public event EventHandler? HostRightClick;

    public event EventHandler<MpvHostKeyPressedEventArgs>? HostKeyPressed;

    /// <summary>The child window's handle; zero until the window exists.</summary>
    public IntPtr HostHandle { get; private set; }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        HostHandle = CreateWindowEx(0, "static", string.Empty, WsChild | WsVisible | WsClipChildren, 0, 0,
            Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        _mouseHookProc = MouseHook;
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseHookProc, GetModuleHandle(null), 0);
        return new HandleRef(this, HostHandle);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        if (_mouseHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_mouseHook);
            _mouseHook = IntPtr.Zero;
        }

        DestroyWindow(hwnd.Handle);
        HostHandle = IntPtr.Zero;
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg is WmKeyDown or WmSysKeyDown)
        {
            var args = new MpvHostKeyPressedEventArgs(KeyInterop.KeyFromVirtualKey(wParam.ToInt32()));
            HostKeyPressed?.Invoke(this, args);
            handled = args.Handled;
        }

        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    private IntPtr MouseHook(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0 && HostHandle != IntPtr.Zero && (message == WmLButtonDown || message == WmRButtonDown))
        {
            var info = Marshal.PtrToStructure<MouseHookInfo>(data);
            var under = WindowFromPoint(info.Point);
            if (under == HostHandle || IsChild(HostHandle, under))
            {
                if (message == WmRButtonDown)
                {
                    HostRightClick?.Invoke(this, EventArgs.Empty);
                }
                else if (info.Time - _lastLeftDownTime <= GetDoubleClickTime()
                         && Math.Abs(info.Point.X - _lastLeftDownPoint.X) <= GetSystemMetrics(SmCxDoubleClk)
                         && Math.Abs(info.Point.Y - _lastLeftDownPoint.Y) <= GetSystemMetrics(SmCyDoubleClk))
                {
                    _lastLeftDownTime = 0;
                    HostDoubleClick?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _lastLeftDownTime = info.Time;
                    _lastLeftDownPoint = info.Point;
                }
            }
        }

        return CallNextHookEx(_mouseHook, code, message, data);
    }

    private delegate IntPtr LowLevelMouseProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookInfo
    {
        public NativePoint Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookId, LowLevelMouseProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr parent, IntPtr window);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
