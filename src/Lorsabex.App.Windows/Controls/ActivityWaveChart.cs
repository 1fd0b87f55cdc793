/*
 * Draws one day's hourly activity values as a smoothed wave above a baseline and lets the user
 * inspect each hour by mouse, touch or keyboard. Items supplies WeeklyDistributionCell objects,
 * which GetCells filters and sorts by Hour on every call. The render pass draws filled curves for
 * consecutive available cells, dotted markers for unavailable ones and a highlight for the active
 * hour. Pointer and key input all select an hour through ActivateHour, which updates _activeHour,
 * the tooltip content and the automation name, then requests a redraw. Losing focus, the mouse
 * leaving while unfocused, or a change of Items clears the selection and restores a row-level
 * automation name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lorsabex.App.Windows;
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Controls;

public sealed class ActivityWaveChart : FrameworkElement
{
    /// <summary>
    /// Besides re-rendering, a change of Items runs OnItemsChanged, which drops the selected hour.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(ActivityWaveChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnItemsChanged));
    /// <summary>
    /// Value mapped to the top of the chart; PointFor treats zero, negative or non-finite values as
    /// 1.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(ActivityWaveChart), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty WaveBrushProperty =
        DependencyProperty.Register(nameof(WaveBrush), typeof(Brush), typeof(ActivityWaveChart), new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty GuideBrushProperty =
        DependencyProperty.Register(nameof(GuideBrush), typeof(Brush), typeof(ActivityWaveChart), new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FocusBrushProperty =
        DependencyProperty.Register(nameof(FocusBrush), typeof(Brush), typeof(ActivityWaveChart), new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// A single tooltip instance is reused for every hour; ActivateHour only swaps its content.
    /// </summary>
    private readonly ToolTip _detailToolTip;
    /// <summary>
    /// Position of the highlighted cell in the sorted cell list, or null when nothing is selected.
    /// </summary>
    private int? _activeHour;

    public IEnumerable? Items { get => (IEnumerable?)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public Brush WaveBrush { get => (Brush)GetValue(WaveBrushProperty); set => SetValue(WaveBrushProperty, value); }
    public Brush GuideBrush { get => (Brush)GetValue(GuideBrushProperty); set => SetValue(GuideBrushProperty, value); }
    public Brush FocusBrush { get => (Brush)GetValue(FocusBrushProperty); set => SetValue(FocusBrushProperty, value); }

    public ActivityWaveChart()
    {
        // Must be focusable, or arrow keys never reach OnKeyDown.
        Focusable = true;
        Cursor = Cursors.Cross;
        SnapsToDevicePixels = true;
        // PlacementTarget keeps the tooltip positioned at the chart when it is opened from code
        // rather than by hovering.
        _detailToolTip = new ToolTip { PlacementTarget = this };
        ToolTip = _detailToolTip;
        // Keeps the tooltip visible for 30 000 ms.
        ToolTipService.SetShowDuration(this, 30_000);
        AutomationProperties.SetHelpText(this, "Hover, tap, or use Left and Right arrow keys to inspect each hourly interval.");
    }

    /// <summary>
    /// Takes all offered space; in an unbounded direction it falls back to width 0 or height 40.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 40 : availableSize.Height);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        var cells = GetCells();
        // The baseline sits 4 px above the bottom but never above y = 3, so baseline minus top is
        // never negative on very short charts.
        var baseline = Math.Max(3, ActualHeight - 4);
        var top = 3;
        var guide = new Pen(GuideBrush.CloneWithOpacity(0.48), 1);
        // The guide line is drawn even when there are no cells.
        drawingContext.DrawLine(guide, new Point(0, baseline), new Point(ActualWidth, baseline));
        if (cells.Count > 0)
        {
            // Later calls paint over earlier ones, so the active point is drawn last to stay on
            // top.
            DrawAvailableRuns(drawingContext, cells, top, baseline);
            DrawUnavailableMarkers(drawingContext, cells, baseline);
            DrawActivePoint(drawingContext, cells, top, baseline);
        }
        if (IsKeyboardFocused)
        {
            var focusPen = new Pen(FocusBrush, 1.5) { DashStyle = DashStyles.Dot };
            // The 0.75 inset keeps the 1.5 px dotted stroke inside the element bounds.
            drawingContext.DrawRoundedRectangle(null, focusPen, new Rect(0.75, 0.75, Math.Max(0, ActualWidth - 1.5), Math.Max(0, ActualHeight - 1.5)), 4, 4);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hovering only selects an hour; the tooltip is not forced open here.
        ActivateHour(HourFromX(e.GetPosition(this).X));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // With keyboard focus, the keyboard selection stays after the pointer leaves.
        if (!IsKeyboardFocused)
        {
            _detailToolTip.IsOpen = false;
            _activeHour = null;
            RestoreRowAutomationName();
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Taking focus lets arrow keys continue from the clicked hour.
        Focus();
        ActivateHour(HourFromX(e.GetPosition(this).X), openToolTip: true);
        e.Handled = true;
    }

    protected override void OnTouchDown(TouchEventArgs e)
    {
        base.OnTouchDown(e);
        Focus();
        ActivateHour(HourFromX(e.GetTouchPoint(this).Position.X), openToolTip: true);
        e.Handled = true;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Starts at the first cell when no hour is selected yet.
        ActivateHour(_activeHour ?? 0);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        _detailToolTip.IsOpen = false;
        _activeHour = null;
        RestoreRowAutomationName();
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Left and Right step one hour within 0..23, Home and End jump to the ends; for example
        // Right at 23 stays 23, and ActivateHour then just reopens the tooltip.
        var current = _activeHour ?? 0;
        var next = e.Key switch
        {
            Key.Left => Math.Max(0, current - 1),
            Key.Right => Math.Min(23, current + 1),
            Key.Home => 0,
            Key.End => 23,
            _ => current
        };
        // Only the four navigation keys are consumed; any other key goes to the base handler.
        if (e.Key is Key.Left or Key.Right or Key.Home or Key.End)
        {
            ActivateHour(next, openToolTip: true);
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    /// <summary>
    /// Maps x to one of 24 equal slots: with width 240, x = 125 gives floor(12.5) = 12; x past
    /// either edge clamps to 0 or 23, and a non-finite or non-positive width gives 0.
    /// </summary>
    internal static int GetClosestHour(double x, double width)
    {
        if (!double.IsFinite(x) || !double.IsFinite(width) || width <= 0) return 0;
        return Math.Clamp((int)Math.Floor(x / width * 24), 0, 23);
    }

    private void DrawAvailableRuns(DrawingContext context, IReadOnlyList<WeeklyDistributionCell> cells, double top, double baseline)
    {
        var run = new List<Point>(24);
        // Running one index past the end acts as a final flush, so the last run is drawn too.
        for (var index = 0; index <= cells.Count; index++)
        {
            if (index < cells.Count && !cells[index].IsUnavailable)
            {
                run.Add(PointFor(cells[index], top, baseline));
                continue;
            }

            if (run.Count > 0)
            {
                DrawRun(context, run, baseline);
                run.Clear();
            }
        }
    }

    private void DrawRun(DrawingContext context, IReadOnlyList<Point> points, double baseline)
    {
        // A single point cannot form a curve, so it becomes a dot, and only when it lies at least
        // half a pixel above the baseline; a zero value stays invisible.
        if (points.Count == 1)
        {
            if (points[0].Y < baseline - 0.5)
                context.DrawEllipse(WaveBrush, null, points[0], 1.75, 1.75);
            return;
        }
        // The same points are built twice: open for the stroke, and closed down to the baseline
        // for the fill drawn underneath.
        var wave = CreateSmoothGeometry(points, false, baseline);
        var area = CreateSmoothGeometry(points, true, baseline);
        var fill = CreateAreaBrush(WaveBrush);
        context.DrawGeometry(fill, null, area);
        var stroke = new Pen(WaveBrush, 1.75) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        context.DrawGeometry(null, stroke, wave);
    }

    private void DrawUnavailableMarkers(DrawingContext context, IReadOnlyList<WeeklyDistributionCell> cells, double baseline)
    {
        var marker = new Pen(GuideBrush.CloneWithOpacity(0.9), 1.5) { DashStyle = DashStyles.Dot };
        var hourWidth = ActualWidth / 24d;
        // Each marker spans 64% of an hour slot; at width 240 a slot is 10 px and the marker runs
        // from x − 3.2 to x + 3.2.
        var markerHalfWidth = hourWidth * 0.32;
        for (var index = 0; index < cells.Count; index++)
        {
            if (!cells[index].IsUnavailable) continue;
            var x = GetHourX(index);
            context.DrawLine(marker, new Point(x - markerHalfWidth, baseline - 1), new Point(x + markerHalfWidth, baseline - 1));
        }
    }

    private void DrawActivePoint(DrawingContext context, IReadOnlyList<WeeklyDistributionCell> cells, double top, double baseline)
    {
        // Skips drawing when nothing is selected or the index is past the cell list.
        if (_activeHour is not { } hour || hour < 0 || hour >= cells.Count) return;
        var cell = cells[hour];
        var point = PointFor(cell, top, baseline);
        var guide = new Pen(FocusBrush.CloneWithOpacity(0.65), 1);
        context.DrawLine(guide, new Point(point.X, top), new Point(point.X, baseline));
        // Unavailable cells have no value, so a small dot on the baseline marks them.
        if (cell.IsUnavailable)
        {
            context.DrawEllipse(GuideBrush, null, new Point(point.X, baseline - 1), 3, 3);
            return;
        }
        context.DrawEllipse(WaveBrush, new Pen(FocusBrush, 1.5), point, 3.5, 3.5);
    }

    private Point PointFor(WeeklyDistributionCell cell, double top, double baseline)
    {
        // With Maximum 10, value 5, top 3 and baseline 36, normalized is 0.5 and y = 36 − 0.5 × 33
        // = 19.5; values above Maximum clamp to the top.
        var maximum = double.IsFinite(Maximum) && Maximum > 0 ? Maximum : 1;
        var normalized = cell.IsUnavailable ? 0 : Math.Clamp(cell.Value / maximum, 0, 1);
        // X comes from cell.Hour, not from the list position, so missing hours leave gaps along x.
        return new Point(GetHourX(cell.Hour), baseline - normalized * (baseline - top));
    }

    /// <summary>
    /// Centre of the hour's slot: at width 240, hour 0 is at x = 5 and hour 23 at x = 235.
    /// </summary>
    private double GetHourX(int hour) => (Math.Clamp(hour, 0, 23) + 0.5) * ActualWidth / 24d;
    private int HourFromX(double x) => GetClosestHour(x, ActualWidth);

    private void ActivateHour(int hour, bool openToolTip = false)
    {
        var cells = GetCells();
        if (cells.Count == 0) return;
        // The clamp keeps the index valid when fewer than 24 cells exist.
        var index = Math.Clamp(hour, 0, Math.Min(23, cells.Count - 1));
        // Re-selecting the same hour only reopens the tooltip; setting IsOpen false then true
        // shows it again even if it was already open or had timed out.
        if (_activeHour == index)
        {
            if (openToolTip)
            {
                _detailToolTip.IsOpen = false;
                _detailToolTip.IsOpen = true;
            }
            return;
        }
        _activeHour = index;
        var cell = cells[index];
        _detailToolTip.Content = cell.ToolTipLabel;
        // Assistive tools read the cell's label as the element name, and the live-region event
        // lets them announce the change.
        AutomationProperties.SetName(this, cell.AccessibleLabel);
        UIElementAutomationPeer.FromElement(this)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        if (openToolTip)
        {
            _detailToolTip.IsOpen = false;
            _detailToolTip.IsOpen = true;
        }
        InvalidateVisual();
    }

    private void RestoreRowAutomationName()
    {
        var cells = GetCells();
        if (cells.Count > 0)
        {
            // The day name comes from the first sorted cell's Weekday in the current culture; with
            // no cells the existing name is left unchanged.
            var day = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(cells[0].Weekday);
            AutomationProperties.SetName(this, $"{day} activity wave, 24 hourly intervals");
        }
    }

    private IReadOnlyList<WeeklyDistributionCell> GetCells()
        => Items?.OfType<WeeklyDistributionCell>().OrderBy(cell => cell.Hour).ToArray() ?? Array.Empty<WeeklyDistributionCell>();

    private static void OnItemsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var chart = (ActivityWaveChart)dependencyObject;
        // The old index may not fit the new data, so the selection is dropped.
        chart._activeHour = null;
        chart.RestoreRowAutomationName();
        chart.InvalidateVisual();
    }

    private static StreamGeometry CreateSmoothGeometry(IReadOnlyList<Point> points, bool closeToBaseline, double baseline)
    {
        var geometry = new StreamGeometry();
        if (points.Count == 0) return geometry;
        using (var context = geometry.Open())
        {
            if (closeToBaseline)
            {
                // The filled figure starts on the baseline under the first point, rises to it,
                // follows the curve and drops back to the baseline before closing.
                context.BeginFigure(new Point(points[0].X, baseline), true, true);
                context.LineTo(points[0], true, false);
            }
            else context.BeginFigure(points[0], false, false);
            for (var index = 0; index < points.Count - 1; index++)
            {
                // Catmull-Rom style control points with a factor of 1/6; at either end the missing
                // neighbour is replaced by the endpoint itself.
                var previous = index == 0 ? points[index] : points[index - 1];
                var current = points[index];
                var next = points[index + 1];
                var afterNext = index + 2 < points.Count ? points[index + 2] : next;
                // Control Y is clamped to 0..baseline so the curve cannot bulge below the baseline
                // or above the element's top edge.
                var control1 = new Point(current.X + (next.X - previous.X) / 6d, Math.Clamp(current.Y + (next.Y - previous.Y) / 6d, 0, baseline));
                var control2 = new Point(next.X - (afterNext.X - current.X) / 6d, Math.Clamp(next.Y - (afterNext.Y - current.Y) / 6d, 0, baseline));
                context.BezierTo(control1, control2, next, true, false);
            }
            if (closeToBaseline) context.LineTo(new Point(points[^1].X, baseline), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Brush CreateAreaBrush(Brush waveBrush)
    {
        // Non-solid brushes fall back to CloneWithOpacity(0.18); a solid colour becomes a vertical
        // gradient from alpha 0x4C at the top to 0x0E at the bottom.
        if (waveBrush is not SolidColorBrush solid) return waveBrush.CloneWithOpacity(0.18);
        var brush = new LinearGradientBrush(
            Color.FromArgb(0x4C, solid.Color.R, solid.Color.G, solid.Color.B),
            Color.FromArgb(0x0E, solid.Color.R, solid.Color.G, solid.Color.B),
            new Point(0.5, 0), new Point(0.5, 1));
        brush.Freeze();
        return brush;
    }
}
