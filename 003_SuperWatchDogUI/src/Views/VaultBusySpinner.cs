/*
 * Draws a ring with a quarter arc on top and turns the whole element through a RotateTransform
 * centred on it. The rotation animation starts each time the element becomes visible and is
 * removed when it stops being visible. The two pens are frozen and shared by every instance.
 */
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SuperWatchDog.UI.Views;

/// <summary>
/// A small turning arc beside the vault status hint while a vault command runs; it turns only
/// while visible.
/// </summary>
internal sealed class VaultBusySpinner : FrameworkElement
{
    private static readonly Pen TrackPen = FrozenPen(Color.FromRgb(215, 234, 225));
    private static readonly Pen ArcPen = FrozenPen(Color.FromRgb(31, 158, 95));
    private readonly RotateTransform _rotation = new();

    public VaultBusySpinner()
    {
        Width = 16;
        Height = 16;
        IsHitTestVisible = false;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _rotation;
        // Passing null removes the running animation, and the angle falls back to its base value
        // of 0.
        IsVisibleChanged += (_, _) => _rotation.BeginAnimation(
            RotateTransform.AngleProperty,
            IsVisible
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The radius is inset by the pen thickness so the stroke stays inside the bounds: 16 px
        // gives 8 - 2 = 6. A size of zero gives a radius of zero or less, and nothing is drawn.
        var radius = Math.Min(ActualWidth, ActualHeight) / 2 - TrackPen.Thickness;
        if (radius <= 0)
        {
            return;
        }

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        drawingContext.DrawEllipse(null, TrackPen, center, radius, radius);

        // A quarter circle from twelve to three o'clock; the rotation makes it run round.
        var arc = new StreamGeometry();
        using (var context = arc.Open())
        {
            context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
            // The arc is small, runs clockwise and is stroked, going from the top point to the
            // right point at the same radius as the ring.
            context.ArcTo(new Point(center.X + radius, center.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
        }
        arc.Freeze();
        drawingContext.DrawGeometry(null, ArcPen, arc);
    }

    private static Pen FrozenPen(Color color)
    {
        // Both pens are 2 px wide with round caps, so the arc's ends are rounded.
        var pen = new Pen(new SolidColorBrush(color), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }
}
