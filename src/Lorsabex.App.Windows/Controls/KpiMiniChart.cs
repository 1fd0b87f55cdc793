/*
 * Draws a small line or bar chart of numeric values straight into the drawing context, with no
 * child visuals. Setting Values converts the items to a double array in OnValuesChanged. If the
 * control is loaded, animations are on and the count is unchanged, the old array is kept and
 * DataChangeProgress runs from 0 to 1 so GetDisplayedValues can blend old into new. OnRender turns
 * the displayed values into a cached RenderSnapshot of geometry and reuses it while the inputs it
 * recorded still match. The entrance animation only changes EntranceProgress, which DrawLine and
 * DrawBars apply at draw time through a clip or per-bar heights, so it never forces a rebuild.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lorsabex.App.Windows.Controls;

public sealed class KpiMiniChart : FrameworkElement
{
    /// <summary>
    /// Line charts reveal in one sweep of this length. Bar charts take 420 ms per bar plus 115 ms
    /// between bar starts, so five bars take 420 + 4 × 115 = 880 ms.
    /// </summary>
    private const double LineAnimationDurationMilliseconds = 1100;
    private const double BarAnimationDurationMilliseconds = 420;
    private const double BarStaggerMilliseconds = 115;
    private const double DataChangeDurationMilliseconds = 180;
    /// <summary>
    /// Frozen default brush, shared by every chart that leaves Stroke unset.
    /// </summary>
    private static readonly Brush DefaultStroke = CreateDefaultStroke();
    /// <summary>
    /// Private, render-affecting progress of the entrance animation, where 0 is hidden and 1 is
    /// fully drawn. It defaults to 1, so a chart that is never animated draws complete.
    /// </summary>
    private static readonly DependencyProperty EntranceProgressProperty =
        DependencyProperty.Register(
            nameof(EntranceProgress),
            typeof(double),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Progress of the value-change tween; 1 means no tween is running and the current values are
    /// drawn as they are.
    /// </summary>
    private static readonly DependencyProperty DataChangeProgressProperty =
        DependencyProperty.Register(
            nameof(DataChangeProgress),
            typeof(double),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Items are copied into _currentValues only when this property changes, so editing the same
    /// collection without reassigning the property is not picked up.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(
            nameof(Values),
            typeof(IEnumerable),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnValuesChanged));

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind),
            typeof(KpiMiniChartKind),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(
                KpiMiniChartKind.Line,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(
            nameof(Stroke),
            typeof(Brush),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(DefaultStroke, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowReferenceLineProperty =
        DependencyProperty.Register(
            nameof(ShowReferenceLine),
            typeof(bool),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// NaN means no explicit reference, and the reference line then sits at the average of the
    /// finite current values.
    /// </summary>
    public static readonly DependencyProperty ReferenceValueProperty =
        DependencyProperty.Register(
            nameof(ReferenceValue),
            typeof(double),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(
                double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// When set, every bar except the last is drawn at lower opacity.
    /// </summary>
    public static readonly DependencyProperty HighlightLastBarProperty =
        DependencyProperty.Register(
            nameof(HighlightLastBar),
            typeof(bool),
            typeof(KpiMiniChart),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Converted values from the last Values assignment; never null, and empty when Values is null.
    /// </summary>
    private double[] _currentValues = [];
    /// <summary>
    /// Values shown before the last change, held only while a data-change tween runs and null
    /// otherwise.
    /// </summary>
    private double[]? _transitionFromValues;
    /// <summary>
    /// Cached layout, kept only when it was built from _currentValues itself, and cleared whenever
    /// Values changes.
    /// </summary>
    private RenderSnapshot? _renderSnapshot;

    /// <summary>
    /// Incremented on every BuildRenderSnapshot call, so cache misses can be counted from inside
    /// the assembly.
    /// </summary>
    internal int RenderSnapshotBuildCount { get; private set; }

    public IEnumerable Values
    {
        get => (IEnumerable)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public KpiMiniChartKind Kind
    {
        get => (KpiMiniChartKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public bool ShowReferenceLine
    {
        get => (bool)GetValue(ShowReferenceLineProperty);
        set => SetValue(ShowReferenceLineProperty, value);
    }

    public double ReferenceValue
    {
        get => (double)GetValue(ReferenceValueProperty);
        set => SetValue(ReferenceValueProperty, value);
    }

    public bool HighlightLastBar
    {
        get => (bool)GetValue(HighlightLastBarProperty);
        set => SetValue(HighlightLastBarProperty, value);
    }

    private double EntranceProgress
    {
        get => (double)GetValue(EntranceProgressProperty);
        set => SetValue(EntranceProgressProperty, value);
    }

    private double DataChangeProgress
    {
        get => (double)GetValue(DataChangeProgressProperty);
        set => SetValue(DataChangeProgressProperty, value);
    }

    internal void BeginEntranceAnimation(TimeSpan delay)
    {
        // Removing any running animation lets the local value 0 take effect, so the chart stays
        // blank while the BeginTime delay runs.
        BeginAnimation(EntranceProgressProperty, null);
        EntranceProgress = 0;

        var duration = Kind == KpiMiniChartKind.Bars
            ? BarAnimationDurationMilliseconds
              + Math.Max(0, _currentValues.Length - 1) * BarStaggerMilliseconds
            : LineAnimationDurationMilliseconds;

        var animation = new DoubleAnimation(
            fromValue: 0,
            toValue: 1,
            duration: TimeSpan.FromMilliseconds(duration))
        {
            BeginTime = delay,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };

        // FillBehavior.Stop drops the animated value at the end, which would fall back to the
        // local 0. Setting the local value to 1 keeps the chart fully drawn.
        animation.Completed += (_, _) => EntranceProgress = 1;
        BeginAnimation(EntranceProgressProperty, animation);
    }

    /// <summary>
    /// Hides the chart ahead of a later BeginEntranceAnimation call.
    /// </summary>
    internal void PrepareEntranceState()
    {
        BeginAnimation(EntranceProgressProperty, null);
        EntranceProgress = 0;
    }

    /// <summary>
    /// Cancels any entrance animation and shows the chart fully drawn at once.
    /// </summary>
    internal void ShowFinalState()
    {
        BeginAnimation(EntranceProgressProperty, null);
        EntranceProgress = 1;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var values = GetDisplayedValues();
        // Nothing is drawn without values or a non-zero size, which also keeps bar layout from
        // dividing the width by a zero count.
        if (values.Length == 0 || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var snapshot = _renderSnapshot;
        // Matches compares the values array by reference. During a tween GetDisplayedValues
        // returns a fresh array on each frame, so a new snapshot is built on every render.
        if (snapshot is null || !snapshot.Matches(this, values))
        {
            snapshot = BuildRenderSnapshot(values);
            // Only a snapshot of the settled values is cached, because an interpolated one would
            // never match again.
            _renderSnapshot = values == _currentValues ? snapshot : null;
        }

        // When every value is NaN or infinite, the snapshot holds no layout and nothing is drawn.
        if (!snapshot.HasFiniteValues)
        {
            return;
        }

        if (snapshot.ReferencePen is not null)
        {
            // The dotted reference line is painted first at 25% opacity, so bars or the line are
            // drawn over it.
            drawingContext.PushOpacity(0.25);
            drawingContext.DrawLine(
                snapshot.ReferencePen,
                snapshot.ReferenceStart,
                snapshot.ReferenceEnd);
            drawingContext.Pop();
        }

        if (Kind == KpiMiniChartKind.Bars)
        {
            DrawBars(drawingContext, snapshot);
        }
        else
        {
            DrawLine(drawingContext, snapshot);
        }
    }

    /// <summary>
    /// Each bar grows upward from the plot bottom by its own staggered progress and is filled with
    /// Stroke.
    /// </summary>
    private void DrawBars(DrawingContext context, RenderSnapshot snapshot)
    {
        for (var index = 0; index < snapshot.Bars.Length; index++)
        {
            var bar = snapshot.Bars[index];
            var barProgress = GetBarProgress(index);
            // Bars that have not started yet have progress 0 and are skipped, so even the 2-pixel
            // stubs appear in turn.
            var height = bar.FinalHeight * barProgress;
            if (height <= 0)
            {
                continue;
            }

            var rect = new Rect(
                bar.X,
                snapshot.Inset + snapshot.PlotHeight - height,
                bar.Width,
                height);

            context.PushOpacity(bar.Opacity);
            // A corner radius of half the width fully rounds the bar ends.
            context.DrawRoundedRectangle(Stroke, null, rect, bar.Width / 2, bar.Width / 2);
            context.Pop();
        }
    }

    private void DrawLine(DrawingContext context, RenderSnapshot snapshot)
    {
        if (snapshot.LineGeometry is null || snapshot.LinePen is null)
        {
            return;
        }

        // The line and area are revealed left to right by clipping to this width; the geometry
        // itself never changes.
        var revealWidth = snapshot.PlotWidth * EntranceProgress;

        if (snapshot.AreaGeometry is not null && snapshot.AreaBrush is not null)
        {
            context.PushClip(new RectangleGeometry(new Rect(
                snapshot.Inset,
                snapshot.Inset,
                revealWidth,
                snapshot.PlotHeight)));
            // The fill fades in faster than the sweep: 1.35 × progress reaches full opacity once
            // progress passes about 0.74.
            context.PushOpacity(Math.Clamp(EntranceProgress * 1.35, 0, 1));
            context.DrawGeometry(snapshot.AreaBrush, null, snapshot.AreaGeometry);
            context.Pop();
            context.Pop();
        }

        // The clip reaches one pixel above and below the plot so the 2-pixel pen is not cut at the
        // top and bottom edges.
        context.PushClip(new RectangleGeometry(new Rect(
            snapshot.Inset,
            snapshot.Inset - 1,
            revealWidth,
            snapshot.PlotHeight + 2)));
        context.DrawGeometry(null, snapshot.LinePen, snapshot.LineGeometry);
        context.Pop();
    }

    /// <summary>
    /// Computes all layout that does not depend on entrance progress: the scale, the reference
    /// line, and either the bar specs or the line and area geometry.
    /// </summary>
    private RenderSnapshot BuildRenderSnapshot(double[] values)
    {
        RenderSnapshotBuildCount++;
        var inset = 2d;
        var snapshot = new RenderSnapshot(this, values, inset);
        var finiteCurrentValues = values.Where(double.IsFinite).ToArray();
        if (finiteCurrentValues.Length == 0)
        {
            return snapshot;
        }

        snapshot.HasFiniteValues = true;

        var transitionValues = _transitionFromValues;
        // During a tween the scale spans both old and new values, so blended points stay inside
        // the plot; old maximum 10 and new maximum 20 give a scale maximum of 20 throughout.
        var layoutValues = transitionValues is not null
            && DataChangeProgress < 1
            ? finiteCurrentValues.Concat(transitionValues.Where(double.IsFinite)).ToArray()
            : finiteCurrentValues;
        // The maximum is never below 1, so values all under 1 are drawn against a top of 1. Bars
        // always start from 0.
        var max = Math.Max(layoutValues.Max(), 1);
        var min = Kind == KpiMiniChartKind.Bars ? 0 : layoutValues.Min();
        // A flat series would make Normalize divide by zero. For example, all values 5 give max 5
        // and min 5, so min becomes 4 and the line runs along the top.
        if (Math.Abs(max - min) < 0.001)
        {
            min = Math.Max(0, max - 1);
        }

        if (ShowReferenceLine)
        {
            var referenceValue = double.IsFinite(ReferenceValue)
                ? ReferenceValue
                : finiteCurrentValues.Average();
            // Normalize clamps, so a reference outside the scale is pinned to the top or bottom
            // edge.
            var referenceY = inset + snapshot.PlotHeight - Normalize(referenceValue, min, max) * snapshot.PlotHeight;
            snapshot.ReferenceStart = new Point(inset, referenceY);
            snapshot.ReferenceEnd = new Point(inset + snapshot.PlotWidth, referenceY);
            snapshot.ReferencePen = new Pen(Stroke, 1) { DashStyle = DashStyles.Dot };
        }

        if (Kind == KpiMiniChartKind.Bars)
        {
            // Each value gets an equal slot holding a centred bar 56% of the slot wide, kept
            // between 2 and 12 pixels. A 100-pixel plot with 5 values gives 20-pixel slots and
            // 11.2-pixel bars starting 4.4 pixels into each slot.
            var slot = snapshot.PlotWidth / values.Length;
            var barWidth = Math.Max(2, Math.Min(12, slot * 0.56));
            snapshot.Bars = values.Select((rawValue, index) =>
            {
                // Negative and non-finite values draw as a faint 2-pixel stub. Positive ones get
                // at least 3 pixels, so a tiny value is still taller than the stub.
                var value = double.IsFinite(rawValue) ? Math.Max(0, rawValue) : 0;
                var height = value <= 0
                    ? 2
                    : Math.Max(3, value / max * snapshot.PlotHeight);
                var opacity = value <= 0
                    ? 0.18
                    : HighlightLastBar && index != values.Length - 1
                        ? 0.48
                        : 0.90;

                return new BarSpec(
                    X: inset + index * slot + (slot - barWidth) / 2,
                    Width: barWidth,
                    FinalHeight: height,
                    Opacity: opacity);
            }).ToArray();
            return snapshot;
        }

        // A line needs two points, so a single value draws nothing in line mode.
        if (values.Length < 2)
        {
            return snapshot;
        }

        var points = new List<Point>(values.Length);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // A non-finite value ends the current figure, so the next finite value starts a new
            // one and the gap shows as a break in the line.
            var figureOpen = false;
            for (var index = 0; index < values.Length; index++)
            {
                var value = values[index];
                if (!double.IsFinite(value))
                {
                    figureOpen = false;
                    continue;
                }

                // Points are spaced evenly from the left inset to the right edge; 5 values on a
                // 100-pixel plot sit at x = 2, 27, 52, 77 and 102.
                var point = new Point(
                    inset + index * snapshot.PlotWidth / (values.Length - 1),
                    inset + snapshot.PlotHeight - Normalize(value, min, max) * snapshot.PlotHeight);
                points.Add(point);

                if (!figureOpen)
                {
                    context.BeginFigure(point, isFilled: false, isClosed: false);
                    figureOpen = true;
                }
                else
                {
                    context.LineTo(point, isStroked: true, isSmoothJoin: false);
                }
            }
        }

        geometry.Freeze();
        snapshot.LineGeometry = geometry;
        snapshot.LinePen = new Pen(Stroke, 2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        // The area fill needs an unbroken line and a solid colour to build its gradient from;
        // otherwise only the line is drawn.
        if (points.Count == values.Length && Stroke is SolidColorBrush solidStroke)
        {
            var area = new StreamGeometry();
            using (var context = area.Open())
            {
                // The closed shape runs from the plot bottom under the first point, along the
                // line, then back down under the last point.
                context.BeginFigure(new Point(points[0].X, inset + snapshot.PlotHeight), isFilled: true, isClosed: true);
                context.LineTo(points[0], isStroked: true, isSmoothJoin: false);
                context.PolyLineTo(points.Skip(1).ToArray(), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(points[^1].X, inset + snapshot.PlotHeight), isStroked: true, isSmoothJoin: false);
            }

            area.Freeze();
            snapshot.AreaGeometry = area;
            // Vertical gradient in the stroke colour, from alpha 52 at the top of the shape to
            // fully transparent at the bottom.
            snapshot.AreaBrush = new LinearGradientBrush(
                Color.FromArgb(52, solidStroke.Color.R, solidStroke.Color.G, solidStroke.Color.B),
                Color.FromArgb(0, solidStroke.Color.R, solidStroke.Color.G, solidStroke.Color.B),
                new Point(0.5, 0),
                new Point(0.5, 1));
            snapshot.AreaBrush.Freeze();
        }

        return snapshot;
    }

    /// <summary>
    /// Holds the inputs a layout was built from, which Matches checks, together with the drawing
    /// data computed from them.
    /// </summary>
    private sealed class RenderSnapshot(
        KpiMiniChart chart,
        double[] values,
        double inset)
    {
        public double[] Values { get; } = values;
        public Size Size { get; } = chart.RenderSize;
        public KpiMiniChartKind Kind { get; } = chart.Kind;
        public Brush Stroke { get; } = chart.Stroke;
        /// <summary>
        /// The colour is recorded apart from the brush reference because an unfrozen brush can
        /// change colour while remaining the same object.
        /// </summary>
        public Color? StrokeColor { get; } = (chart.Stroke as SolidColorBrush)?.Color;
        public bool ShowReferenceLine { get; } = chart.ShowReferenceLine;
        public double ReferenceValue { get; } = chart.ReferenceValue;
        public bool HighlightLastBar { get; } = chart.HighlightLastBar;
        public double Inset { get; } = inset;
        public double PlotWidth { get; } = Math.Max(0, chart.RenderSize.Width - inset * 2);
        public double PlotHeight { get; } = Math.Max(0, chart.RenderSize.Height - inset * 2);
        public bool HasFiniteValues { get; set; }
        public Point ReferenceStart { get; set; }
        public Point ReferenceEnd { get; set; }
        public Pen? ReferencePen { get; set; }
        public StreamGeometry? LineGeometry { get; set; }
        public Pen? LinePen { get; set; }
        public StreamGeometry? AreaGeometry { get; set; }
        public LinearGradientBrush? AreaBrush { get; set; }
        public BarSpec[] Bars { get; set; } = [];

        public bool Matches(KpiMiniChart chart, double[] values)
        {
            return ReferenceEquals(Values, values)
                && Size == chart.RenderSize
                && Kind == chart.Kind
                && ReferenceEquals(Stroke, chart.Stroke)
                && StrokeColor == (chart.Stroke as SolidColorBrush)?.Color
                && ShowReferenceLine == chart.ShowReferenceLine
                && ReferenceValue.Equals(chart.ReferenceValue)
                && HighlightLastBar == chart.HighlightLastBar;
        }
    }

    /// <summary>
    /// Fully grown geometry of one bar; DrawBars scales FinalHeight by that bar's entrance
    /// progress.
    /// </summary>
    private readonly record struct BarSpec(double X, double Width, double FinalHeight, double Opacity);

    private static void OnValuesChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var chart = (KpiMiniChart)dependencyObject;
        var previousValues = chart._currentValues;
        var values = ConvertValues(args.NewValue as IEnumerable);
        chart._currentValues = values;
        chart._renderSnapshot = null;

        // There is no tween when the control is not loaded, client-area animation is off, the
        // count changes or nothing changed, so the new values show at once.
        if (!chart.IsLoaded
            || !SystemParameters.ClientAreaAnimation
            || previousValues.Length != values.Length
            || previousValues.AsSpan().SequenceEqual(values))
        {
            chart._transitionFromValues = null;
            chart.DataChangeProgress = 1;
            return;
        }

        chart._transitionFromValues = previousValues;
        chart.BeginAnimation(DataChangeProgressProperty, null);
        chart.DataChangeProgress = 0;

        var animation = new DoubleAnimation(
            fromValue: 0,
            toValue: 1,
            duration: TimeSpan.FromMilliseconds(DataChangeDurationMilliseconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };

        // The animation is removed and the local value set to 1, because FillBehavior.Stop would
        // otherwise fall back to 0. Clearing the old array ends the blending.
        animation.Completed += (_, _) =>
        {
            chart.BeginAnimation(DataChangeProgressProperty, null);
            chart.DataChangeProgress = 1;
            chart._transitionFromValues = null;
        };
        chart.BeginAnimation(DataChangeProgressProperty, animation);
    }

    /// <summary>
    /// Blends each value from the old array to the new by DataChangeProgress; 10 going to 20 at
    /// progress 0.25 shows 12.5.
    /// </summary>
    private double[] GetDisplayedValues()
    {
        var currentValues = _currentValues;
        var transitionValues = _transitionFromValues;
        if (transitionValues is null
            || transitionValues.Length != currentValues.Length
            || DataChangeProgress >= 1)
        {
            return currentValues;
        }

        var values = new double[currentValues.Length];
        for (var index = 0; index < currentValues.Length; index++)
        {
            var from = transitionValues[index];
            var to = currentValues[index];
            // If either end is not finite there is nothing to blend, so the new value is shown.
            values[index] = double.IsFinite(from) && double.IsFinite(to)
                ? from + (to - from) * DataChangeProgress
                : to;
        }

        return values;
    }

    private static double[] ConvertValues(IEnumerable? values)
    {
        return values?.Cast<object>()
            .Select(value => Convert.ToDouble(value, CultureInfo.InvariantCulture))
            .ToArray() ?? [];
    }

    /// <summary>
    /// Maps overall entrance progress onto one bar: bar i starts i × 115 ms in and grows for 420
    /// ms. With 5 bars (880 ms) and progress 0.5, bar 2 is (440 − 230) / 420 = 0.5 grown and bar 4
    /// has not started.
    /// </summary>
    private double GetBarProgress(int index)
    {
        // Uses the same total as BeginEntranceAnimation, so the last bar reaches exactly 1 when
        // progress reaches 1.
        var barCount = Math.Max(1, _currentValues.Length);
        var totalDuration = BarAnimationDurationMilliseconds
            + (barCount - 1) * BarStaggerMilliseconds;
        return Math.Clamp(
            (EntranceProgress * totalDuration - index * BarStaggerMilliseconds)
            / BarAnimationDurationMilliseconds,
            0,
            1);
    }

    /// <summary>
    /// Position of the value within [min, max] as 0 to 1, clamped so out-of-range values sit on an
    /// edge.
    /// </summary>
    private static double Normalize(double value, double min, double max)
    {
        return Math.Clamp((value - min) / (max - min), 0, 1);
    }

    private static Brush CreateDefaultStroke()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x00, 0x57, 0xFF));
        brush.Freeze();
        return brush;
    }
}
