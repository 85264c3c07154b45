/*
 * Draws a faint animated wireframe behind other content: a fixed 12×7 grid plus four highlighted
 * lines that fade in and out over it. A timer calls InvalidateVisual every 160 ms, and OnRender
 * reads a stopwatch to decide which highlighted lines to draw and how opaque each one is. The same
 * elapsed time always gives the same picture, because line positions come from arithmetic on the
 * cycle count rather than from random numbers. The timer and the clock run only between Loaded and
 * Unloaded.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// Fully deterministic technical wireframe: no random sampling, Visual drawings or 3D surfaces.
/// </summary>
internal sealed class RecoveryScanGridVisual : FrameworkElement
{
    private const int Columns = 12;
    private const int Rows = 7;
    /// <summary>
    /// Time base for the animation. Loaded restarts it, so the pattern starts from zero each time
    /// the element is shown again.
    /// </summary>
    private readonly Stopwatch m_clock = new();
    private readonly DispatcherTimer m_timer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(160)
    };

    public RecoveryScanGridVisual()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        m_timer.Tick += (_, _) =>
        {
            // A null owner window also passes this pattern, so an element with no window still
            // redraws. Only a minimized owner or a hidden element skips the redraw.
            if (IsVisible && Window.GetWindow(this) is not { WindowState: WindowState.Minimized })
            {
                InvalidateVisual();
            }
        };
        Loaded += (_, _) =>
        {
            // Loaded can fire more than once without an Unloaded in between. This guard keeps the
            // clock from being reset while the timer is already running.
            if (m_timer.IsEnabled)
            {
                return;
            }
            m_clock.Restart();
            m_timer.Start();
        };
        Unloaded += (_, _) =>
        {
            m_timer.Stop();
            m_clock.Stop();
        };
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Below 20 px in either dimension nothing is drawn, not even the base grid.
        if (ActualWidth < 20 || ActualHeight < 20)
        {
            return;
        }
        drawBaseGrid(drawingContext, ActualWidth, ActualHeight);
        drawChangingLines(drawingContext, ActualWidth, ActualHeight, m_clock.Elapsed.TotalSeconds);
    }

    private static void drawBaseGrid(DrawingContext drawingContext, double width, double height)
    {
        for (var column = 0; column <= Columns; column++)
        {
            // Fractional positions spread the lines evenly. For example, a width of 600 and column
            // 3 give x = 150. The loop runs to Columns inclusive, so both edges are drawn.
            double x = width * column / Columns;
            drawingContext.DrawLine(column % 3 == 0 ? GridAccentPen : GridPen, new Point(x, 0), new Point(x, height));
        }
        for (var row = 0; row <= Rows; row++)
        {
            double y = height * row / Rows;
            drawingContext.DrawLine(row % 2 == 0 ? GridAccentPen : GridPen, new Point(0, y), new Point(width, y));
        }
    }

    private static void drawChangingLines(DrawingContext drawingContext, double width, double height, double elapsed)
    {
        const int ScanSlots = 4;
        for (var index = 0; index < ScanSlots; index++)
        {
            // Each slot has its own period (6.6, 7.43, 8.26 and 9.09 s) and phase, so the four
            // lines do not pulse together.
            double cycle = 6.6 + index * 0.83;
            double offset = elapsed + index * 1.91;
            // The iteration count changes only once per cycle. A line therefore keeps its position
            // for its whole fade and moves to a new one at the next cycle. For example, index 0 at
            // 10 s gives iteration 1 and normalized ≈ 0.515, so opacity ≈ 0.48.
            long iteration = (long)Math.Floor(offset / cycle);
            double normalized = (offset % cycle) / cycle;
            // sin²(πt) is exactly 0 at both ends of a cycle, so each line fades in and out smoothly.
            double opacity = Math.Pow(Math.Sin(normalized * Math.PI), 2) * 0.48;
            // The product is computed in long and then cut to its low 32 bits. The lowest bit
            // picks vertical or horizontal, and the remaining bits pick which grid line.
            uint changingSeed = (uint)(iteration * 1_103_515_245L + index * 2_654_435_761L + 12_345L);
            drawingContext.PushOpacity(opacity);
            if ((changingSeed & 1) == 0)
            {
                // Taking the value modulo Columns + 1 gives 0…12, so the highlight can land on any
                // of the 13 vertical lines, edges included.
                int column = (int)((changingSeed >> 1) % (Columns + 1));
                double x = width * column / Columns;
                drawingContext.DrawLine(ActivePen, new Point(x, 0), new Point(x, height));
            }
            else
            {
                int row = (int)((changingSeed >> 1) % (Rows + 1));
                double y = height * row / Rows;
                drawingContext.DrawLine(ActivePen, new Point(0, y), new Point(width, y));
            }
            // Ends the PushOpacity scope, so each slot's opacity does not multiply into the next
            // slot's.
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Freezing the brush and pen makes them immutable, so the three static pens can be reused on
    /// every render without change tracking.
    /// </summary>
    private static Pen createPen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    private static readonly Pen GridPen = createPen(Color.FromArgb(22, 181, 241, 213), 0.8);
    private static readonly Pen GridAccentPen = createPen(Color.FromArgb(34, 191, 246, 219), 0.9);
    private static readonly Pen ActivePen = createPen(Color.FromArgb(118, 202, 252, 226), 1.05);
}
