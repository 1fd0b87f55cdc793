using System.Windows;
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

/// <summary>
/// Draws the animated dot-field orb for a <see cref="ThinkingOrbState"/>; the audio level swells it.
/// </summary>
public sealed class ThinkingOrb : FrameworkElement
{
    private const double DefaultSize = 64;
    private readonly IThinkingOrbClock _clock;
    private readonly Dictionary<int, Brush> _brushes = [];
    private bool _isRegistered;

    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(ThinkingOrbState), typeof(ThinkingOrb),
        new FrameworkPropertyMetadata(ThinkingOrbState.Working, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AudioLevelProperty = DependencyProperty.Register(
        nameof(AudioLevel), typeof(double), typeof(ThinkingOrb),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender, null,
            (_, value) => Math.Clamp((double)value, 0d, 1d)));

    public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
        nameof(Theme), typeof(ThinkingOrbTheme), typeof(ThinkingOrb),
        new FrameworkPropertyMetadata(ThinkingOrbTheme.Auto, FrameworkPropertyMetadataOptions.AffectsRender,
            (dependencyObject, _) => ((ThinkingOrb)dependencyObject)._brushes.Clear()));

    public ThinkingOrb()
        : this(ThinkingOrbClock.Shared)
    {
    }

    internal ThinkingOrb(IThinkingOrbClock clock)
    {
        _clock = clock;
        IsHitTestVisible = false;
        Loaded += (_, _) => UpdateRegistration();
        Unloaded += (_, _) => UpdateRegistration();
        IsVisibleChanged += (_, _) => UpdateRegistration();
    }

    public ThinkingOrbState State
    {
        get => (ThinkingOrbState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public double AudioLevel
    {
        get => (double)GetValue(AudioLevelProperty);
        set => SetValue(AudioLevelProperty, value);
    }

    // Auto draws light dots, for the dark overlay surface the orb mostly sits on.
    public ThinkingOrbTheme Theme
    {
        get => (ThinkingOrbTheme)GetValue(ThemeProperty);
        set => SetValue(ThemeProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? DefaultSize : Math.Min(DefaultSize, availableSize.Width);
        var height = double.IsInfinity(availableSize.Height) ? DefaultSize : Math.Min(DefaultSize, availableSize.Height);
        var side = Math.Min(width, height);
        return new Size(side, side);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        var size = (int)Math.Round(side);
        if (size <= 0)
        {
            return;
        }

        var seconds = SystemParameters.ClientAreaAnimation ? _clock.Elapsed.TotalSeconds : 0;
        var swell = 1 + .5 * AudioLevel;
        drawingContext.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        foreach (var dot in ThinkingOrbRenderer.CreateFrame(State, size, seconds))
        {
            var radius = dot.Radius * swell;
            drawingContext.DrawEllipse(GetBrush(dot.White, dot.Alpha), null, new Point(dot.X, dot.Y), radius, radius);
        }

        drawingContext.Pop();
    }

    private Brush GetBrush(double white, double alpha)
    {
        var level = Math.Clamp(Theme == ThinkingOrbTheme.Light ? white : 1 - white, 0, 1);
        var gray = (byte)Math.Round(level * 255);
        var opacity = (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255);
        var key = gray << 8 | opacity;
        if (_brushes.TryGetValue(key, out var brush))
        {
            return brush;
        }

        brush = new SolidColorBrush(Color.FromArgb(opacity, gray, gray, gray));
        brush.Freeze();
        _brushes[key] = brush;
        return brush;
    }

    private void UpdateRegistration()
    {
        var shouldRun = IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation;
        if (shouldRun == _isRegistered)
        {
            return;
        }

        if (shouldRun)
        {
            _clock.Register(InvalidateVisual);
        }
        else
        {
            _clock.Unregister(InvalidateVisual);
        }

        _isRegistered = shouldRun;
    }
}
