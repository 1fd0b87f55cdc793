/*
 * Draws a 17-bar audio level meter whose bars scroll left as a short history of input levels. Each
 * change to InputLevel goes through AddSample. AddSample maps the level to a log scale and smooths
 * it over real elapsed time. It then shifts the history and appends the new value, and OnRender
 * draws it. IsListening gates the input: while it is false, levels are recorded as zero. Turning
 * it off clears the history, and turning it on restarts timing from the current level.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls;

public sealed class OnboardingAudioLevelMeter : FrameworkElement
{
    public static readonly DependencyProperty InputLevelProperty = DependencyProperty.Register(
        nameof(InputLevel),
        typeof(float),
        typeof(OnboardingAudioLevelMeter),
        new FrameworkPropertyMetadata(0f, OnInputLevelChanged));

    public static readonly DependencyProperty IsListeningProperty = DependencyProperty.Register(
        nameof(IsListening),
        typeof(bool),
        typeof(OnboardingAudioLevelMeter),
        new FrameworkPropertyMetadata(false, OnIsListeningChanged));

    private const int BarCount = 17;
    private readonly double[] _samples = new double[BarCount];
    private readonly Stopwatch _sampleClock = Stopwatch.StartNew();
    private double _smoothedLevel;
    private double _lastSampleSeconds;

    public OnboardingAudioLevelMeter()
    {
        MinHeight = 104;
        SnapsToDevicePixels = true;
        _lastSampleSeconds = _sampleClock.Elapsed.TotalSeconds;
    }

    public float InputLevel
    {
        get => (float)GetValue(InputLevelProperty);
        // Bindings and styles call SetValue directly and skip this clamp. NormalizeLevel clamps
        // again, so those values still stay within 0..1.
        set => SetValue(InputLevelProperty, Math.Clamp(value, 0f, 1f));
    }

    public bool IsListening
    {
        get => (bool)GetValue(IsListeningProperty);
        set => SetValue(IsListeningProperty, value);
    }

    /// <summary>
    /// Levels at or below 0.0035 return 0, which hides low noise. Above that, the level is
    /// stretched by 120 and log-scaled so quiet speech still shows. For example, raw 0.1 gives
    /// (0.0965 × 120) = 11.58, and log10(12.58) / log10(120.5) ≈ 0.53. Raw 1 gives a value just
    /// over 1, which is clamped to 1.
    /// </summary>
    internal static double NormalizeLevel(double rawLevel)
    {
        var linearSignal = Math.Clamp(rawLevel, 0, 1);
        const float linearFloorThreshold = 0.0035f;
        var linearFloor = Math.Max(0d, linearFloorThreshold);
        if (linearSignal <= linearFloor)
        {
            return 0;
        }

        const double intensity = 120;
        var gatedSignal = (linearSignal - linearFloor) * intensity;
        return Math.Clamp(Math.Log10(1 + gatedSignal) / Math.Log10(120.5), 0, 1);
    }

    internal static double SmoothLevel(double current, double target, double elapsedSeconds)
    {
        // Rises use a 0.065 s time constant and falls use 0.26 s, so bars jump up fast and sink
        // slowly. For example, rising from 0 toward 1 over 0.065 s gives 1 − e⁻¹ ≈ 0.63.
        var timeConstant = target > current ? 0.065 : 0.26;
        var blend = 1 - Math.Exp(-Math.Max(0, elapsedSeconds) / timeConstant);
        return current + (target - current) * blend;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var accent = (TryFindResource("BrushAccent") as SolidColorBrush)?.Color ?? Color.FromRgb(0, 87, 255);
        var highlight = (TryFindResource("BrushHighlight") as SolidColorBrush)?.Color ?? Color.FromRgb(96, 202, 255);
        var stroke = (TryFindResource("BrushStroke") as SolidColorBrush)?.Color ?? Color.FromRgb(229, 229, 229);
        // There are 16 gaps of 5 units between the 17 bars, and those gaps take up the 80
        // subtracted here. The bars therefore span ActualWidth exactly unless the 4-unit minimum
        // applies.
        var barWidth = Math.Max(4, (ActualWidth - 80) / BarCount);
        var maxBarHeight = Math.Max(12, ActualHeight - 8);
        var baseBrush = new SolidColorBrush(stroke) { Opacity = 0.62 };
        var activeBrush = new LinearGradientBrush(
            Color.FromArgb(235, accent.R, accent.G, accent.B),
            Color.FromArgb(245, highlight.R, highlight.G, highlight.B),
            new Point(0, 1),
            new Point(0, 0));
        if (baseBrush.CanFreeze)
        {
            baseBrush.Freeze();
        }

        if (activeBrush.CanFreeze)
        {
            activeBrush.Freeze();
        }

        for (var i = 0; i < BarCount; i++)
        {
            var x = i * (barWidth + 5);
            var baselineRect = new Rect(x, (ActualHeight - 6) / 2, barWidth, 6);
            drawingContext.DrawRoundedRectangle(baseBrush, null, baselineRect, 3, 3);

            var sample = _samples[i];
            // Every slot gets a 6-unit grey baseline pill. A coloured bar is drawn over it only
            // for samples above 0.002. Its height is at least 6, it is centred vertically, and its
            // radius of barWidth/2 rounds its ends.
            if (sample <= 0.002)
            {
                continue;
            }

            var height = Math.Max(6, maxBarHeight * sample);
            var y = (ActualHeight - height) / 2;
            var rect = new Rect(x, y, barWidth, height);
            drawingContext.DrawRoundedRectangle(activeBrush, null, rect, barWidth / 2, barWidth / 2);
        }
    }

    private static void OnInputLevelChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var meter = (OnboardingAudioLevelMeter)dependencyObject;
        // A dependency property callback runs only when the value changes, so repeated identical
        // levels add no bar.
        meter.AddSample(meter.IsListening ? (float)args.NewValue : 0);
    }

    private static void OnIsListeningChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var meter = (OnboardingAudioLevelMeter)dependencyObject;
        if ((bool)args.NewValue)
        {
            // The baseline is reset so the time spent not listening is not counted as elapsed
            // smoothing time.
            meter._lastSampleSeconds = meter._sampleClock.Elapsed.TotalSeconds;
            meter.AddSample(meter.InputLevel);
        }
        else
        {
            Array.Clear(meter._samples);
            meter._smoothedLevel = 0;
            meter.InvalidateVisual();
        }
    }

    private void AddSample(float rawLevel)
    {
        var now = _sampleClock.Elapsed.TotalSeconds;
        // The gap is clamped to between 1/120 s and 0.1 s. After a long pause, a rise blends by at
        // most 1 − e^(−0.1/0.065) ≈ 0.79, not a full jump.
        var elapsedSeconds = Math.Clamp(now - _lastSampleSeconds, 1.0 / 120, 0.1);
        _lastSampleSeconds = now;

        var normalizedLevel = NormalizeLevel(rawLevel);
        // When client-area animation is off in system settings, the meter shows each level
        // directly without smoothing.
        _smoothedLevel = SystemParameters.ClientAreaAnimation
            ? SmoothLevel(_smoothedLevel, normalizedLevel, elapsedSeconds)
            : normalizedLevel;
        // Index 0 holds the oldest value and is dropped. The newest value goes in the last slot,
        // so it appears at the right.
        Array.Copy(_samples, 1, _samples, 0, BarCount - 1);
        _samples[^1] = _smoothedLevel;
        InvalidateVisual();
    }
}
