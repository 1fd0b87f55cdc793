/*
 * Draws a nine-point step chart of values around a central dotted line, where each value holds as
 * a flat plateau and then steps vertically into the next. Plateaus and steps are coloured by sign,
 * with a faint fill toward the middle line. Setting Values copies them into _currentValues, and
 * OnRender reads that array through GetDisplayedValues, which blends from the previous array while
 * DataChangeProgress animates; StepTrendGeometry then maps the values to fractions of the plot
 * height. EntranceProgress widens a clip once after load to reveal the line from left to right.
 * Mouse, touch and arrow keys pick an active index, which drives the tooltip text, the automation
 * help text and the marker drawn over the line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Lorsabex.App.Windows.Controls;

public sealed class StepTrendLine : FrameworkElement
{
    /// <summary>
    /// Must equal StepTrendGeometry.PointCount; the control draws, hit-tests and navigates only
    /// when exactly this many values are present.
    /// </summary>
    private const int PointCount = 9;
    /// <summary>
    /// The insets keep the plot away from the edges; at the fixed height of 112 the plot area is
    /// 112 - 2 * 10 = 92 units tall.
    /// </summary>
    private const double HorizontalInset = 4;
    private const double VerticalInset = 10;
    private const double StrokeThickness = 2.25;
    /// <summary>
    /// Both animations ease out, and they run only when SystemParameters.ClientAreaAnimation is on.
    /// </summary>
    private const double EntranceAnimationDurationMilliseconds = 360;
    private const double DataChangeDurationMilliseconds = 180;
    /// <summary>
    /// Snapshot of the values shown before the last change; it is non-null only while a data-change
    /// blend runs, and it is read only when its length equals _currentValues.
    /// </summary>
    private double[]? _transitionFromValues;

    /// <summary>
    /// Fraction from 0 to 1 of the plot width that is revealed; the default of 1 shows the full
    /// line whenever no entrance animation runs, and AffectsRender makes each animated tick redraw.
    /// </summary>
    private static readonly DependencyProperty EntranceProgressProperty =
        DependencyProperty.Register(
            nameof(EntranceProgress),
            typeof(double),
            typeof(StepTrendLine),
            new FrameworkPropertyMetadata(
                1.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Interpolation weight from _transitionFromValues to _currentValues; at 1 the new values are
    /// shown as they are.
    /// </summary>
    private static readonly DependencyProperty DataChangeProgressProperty =
        DependencyProperty.Register(
            nameof(DataChangeProgress),
            typeof(double),
            typeof(StepTrendLine),
            new FrameworkPropertyMetadata(
                1.0,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OnValuesChanged copies each assigned list, so the chart draws the snapshot taken at
    /// assignment, not the live list.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(
            nameof(Values),
            typeof(IReadOnlyList<double>),
            typeof(StepTrendLine),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnValuesChanged));

    /// <summary>
    /// A changed list refreshes the text of the point that is currently active.
    /// </summary>
    public static readonly DependencyProperty PointLabelsProperty =
        DependencyProperty.Register(
            nameof(PointLabels),
            typeof(IReadOnlyList<string>),
            typeof(StepTrendLine),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnPointLabelsChanged));

    /// <summary>
    /// Divisor for the values: a value equal to BaselineValue reaches the top of the drawable
    /// range, its negative reaches the bottom, and zero sits on the dotted middle line.
    /// </summary>
    public static readonly DependencyProperty BaselineValueProperty = DependencyProperty.Register(
        nameof(BaselineValue),
        typeof(double),
        typeof(StepTrendLine),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// These stay null until the resource references set in the constructor resolve; the drawing
    /// code falls back to fixed brushes when they are null and ignores them under high contrast.
    /// </summary>
    public static readonly DependencyProperty NeutralBrushProperty = RegisterBrush(nameof(NeutralBrush));
    public static readonly DependencyProperty PositiveBrushProperty = RegisterBrush(nameof(PositiveBrush));
    public static readonly DependencyProperty NegativeBrushProperty = RegisterBrush(nameof(NegativeBrush));
    public static readonly DependencyProperty BaselineBrushProperty = RegisterBrush(nameof(BaselineBrush));
    public static readonly DependencyProperty FocusBrushProperty = RegisterBrush(nameof(FocusBrush));

    /// <summary>
    /// Single tooltip whose content is replaced for each active point; clicks, taps and key presses
    /// open it from code.
    /// </summary>
    private readonly ToolTip _detailToolTip;
    /// <summary>
    /// Index of the inspected point, or null when none is active; it is set only through
    /// ActivateIndex and reset by ClearActivePoint or a label change.
    /// </summary>
    private int? _activeIndex;
    /// <summary>
    /// Guards the entrance animation so that it plays at most once per control instance.
    /// </summary>
    private bool _hasPlayedEntranceAnimation;
    /// <summary>
    /// Copy of the last Values; it is empty when Values is null.
    /// </summary>
    private double[] _currentValues = [];

    public StepTrendLine()
    {
        // Matches the fixed height that MeasureOverride reports.
        Height = 112;
        Focusable = true;
        Cursor = System.Windows.Input.Cursors.Cross;
        SnapsToDevicePixels = true;
        // PlacementTarget ties the tooltip to this control, so code can open it without a hover.
        _detailToolTip = new ToolTip { PlacementTarget = this };
        ToolTip = _detailToolTip;
        // Keeps the tooltip up for 30 seconds.
        ToolTipService.SetShowDuration(this, 30_000);
        // Default help text; ActivateIndex replaces it with a point label, and ClearActivePoint
        // restores this same string.
        AutomationProperties.SetHelpText(
            this,
            "Hover, tap, or use Left and Right arrow keys to inspect each activity interval.");
        // Resource references follow theme changes at run time, unlike a one-time lookup.
        SetResourceReference(NeutralBrushProperty, "BrushActivityTrendNeutral");
        SetResourceReference(PositiveBrushProperty, "BrushActivityTrendPositive");
        SetResourceReference(NegativeBrushProperty, "BrushActivityTrendNegative");
        SetResourceReference(BaselineBrushProperty, "BrushActivityMomentumBaseline");
        SetResourceReference(FocusBrushProperty, "BrushAccent");
        // The entrance animation needs both load and a full set of values; OnLoaded and
        // OnValuesChanged each try it, so whichever comes last starts it.
        Loaded += OnLoaded;
    }

    public IReadOnlyList<double>? Values
    {
        get => (IReadOnlyList<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IReadOnlyList<string>? PointLabels
    {
        get => (IReadOnlyList<string>?)GetValue(PointLabelsProperty);
        set => SetValue(PointLabelsProperty, value);
    }

    public double BaselineValue
    {
        get => (double)GetValue(BaselineValueProperty);
        set => SetValue(BaselineValueProperty, value);
    }

    public Brush? NeutralBrush
    {
        get => (Brush?)GetValue(NeutralBrushProperty);
        set => SetValue(NeutralBrushProperty, value);
    }

    public Brush? PositiveBrush
    {
        get => (Brush?)GetValue(PositiveBrushProperty);
        set => SetValue(PositiveBrushProperty, value);
    }

    public Brush? NegativeBrush
    {
        get => (Brush?)GetValue(NegativeBrushProperty);
        set => SetValue(NegativeBrushProperty, value);
    }

    public Brush? BaselineBrush
    {
        get => (Brush?)GetValue(BaselineBrushProperty);
        set => SetValue(BaselineBrushProperty, value);
    }

    public Brush? FocusBrush
    {
        get => (Brush?)GetValue(FocusBrushProperty);
        set => SetValue(FocusBrushProperty, value);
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

    /// <summary>
    /// Height is fixed at 112; an unconstrained width, as in a horizontal StackPanel, falls back to
    /// 140.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 140 : availableSize.Width, 112);

    /// <summary>
    /// A plain peer is enough for the help text set for each point to reach accessibility clients.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Nothing fits after the insets, e.g. an ActualWidth of 8 or less.
        if (ActualWidth <= HorizontalInset * 2 || ActualHeight <= VerticalInset * 2)
        {
            return;
        }

        var displayedValues = GetDisplayedValues();
        // Invalid data (the wrong count, non-finite values or a non-positive baseline) yields an
        // empty array, so nothing is drawn, not even the middle line.
        var normalized = StepTrendGeometry.GetNormalizedPoints(displayedValues, BaselineValue);
        if (normalized.Length != PointCount)
        {
            return;
        }

        var locations = CreateLocations(normalized);
        var plotHeight = ActualHeight - VerticalInset * 2;
        // The middle of the plot, normalized 0.5, is where a value of zero lands.
        DrawBaseline(drawingContext, VerticalInset + plotHeight / 2);
        // E.g. ActualWidth 140 at EntranceProgress 0.5 reveals (140 - 8) * 0.5 = 66 units from the
        // left inset.
        var revealWidth = Math.Max(0, (ActualWidth - HorizontalInset * 2) * EntranceProgress);
        // The clip adds a margin of 2.25 above and below the plot, so strokes near the plot edges
        // are not cut.
        drawingContext.PushClip(new RectangleGeometry(new Rect(HorizontalInset, VerticalInset - 2.25, revealWidth, Math.Max(0, plotHeight + 4.5))));
        // Each pair draws the plateau of the earlier value and the step into the later one, so the
        // last value appears only as the step into the final point. Colours come from the raw
        // displayed values, not the normalized ones.
        for (var index = 1; index < locations.Length; index++)
        {
            DrawMomentumSegment(drawingContext, locations[index - 1], locations[index], displayedValues[index - 1], displayedValues[index], VerticalInset + plotHeight / 2);
        }

        // The marker is drawn after the clip is popped, so it stays visible during the entrance
        // reveal.
        drawingContext.Pop();
        DrawActivePoint(drawingContext, locations);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover only moves the marker and updates the text; showing the tooltip is left to
        // ToolTipService.
        ActivateIndex(GetClosestIndex(e.GetPosition(this).X, ActualWidth), openToolTip: false);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // While the control has keyboard focus, the inspected point stays selected after the
        // pointer leaves.
        if (!IsKeyboardFocused)
        {
            ClearActivePoint();
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Focus runs OnGotKeyboardFocus first, and the clicked index then replaces whatever index
        // focus activated.
        Focus();
        ActivateIndex(GetClosestIndex(e.GetPosition(this).X, ActualWidth), openToolTip: true);
        e.Handled = true;
    }

    protected override void OnTouchDown(TouchEventArgs e)
    {
        base.OnTouchDown(e);
        Focus();
        ActivateIndex(GetClosestIndex(e.GetTouchPoint(this).Position.X, ActualWidth), openToolTip: true);
        e.Handled = true;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Resumes at the last inspected index, or at the first point when none is active.
        ActivateIndex(_activeIndex ?? 0, openToolTip: false);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Losing focus removes the marker and closes the tooltip, even if the pointer is still
        // over the control.
        ClearActivePoint();
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Left and Right move one step and stop at the ends rather than wrapping; Home and End
        // jump to the ends.
        var currentIndex = _activeIndex ?? 0;
        var nextIndex = e.Key switch
        {
            Key.Left => Math.Max(0, currentIndex - 1),
            Key.Right => Math.Min(PointCount - 1, currentIndex + 1),
            Key.Home => 0,
            Key.End => PointCount - 1,
            _ => currentIndex
        };

        // Only the four navigation keys are consumed; every other key goes to the base handler.
        if (e.Key is Key.Left or Key.Home or Key.Right or Key.End)
        {
            ActivateIndex(nextIndex, openToolTip: true);
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private Point[] CreateLocations(IReadOnlyList<double> points)
    {
        // Points are spread evenly: with ActualWidth 140 the plot is 132 wide, and point i sits at
        // x = 4 + 16.5 * i. Normalized values are flipped because screen y grows downward, so 0.88
        // lands at 10 + 0.12 * 92 = 21.04.
        var plotWidth = ActualWidth - HorizontalInset * 2;
        var plotHeight = ActualHeight - VerticalInset * 2;
        return Enumerable.Range(0, PointCount)
            .Select(index => new Point(
                HorizontalInset + plotWidth * index / (PointCount - 1),
                VerticalInset + (1 - points[index]) * plotHeight))
            .ToArray();
    }

    private void DrawActivePoint(DrawingContext context, IReadOnlyList<Point> locations)
    {
        // An index outside the computed locations draws nothing.
        if (_activeIndex is not { } index || index < 0 || index >= locations.Count)
        {
            return;
        }

        // High contrast swaps in the system text colour and ignores FocusBrush.
        var brush = SystemParameters.HighContrast ? SystemColors.ControlTextBrush : FocusBrush ?? Brushes.DodgerBlue;
        var location = locations[index];
        // Dotted guide across the full plot height at the active x, faded to 45% outside high
        // contrast.
        var verticalPen = new Pen(brush.CloneWithOpacity(SystemParameters.HighContrast ? 1 : 0.45), 1)
        {
            DashStyle = DashStyles.Dot
        };
        context.DrawLine(verticalPen, new Point(location.X, VerticalInset), new Point(location.X, ActualHeight - VerticalInset));
        // Filled dot of radius 3.5 on the point itself.
        context.DrawEllipse(brush, null, location, 3.5, 3.5);
    }

    private void DrawMomentumSegment(
        DrawingContext context,
        Point previous,
        Point current,
        double previousDeviation,
        double currentDeviation,
        double baselineY)
    {
        // Corner of the step: the earlier value's height at the later point's x, so the line runs
        // flat and then vertical.
        var transitionStart = new Point(current.X, previous.Y);
        DrawPlateau(context, previous, transitionStart, previousDeviation, baselineY);
        // The vertical step takes the colour of the value it arrives at, while the plateau takes
        // the colour of the value it leaves.
        DrawTransition(context, transitionStart, current, currentDeviation);
    }

    private void DrawPlateau(
        DrawingContext context,
        Point start,
        Point end,
        double deviation,
        double baselineY)
    {
        var plateauBrush = GetBrushForDeviation(deviation);
        // Near-zero values get no fill, and high contrast drops the fill entirely, leaving only
        // strokes.
        if (!SystemParameters.HighContrast && !IsAtBaseline(deviation))
        {
            context.DrawGeometry(
                CreateAreaBrush(plateauBrush),
                null,
                CreatePlateauFill(start, end, baselineY));
        }

        // The figure is open and unfilled, so the plateau is a stroke only; its fill was drawn
        // beneath it just above.
        var plateauGeometry = new StreamGeometry();
        using (var geometryContext = plateauGeometry.Open())
        {
            geometryContext.BeginFigure(start, isFilled: false, isClosed: false);
            geometryContext.LineTo(end, isStroked: true, isSmoothJoin: false);
        }

        // A frozen geometry can no longer change, so WPF needs no change tracking for it.
        plateauGeometry.Freeze();
        var plateauPen = new Pen(plateauBrush, StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        context.DrawGeometry(null, plateauPen, plateauGeometry);
    }

    private void DrawTransition(
        DrawingContext context,
        Point start,
        Point end,
        double deviation)
    {
        var pen = new Pen(GetBrushForDeviation(deviation), StrokeThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        context.DrawLine(pen, start, end);
    }

    private void DrawBaseline(DrawingContext context, double baselineY)
    {
        var baselineBrush = SystemParameters.HighContrast
            ? SystemColors.ControlTextBrush
            : BaselineBrush ?? Brushes.LightGray;

        var pen = new Pen(baselineBrush, 1)
        {
            DashStyle = DashStyles.Dot
        };
        context.DrawLine(pen, new Point(HorizontalInset, baselineY), new Point(ActualWidth - HorizontalInset, baselineY));
    }

    private StreamGeometry CreatePlateauFill(Point start, Point end, double baselineY)
    {
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            // Closed shape from the middle line to the plateau and back, so positive values fill
            // above the line and negative values below it.
            geometryContext.BeginFigure(new Point(start.X, baselineY), isFilled: true, isClosed: true);
            geometryContext.LineTo(start, isStroked: true, isSmoothJoin: false);
            geometryContext.LineTo(end, isStroked: true, isSmoothJoin: false);
            geometryContext.LineTo(new Point(end.X, baselineY), isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    private Brush GetBrushForDeviation(double deviation)
    {
        if (SystemParameters.HighContrast)
        {
            return SystemColors.ControlTextBrush;
        }

        // The sign alone chooses the colour, so a tiny value such as 0.00005 is drawn with
        // PositiveBrush even though IsAtBaseline still suppresses its fill.
        return deviation > 0
            ? PositiveBrush ?? Brushes.Green
            : deviation < 0
                ? NegativeBrush ?? Brushes.Red
                : NeutralBrush ?? Brushes.SlateGray;
    }

    /// <summary>
    /// Tolerance of 0.0001 on the raw value when deciding whether to draw a fill.
    /// </summary>
    private static bool IsAtBaseline(double deviation) =>
        Math.Abs(deviation) < 0.0001;

    private static Brush CreateAreaBrush(Brush source)
    {
        // Brushes other than solid colours can't be recoloured per channel, so they are faded to
        // 12% opacity instead.
        if (source is not SolidColorBrush solidBrush)
        {
            return source.CloneWithOpacity(0.12);
        }

        // Vertical gradient over the fill's bounding box, going from alpha 36 of 255 at the top
        // edge to fully transparent at the bottom, in the source colour.
        var gradient = new LinearGradientBrush(
            Color.FromArgb(36, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B),
            Color.FromArgb(0, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B),
            new Point(0.5, 0),
            new Point(0.5, 1));
        gradient.Freeze();
        return gradient;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        BeginEntranceAnimationIfNeeded();
    }

    private void BeginEntranceAnimationIfNeeded()
    {
        // Requires the control to be loaded, a full set of values and no earlier run, so callers
        // can invoke this freely.
        if (!IsLoaded || _hasPlayedEntranceAnimation || _currentValues.Length != PointCount)
        {
            return;
        }

        // Set before the animation setting is checked, so the reveal is attempted only once even
        // when it is skipped.
        _hasPlayedEntranceAnimation = true;

        if (!SystemParameters.ClientAreaAnimation)
        {
            // With client-area animations off, the line appears fully at once.
            EntranceProgress = 1;
            return;
        }

        // Removing any running animation lets the local value 0 take effect before the new
        // animation starts.
        BeginAnimation(EntranceProgressProperty, null);
        EntranceProgress = 0;
        var animation = new DoubleAnimation(
            fromValue: 0,
            toValue: 1,
            duration: TimeSpan.FromMilliseconds(EntranceAnimationDurationMilliseconds))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        // FillBehavior.Stop drops the animated value at the end, so Completed writes 1 as the
        // local value to keep the line fully revealed.
        animation.Completed += (_, _) => EntranceProgress = 1;
        BeginAnimation(EntranceProgressProperty, animation);
    }

    private static void OnValuesChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var chart = (StepTrendLine)dependencyObject;
        var oldValues = chart._currentValues;
        // ToArray copies the list, so later edits to the caller's collection don't alter the chart
        // until Values is set again.
        chart._currentValues = args.NewValue is IReadOnlyList<double> values
            ? values.ToArray()
            : [];
        // With an invalid set no point can be inspected, so the marker and tooltip are cleared.
        if (chart._currentValues.Length != PointCount)
        {
            chart.ClearActivePoint();
        }

        chart.BeginEntranceAnimationIfNeeded();

        // There is no blend when the control is unloaded, animations are off, the point count
        // changed or the values are identical; the new values are then shown directly.
        if (!chart.IsLoaded
            || !SystemParameters.ClientAreaAnimation
            || oldValues.Length != chart._currentValues.Length
            || oldValues.SequenceEqual(chart._currentValues))
        {
            chart._transitionFromValues = null;
            chart.DataChangeProgress = 1;
            return;
        }

        // The old array becomes the blend's start, while _currentValues already holds the target.
        chart._transitionFromValues = oldValues;
        // Stops any running blend so that the local value 0 is the starting frame.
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
        // The animated value disappears once the animation stops, so the handler sets the local
        // value to 1 and drops the old snapshot, and GetDisplayedValues then returns
        // _currentValues directly.
        animation.Completed += (_, _) =>
        {
            chart.BeginAnimation(DataChangeProgressProperty, null);
            chart.DataChangeProgress = 1;
            chart._transitionFromValues = null;
        };
        chart.BeginAnimation(DataChangeProgressProperty, animation);
    }

    private static void OnPointLabelsChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        var chart = (StepTrendLine)dependencyObject;
        if (chart._activeIndex is not { } activeIndex)
        {
            return;
        }

        // Clearing the index first bypasses ActivateIndex's same-index shortcut, so the new label
        // reaches the tooltip and the help text.
        chart._activeIndex = null;
        chart.ActivateIndex(activeIndex, openToolTip: false);
    }

    internal static int GetClosestIndex(double x, double width)
    {
        // Non-finite input, or a width with no plot area, maps to the first point.
        if (!double.IsFinite(x) || !double.IsFinite(width) || width <= HorizontalInset * 2)
        {
            return 0;
        }

        // Rounds to the nearest point: with width 140, x = 70 gives (70 - 4) / 132 * 8 = 4, and x
        // = 80 gives about 4.61, which rounds to 5; positions beyond the insets clamp to 0 or 8.
        return Math.Clamp(
            (int)Math.Round((x - HorizontalInset) / (width - HorizontalInset * 2) * (PointCount - 1)),
            0,
            PointCount - 1);
    }

    private void ActivateIndex(int index, bool openToolTip)
    {
        // Without a full set of values no point can be inspected.
        if (_currentValues.Length != PointCount)
        {
            return;
        }

        // Out-of-range indices clamp, e.g. 12 becomes 8 and -3 becomes 0.
        var normalized = Math.Clamp(index, 0, PointCount - 1);
        if (_activeIndex == normalized)
        {
            // For the same point, only the tooltip is reopened; toggling IsOpen false then true
            // makes it show again whether or not it is open now.
            if (openToolTip)
            {
                _detailToolTip.IsOpen = false;
                _detailToolTip.IsOpen = true;
            }

            return;
        }

        _activeIndex = normalized;
        var label = GetPointLabel(normalized);
        _detailToolTip.Content = label;
        // The label also becomes the help text, and a ToolTipOpened automation event announces the
        // new point to accessibility clients.
        AutomationProperties.SetHelpText(this, label);
        UIElementAutomationPeer.FromElement(this)?.RaiseAutomationEvent(AutomationEvents.ToolTipOpened);

        if (openToolTip)
        {
            _detailToolTip.IsOpen = false;
            _detailToolTip.IsOpen = true;
        }

        // Redraws to move the marker.
        InvalidateVisual();
    }

    private string GetPointLabel(int index)
    {
        var labels = PointLabels;
        // Labels are used only when there is exactly one per point; otherwise index 2, for
        // example, reads "Activity interval 3 of 9".
        return labels is null || labels.Count != PointCount
            ? $"Activity interval {index + 1} of {PointCount}"
            : PointLabels![index];
    }

    private void ClearActivePoint()
    {
        if (_activeIndex is null)
        {
            return;
        }

        _activeIndex = null;
        // Closes the tooltip and restores the default help text set in the constructor.
        _detailToolTip.IsOpen = false;
        AutomationProperties.SetHelpText(
            this,
            "Hover, tap, or use Left and Right arrow keys to inspect each activity interval.");
        InvalidateVisual();
    }

    private double[] GetDisplayedValues()
    {
        var previous = _transitionFromValues;
        // With no blend running, a length mismatch or finished progress, the current array itself
        // is returned.
        if (previous is null || previous.Length != _currentValues.Length || DataChangeProgress >= 1)
        {
            return _currentValues;
        }

        // Linear blend for each point: from 0.2 to 0.6 at progress 0.5 gives 0.2 + 0.4 * 0.5 =
        // 0.4. A non-finite value on either side takes the new value, which normalization then
        // rejects, leaving the frame blank.
        return _currentValues
            .Select((current, index) => double.IsFinite(previous[index]) && double.IsFinite(current)
                ? previous[index] + (current - previous[index]) * DataChangeProgress
                : current)
            .ToArray();
    }

    private static DependencyProperty RegisterBrush(string name)
    {
        // Every brush property starts null and triggers a redraw when it changes.
        return DependencyProperty.Register(
            name,
            typeof(Brush),
            typeof(StepTrendLine),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    }
}

/// <summary>
/// Maps nine raw values to vertical fractions of the plot for StepTrendLine, or returns an empty
/// array when the input can't be drawn.
/// </summary>
internal static class StepTrendGeometry
{
    /// <summary>
    /// OnRender in StepTrendLine draws only when the result has StepTrendLine's own PointCount, so
    /// these two constants must agree.
    /// </summary>
    private const int PointCount = 9;

    internal static double[] GetNormalizedPoints(
        IReadOnlyList<double>? values,
        double baselineValue = 1)
    {
        // A null or miscounted list, any non-finite value, or a baseline that is non-finite or not
        // above zero rejects the whole set.
        if (values is null
            || values.Count != PointCount
            || values.Any(value => !double.IsFinite(value))
            || !double.IsFinite(baselineValue)
            || baselineValue <= 0)
        {
            return [];
        }

        // The ratio to the baseline is clamped to -1..1 and mapped to 0.12..0.88, so 0 lands at
        // 0.5; with a baseline of 2, a value of 1 gives 0.5 + 0.38 * 0.5 = 0.69, and 5 clamps to
        // 0.88.
        return values
            .Select(value => 0.5 + 0.38 * Math.Clamp(value / baselineValue, -1, 1))
            .ToArray();
    }
}
