/*
 * Styles WPF windows: ApplyStandard sets the font and pixel snapping, and ApplyFrameless builds on
 * it for borderless windows whose root Border draws the frame. ApplyFrameless installs a
 * WindowChrome with no caption or resize border, then asks the window manager for rounded corners
 * and a themed border colour once the native handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace SuperWatchDog.UI.Views;

internal static class SwdWindowChrome
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaBorderColor = 34;
    private const int DwmwcpRound = 2;
    private const double DefaultCornerRadius = 10;
    public static readonly CornerRadius CornerRadius = new(DefaultCornerRadius);

    public static void ApplyStandard(Window window)
    {
        window.FontFamily = new FontFamily("Microsoft YaHei UI");
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
    }

    public static void ApplyFrameless(Window window, Border rootBorder)
    {
        ApplyStandard(window);
        window.Background = Brushes.Transparent;
        // Prefers WindowChromeBorderBrush, then BorderSoftBrush, and keeps the current brush when
        // neither resource is a Brush.
        rootBorder.BorderBrush = ThemeBrush("WindowChromeBorderBrush") ?? ThemeBrush("BorderSoftBrush") ?? rootBorder.BorderBrush;
        rootBorder.SnapsToDevicePixels = true;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(0),
            UseAeroCaptionButtons = false
        });
        ApplyDwmAttributesWhenReady(window);
    }

    private static Brush? ThemeBrush(string key)
    {
        return Application.Current?.TryFindResource(key) as Brush;
    }

    /// <summary>
    /// Accepts either a Color or a SolidColorBrush resource. Anything else, or no running
    /// application, yields the fallback.
    /// </summary>
    private static Color ThemeColor(string key, Color fallback)
    {
        return Application.Current?.TryFindResource(key) switch
        {
            Color color => color,
            SolidColorBrush brush => brush.Color,
            _ => fallback
        };
    }

    /// <summary>
    /// The handle is zero until the native window exists, so the work waits for SourceInitialized
    /// in that case.
    /// </summary>
    private static void ApplyDwmAttributesWhenReady(Window window)
    {
        var helper = new WindowInteropHelper(window);
        if (helper.Handle != nint.Zero)
        {
            ApplyDwmAttributes(window);
            return;
        }

        window.SourceInitialized += (_, _) => ApplyDwmAttributes(window);
    }

    private static void ApplyDwmAttributes(Window window)
    {
        var helper = new WindowInteropHelper(window);
        var handle = helper.Handle;
        if (handle == nint.Zero)
        {
            return;
        }

        var cornerPreference = DwmwcpRound;
        // The HRESULT is discarded, so if the system rejects an attribute, that part of the window
        // stays as it was.
        _ = DwmSetWindowAttribute(handle, DwmwaWindowCornerPreference, ref cornerPreference, sizeof(int));

        var borderColor = ToColorRef(ThemeColor("WindowChromeBorderColor", Color.FromRgb(201, 216, 210)));
        _ = DwmSetWindowAttribute(handle, DwmwaBorderColor, ref borderColor, sizeof(int));
    }

    /// <summary>
    /// Packs the colour as a Win32 COLORREF with red in the low byte. The fallback (201, 216, 210)
    /// becomes 201 + 216·256 + 210·65536 = 13818057, or 0xD2D8C9.
    /// </summary>
    private static int ToColorRef(Color color)
    {
        return color.R | (color.G << 8) | (color.B << 16);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int attributeValue, int attributeSize);
}
