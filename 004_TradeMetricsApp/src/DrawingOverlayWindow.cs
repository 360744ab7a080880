using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace TradeMetricsApp;

/// <summary>
/// A borderless, transparent, click-through window kept above the video (mpv's window would hide
/// WPF content in the same window). Shapes go on DrawingCanvas; since the mouse goes to mpv, callers
/// poll the cursor and map it with TryMapScreenPoint.
/// </summary>
public sealed class DrawingOverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    public DrawingOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        DrawingCanvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        Content = DrawingCanvas;
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate);
        };
    }

    public Canvas DrawingCanvas { get; }

    public void UpdateBounds(Rect bounds)
    {
        Left = bounds.Left;
        Top = bounds.Top;
        Width = Math.Max(1, bounds.Width);
        Height = Math.Max(1, bounds.Height);
    }

    /// <summary>Places and shows the overlay; forceReopen shows it again so it comes back above the video.</summary>
    public void EnsureVisible(Rect bounds, bool forceReopen)
    {
        UpdateBounds(bounds);
        if (IsVisible && forceReopen)
        {
            Hide();
        }

        if (!IsVisible)
        {
            Show();
        }

        Topmost = false;
        Topmost = true;
    }

    public void HideOverlay() => Hide();

    /// <summary>Maps physical screen pixels to overlay DIPs; false when the overlay is not shown.</summary>
    public bool TryMapScreenPoint(System.Drawing.Point screenPixels, out Point localDip)
    {
        localDip = default;
        if (!IsVisible || PresentationSource.FromVisual(this) == null)
        {
            return false;
        }

        localDip = PointFromScreen(new Point(screenPixels.X, screenPixels.Y));
        return true;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
}
