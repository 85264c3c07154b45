/*
 * Provides two WPF view pieces for the shredding screen: a bindable row model for each shred
 * target, and an element that animates the shredding process without taking mouse input. The row
 * model fixes its path, name, icon and colors at construction. Its size, status and removability
 * raise PropertyChanged through SetField, and only when the value actually changes. The visual
 * redraws every 50 ms while it is loaded and visible. SetState picks which scene OnRender draws
 * and restarts the animation clock, while SetProgress only changes how far the fragments spread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SuperWatchDog.UI.Services;

namespace SuperWatchDog.UI.Views
{
    /// <summary>
    /// Row model for one target: the values derived from the path are read-only, and size, status
    /// and removability notify bindings when they change.
    /// </summary>
    internal sealed class SuperShredTargetItem : INotifyPropertyChanged
    {
        private long? m_sizeBytes;
        private string m_sizeText;
        private string m_statusText;
        private Brush m_statusForeground;
        private bool m_canRemove = true;

        public SuperShredTargetItem(
          string fullPath,
          bool isDirectory,
          long? sizeBytes,
          string sizeText,
          string statusText,
          Brush statusForeground,
          string removeText)
        {
            FullPath = fullPath;
            IsDirectory = isDirectory;
            // Path.GetFileName returns an empty string for a path that ends in a separator, such
            // as a drive root, so the full path is shown instead.
            DisplayName = Path.GetFileName(fullPath);
            if (string.IsNullOrWhiteSpace(DisplayName))
                DisplayName = fullPath;
            // GetDirectoryName returns null for a root path, and in that case the parent falls
            // back to the full path itself.
            ParentPath = Path.GetDirectoryName(fullPath) ?? fullPath;
            // 使用矢量图标而不是 emoji
            IconGeometry = Geometry.Parse(isDirectory
                ? "M 1,5 L 8,5 L 10,8 L 23,8 L 23,20 L 1,20 Z"
                : "M 4,1 L 15,1 L 21,7 L 21,24 L 4,24 Z M 15,1 L 15,7 L 21,7");
            // Directory rows and file rows get different tint pairs; these brushes are created
            // anew for each item and are not frozen.
            IconBackground = isDirectory
                ? new SolidColorBrush(Color.FromRgb(239, 247, 252))
                : new SolidColorBrush(Color.FromRgb(237, 248, 242));
            IconForeground = isDirectory
                ? new SolidColorBrush(Color.FromRgb(72, 130, 168))
                : new SolidColorBrush(Color.FromRgb(42, 143, 94));
            // The initial values are written straight into the backing fields, so construction
            // raises no PropertyChanged.
            m_sizeBytes = sizeBytes;
            m_sizeText = sizeText;
            m_statusText = statusText;
            m_statusForeground = statusForeground;
            RemoveText = removeText;
        }

        public string FullPath { get; }

        public bool IsDirectory { get; }

        public string DisplayName { get; }

        public string ParentPath { get; }

        // 使用 WPF Path Geometry（矢量图标）而不是 emoji
        public Geometry IconGeometry { get; }

        public Brush IconBackground { get; }

        public Brush IconForeground { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public string RemoveText { get; }

        public long? SizeBytes
        {
            get => m_sizeBytes;
            set => SetField(ref m_sizeBytes, value);
        }

        public string SizeText
        {
            get => m_sizeText;
            set => SetField(ref m_sizeText, value);
        }

        /// <summary>
        /// Status text and color have private setters, so outside code changes them only through
        /// SetState.
        /// </summary>
        public string StatusText
        {
            get => m_statusText;
            private set => SetField(ref m_statusText, value);
        }

        public Brush StatusForeground
        {
            get => m_statusForeground;
            private set => SetField(ref m_statusForeground, value);
        }

        public bool CanRemove
        {
            get => m_canRemove;
            set => SetField(ref m_canRemove, value);
        }

        /// <summary>
        /// Each of the three assignments goes through SetField on its own, so one call raises zero
        /// to three PropertyChanged events, in the order text, color, removability.
        /// </summary>
        public void SetState(string text, Brush foreground, bool canRemove)
        {
            StatusText = text;
            StatusForeground = foreground;
            CanRemove = canRemove;
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, for example
        /// "SizeText". An equal value returns before the assignment, so bindings hear nothing for
        /// no-op sets.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// 超级粉碎界面的过程图形。
    /// 图形独立绘制，不参与任何业务逻辑计算，也不会遮挡进度文案。
    /// </summary>
    public sealed class ShredProgressVisual : FrameworkElement
    {
        /// <summary>
        /// The timer only triggers redraws; animation time comes from the Stopwatch, so the timing
        /// of the ticks does not change animation speed.
        /// </summary>
        private readonly DispatcherTimer m_timer;
        private readonly Stopwatch m_clock = new();
        private ShredVisualState m_state;
        private double m_progress;

        public ShredProgressVisual()
        {
            // Not hit-testable, so clicks pass through to whatever lies underneath.
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            // An interval of 50 ms gives about 20 redraws per second, queued at Render priority.
            m_timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
            m_timer.Tick += (_, _) => InvalidateVisual();
            Loaded += (_, _) =>
            {
                // Each load restarts the clock at zero, so the animation begins from the start of
                // its cycle.
                m_clock.Restart();
                m_timer.Start();
            };
            Unloaded += (_, _) =>
            {
                m_timer.Stop();
                m_clock.Stop();
            };
            // Hiding the element stops only the timer. Becoming visible again while loaded
            // restarts both the timer and the clock, so the cycle starts over instead of jumping
            // ahead.
            IsVisibleChanged += (_, _) =>
            {
                if (!IsVisible)
                {
                    m_timer.Stop();
                }
                else if (IsLoaded)
                {
                    m_clock.Restart();
                    m_timer.Start();
                }
            };
        }

        /// <summary>
        /// Restarting the clock makes the new scene start at cycle zero, with the file back at its
        /// left start position.
        /// </summary>
        internal void SetState(ShredVisualState state)
        {
            m_state = state;
            m_clock.Restart();
            InvalidateVisual();
        }

        internal void SetProgress(double progress)
        {
            // Progress is a percent, clamped to 0..100 (so 130 becomes 100), and it only affects
            // how far the fragments spread.
            m_progress = Math.Clamp(progress, 0, 100);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // If either side is under 80 px, nothing is drawn at all, not even particles.
            if (ActualWidth < 80 || ActualHeight < 80)
                return;
            var seconds = m_clock.Elapsed.TotalSeconds;
            DrawAmbientParticles(drawingContext, seconds);
            // The Completed scene shows particles and the check mark, but no shredder.
            if (m_state == ShredVisualState.Completed)
            {
                DrawCompleted(drawingContext, seconds);
                return;
            }

            // Cyclic states replay a 2.45 s loop; at 3.0 s, cycle = (3.0 % 2.45) / 2.45 ≈ 0.224.
            // Preparing only slides the file in, while Deleting and Finalizing also eat it. In
            // other states, moving and shredding are false, so the file stays at its start and is
            // not consumed.
            var cyclic = m_state is ShredVisualState.Preparing or ShredVisualState.Deleting or ShredVisualState.Finalizing;
            var active = m_state is ShredVisualState.Deleting or ShredVisualState.Finalizing;
            var cycle = cyclic ? seconds % 2.45 / 2.45 : 0.08 + Math.Sin(seconds * 0.55) * 0.025;
            DrawShredder(drawingContext, cycle, cyclic, active);
            // Stopped draws the idle shredder with a small dot added.
            if (m_state == ShredVisualState.Stopped)
                DrawStopped(drawingContext);
        }

        /// <summary>
        /// Each of the 12 particles has its own period of 2.8 to 4.68 s, stepping by 0.47 with
        /// index % 5, plus a phase offset of index × 0.73 s. generation counts finished lifetimes,
        /// so each respawn gets a new position, size and opacity from Hash01.
        /// </summary>
        private void DrawAmbientParticles(DrawingContext dc, double seconds)
        {
            for (var index = 0; index < 12; index++)
            {
                var period = 2.8 + (index % 5) * 0.47;
                var localTime = seconds + index * 0.73;
                var generation = (long)Math.Floor(localTime / period);
                var life = localTime % period / period;
                // The particle fades in over the first 20% of its life, stays fully opaque until
                // 66%, then fades out over the last 34%; for example, life 0.1 gives
                // SmoothStep(0.5) = 0.5.
                var envelope = life < 0.2 ? SmoothStep(life / 0.2)
                    : life < 0.66 ? 1
                    : SmoothStep((1 - life) / 0.34);
                var opacity = envelope * (0.34 + Hash01(index, generation, 1) * 0.46);
                // Positions keep a 7 px margin from every edge.
                var x = 7 + Hash01(index, generation, 2) * Math.Max(20, ActualWidth - 14);
                var y = 7 + Hash01(index, generation, 3) * Math.Max(20, ActualHeight - 14);
                var radius = 0.55 + Hash01(index, generation, 4) * 1.05;

                // 饰粉粒子（3种形状）
                dc.PushOpacity(opacity);
                // Indexes 0, 5 and 10 draw rings, 4 and 8 draw small squares, and all the others
                // draw dots.
                if (index % 5 == 0)
                {
                    dc.DrawEllipse(null, ParticleRingPen, new Point(x, y), radius + 1.1, radius + 1.1);
                }
                else if (index % 4 == 0)
                {
                    dc.DrawRoundedRectangle(ParticleDimBrush, null, new Rect(x - radius, y - radius, radius * 2, radius * 2), 0.45, 0.45);
                }
                else
                {
                    dc.DrawEllipse(ParticleBrush, null, new Point(x, y), radius, radius);
                }
                dc.Pop();
            }
        }

        /// <summary>
        /// Deterministically mixes particle, generation and salt into a value in [0, 1]. The
        /// arithmetic wraps inside unchecked, and the low 24 bits are divided by 2^24 − 1. The same
        /// inputs always give the same value, so a particle keeps its look for a whole generation.
        /// </summary>
        private static double Hash01(int particle, long generation, int salt)
        {
            unchecked
            {
                var value = (uint)(particle * 73244475 + generation * 668265261L + salt * 374761393);
                value = (value ^ (value >> 16)) * 2146121005u;
                value = (value ^ (value >> 15)) & 0xffffff;
                return value / 16777215.0;
            }
        }

        /// <summary>
        /// cycle runs from 0 to 1. The file slides in during the first 34% and is consumed between
        /// 0.26 and 0.74; at cycle 0.5, consumed is 0.5, so 21 of its 42 px remain visible.
        /// </summary>
        private void DrawShredder(DrawingContext dc, double cycle, bool moving, bool shredding)
        {
            var cuttingX = ActualWidth * 0.53;
            var cuttingY = ActualHeight * 0.62;
            var feed = moving ? SmoothStep(Math.Min(cycle / 0.34, 1)) : 0;
            // At feed 1, fileX is cuttingX − 33, so the file's right edge (x + 41) lines up with
            // the housing's right edge at cuttingX + 8.
            var fileX = 48 + (cuttingX - 81) * feed;
            var fileY = cuttingY - 31;
            var consumed = shredding ? Math.Clamp((cycle - 0.26) / 0.48, 0, 1) : 0;

            DrawFile(dc, fileX, fileY, 42 * (1 - consumed));

            // 单一集中处理装置（中间）
            dc.DrawRoundedRectangle(CutterHousingBrush, CutterPen,
                new Rect(cuttingX - 7, cuttingY - 46, 15, 92), 6, 6);
            dc.DrawLine(CutterPen,
                new Point(cuttingX - 2, cuttingY - 39),
                new Point(cuttingX - 2, cuttingY + 43));
            dc.DrawLine(CutterPen,
                new Point(cuttingX + 3, cuttingY - 39),
                new Point(cuttingX + 3, cuttingY + 43));
            dc.DrawLine(CutterCorePen,
                new Point(cuttingX + 0.5, cuttingY - 34),
                new Point(cuttingX + 0.5, cuttingY + 38));
            dc.DrawEllipse(CutterBrush, null, new Point(cuttingX + 0.5, cuttingY - 40), 2.5, 2.5);
            dc.DrawEllipse(CutterBrush, null, new Point(cuttingX + 0.5, cuttingY + 44), 2.5, 2.5);

            // Fragments appear only while part of the file has been consumed.
            if (consumed <= 0)
                return;

            // spread grows from 0.65 at 0% progress to about 1.007 at 100%.
            var spread = 0.65 + m_progress / 280.0;
            // There are 24 fragments in 3 rows of 8. Each column starts 0.055 later than the one
            // before, and dividing by (1 − delay) lets every column still reach part 1 when
            // consumed reaches 1.
            for (var index = 0; index < 24; index++)
            {
                var delay = index % 8 * 0.055;
                var part = Math.Clamp((consumed - delay) / (1 - delay), 0, 1);
                if (part <= 0)
                    continue;
                var column = index % 8;
                var row = index / 8;
                var fx = cuttingX + 8 + part * (18 + column * 6.2) * spread;
                var jitter = Math.Sin(index * 1.7 + part * 4) * 5.5;
                var fy = cuttingY - 24 + row * 18 + jitter + part * part * 18;
                var size = Math.Max(1.35, 4.4 - part * 2.15 - row * 0.22);
                dc.DrawRoundedRectangle(
                    index % 3 == 0 ? FragmentDimBrush : FragmentBrush,
                    null,
                    new Rect(fx, fy, size + index % 2, size),
                    1,
                    1);
            }
        }

        /// <summary>
        /// The clip starts at the file's left edge and is visibleWidth wide, so shrinking the width
        /// hides the file from its right side. Widths of 1 or less draw nothing, and the final Pop
        /// removes the clip so later drawing is not clipped.
        /// </summary>
        private static void DrawFile(DrawingContext dc, double x, double y, double visibleWidth)
        {
            if (visibleWidth <= 1)
                return;

            const double fileHeight = 62;
            dc.PushClip(new RectangleGeometry(new Rect(x, y, visibleWidth, fileHeight)));
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(x + 2, y + 1), true, true);
                context.LineTo(new Point(x + 29, y + 1), true, false);
                context.LineTo(new Point(x + 41, y + 13), true, false);
                context.LineTo(new Point(x + 41, y + 61), true, false);
                context.LineTo(new Point(x + 2, y + 61), true, false);
            }

            geometry.Freeze();
            dc.DrawGeometry(FileFillBrush, FilePen, geometry);
            dc.DrawLine(FilePen, new Point(x + 29, y + 1), new Point(x + 29, y + 14));
            dc.DrawLine(FilePen, new Point(x + 29, y + 14), new Point(x + 41, y + 14));
            dc.DrawLine(FilePen, new Point(x + 10, y + 30), new Point(x + 32, y + 30));
            dc.DrawLine(FilePen, new Point(x + 10, y + 39), new Point(x + 29, y + 39));
            dc.DrawLine(FilePen, new Point(x + 10, y + 48), new Point(x + 25, y + 48));
            dc.Pop();
        }

        /// <summary>
        /// The ring's radius breathes between 29.8 and 32.2 around a check mark.
        /// </summary>
        private void DrawCompleted(DrawingContext dc, double seconds)
        {
            var center = new Point(ActualWidth * 0.53, ActualHeight * 0.64);
            var radius = 31 + Math.Sin(seconds * 0.8) * 1.2;
            dc.DrawEllipse(null, SuccessRingPen, center, radius, radius);
            dc.DrawLine(SuccessPen, new Point(center.X - 14, center.Y), new Point(center.X - 4, center.Y + 10));
            dc.DrawLine(SuccessPen, new Point(center.X - 4, center.Y + 10), new Point(center.X + 17, center.Y - 13));
        }

        private void DrawStopped(DrawingContext dc)
        {
            // The dot sits 34 px right of and 27 px above the shredder's cutting point.
            var center = new Point(ActualWidth * 0.53 + 34, ActualHeight * 0.62 - 27);
            dc.DrawEllipse(StoppedDotBrush, null, center, 3.2, 3.2);
        }

        /// <summary>
        /// Computes 3v² − 2v³, which maps 0→0, 0.5→0.5 and 1→1; every caller passes a value within
        /// [0, 1].
        /// </summary>
        private static double SmoothStep(double value) => value * value * (3 - 2 * value);

        /// <summary>
        /// Arguments are in RGB-then-alpha order, while Color.FromArgb takes alpha first, so the
        /// order is swapped here.
        /// </summary>
        private static Brush FrozenBrush(byte red, byte green, byte blue, byte alpha)
        {
            var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
            brush.Freeze();
            return brush;
        }

        private static Pen FrozenPen(Brush brush, double thickness)
        {
            var pen = new Pen(brush, thickness);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Static initializers run in text order, so every brush that a pen below uses is declared
        /// above it; otherwise the pen would receive null.
        /// </summary>
        private static readonly Brush FileFillBrush = FrozenBrush(224, 249, 236, 232);
        private static readonly Brush FileStrokeBrush = FrozenBrush(150, 226, 188, 242);
        private static readonly Brush FragmentBrush = FrozenBrush(87, 210, 143, 215);
        private static readonly Brush FragmentDimBrush = FrozenBrush(103, 192, 145, 130);
        private static readonly Brush CutterBrush = FrozenBrush(112, 231, 166, 190);
        private static readonly Brush CutterCoreBrush = FrozenBrush(191, 255, 222, 225);
        private static readonly Brush CutterHousingBrush = FrozenBrush(8, 59, 40, 190);  // 碾成体，压住中心区
        private static readonly Brush ParticleBrush = FrozenBrush(111, 224, 161, 126);  // 粒子暖色
        private static readonly Brush ParticleDimBrush = FrozenBrush(88, 181, 130, 64);  // 淡粒子
        private static readonly Brush SuccessFillBrush = FrozenBrush(213, 249, 229, 238);
        private static readonly Pen ParticleRingPen = FrozenPen(FrozenBrush(116, 224, 165, 86), 0.7);
        private static readonly Pen FilePen = FrozenPen(FileStrokeBrush, 1.25);
        private static readonly Pen CutterPen = FrozenPen(CutterBrush, 1.2);
        private static readonly Pen CutterCorePen = FrozenPen(CutterCoreBrush, 0.9);
        private static readonly Pen SuccessPen = FrozenPen(SuccessFillBrush, 2.4);
        private static readonly Pen SuccessRingPen = FrozenPen(FrozenBrush(101, 221, 157, 92), 1);
        private static readonly Brush StoppedDotBrush = FrozenBrush(240, 191, 84, 205);
    }
}
