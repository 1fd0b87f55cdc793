/*
 * A WPF grid control that shows an animated pixel-shader surface over a static fallback image, and
 * keeps exactly one of the two visible. Loading a package through PaperShaderPackageLoader builds
 * a PaperShaderEffect, fills its constant and sampler registers from the manifest, and attaches it
 * to the surface. After that, runtime "Time" and "Size" uniforms are updated on each rendered
 * frame and on resize or DPI change. UpdatePlayback is the one place that picks the visible layer
 * and starts or stops the frame clock. It reacts to visibility, window state, activation, system
 * preferences and PlaybackState. Load failures set FailureReason and leave the fallback showing,
 * and RenderStateChanged reports each change.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Lorsabex.App.Windows.Shaders;

namespace Lorsabex.App.Windows.Controls;

/// <summary>
/// IDisposable exists so callers can drop the static SystemEvents subscription and the window
/// hooks, which could otherwise keep this control reachable.
/// </summary>
public sealed class PaperShaderView : Grid, IDisposable
{
    /// <summary>
    /// A change reloads at once, but LoadPackage only shows the fallback while the control is not
    /// yet loaded, so OnLoaded does the real load later.
    /// </summary>
    public static readonly DependencyProperty PackageProperty = DependencyProperty.Register(
        nameof(Package), typeof(string), typeof(PaperShaderView), new PropertyMetadata(null, OnPackageChanged));

    /// <summary>
    /// Only Running allows animation; any other value makes UpdatePlayback show the fallback and
    /// pause the clock.
    /// </summary>
    public static readonly DependencyProperty PlaybackStateProperty = DependencyProperty.Register(
        nameof(PlaybackState), typeof(PaperShaderPlaybackState), typeof(PaperShaderView),
        new PropertyMetadata(PaperShaderPlaybackState.Running, OnStateChanged));

    /// <summary>
    /// Read only inside LoadFallback, so a new value takes effect at the next package load.
    /// </summary>
    public static readonly DependencyProperty FallbackStretchProperty = DependencyProperty.Register(
        nameof(FallbackStretch), typeof(Stretch), typeof(PaperShaderView), new PropertyMetadata(Stretch.UniformToFill));

    private readonly Border _surface = new()
    {
        Background = Brushes.White,
        IsHitTestVisible = false
    };

    private readonly Image _fallback = new()
    {
        IsHitTestVisible = false,
        SnapsToDevicePixels = true
    };

    /// <summary>
    /// Stays null when no package was requested or when PaperShaderPackageLoader.Load threw.
    /// </summary>
    private LoadedPaperShaderPackage? _package;
    private PaperShaderEffect? _effect;
    /// <summary>
    /// Non-null exactly while OnRendering is subscribed; StartClock and StopClock use it as their
    /// guard.
    /// </summary>
    private Stopwatch? _clock;
    /// <summary>
    /// Sum of all finished run intervals, which lets Time continue after a pause: 4 s run, pause,
    /// then 1.5 s more gives Time 5.5.
    /// </summary>
    private TimeSpan _elapsed;
    private TimeSpan _lastTick;
    private Window? _window;
    private bool _disposed;

    public PaperShaderView()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;
        Children.Add(_fallback);
        Children.Add(_surface);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Routed to the instance OnStateChanged overload, so visibility changes re-run
        // UpdatePlayback.
        IsVisibleChanged += OnStateChanged;
        SizeChanged += OnSizeChanged;
        _fallback.ImageFailed += OnFallbackFailed;
    }

    public string? Package
    {
        get => (string?)GetValue(PackageProperty);
        set => SetValue(PackageProperty, value);
    }

    public PaperShaderPlaybackState PlaybackState
    {
        get => (PaperShaderPlaybackState)GetValue(PlaybackStateProperty);
        set => SetValue(PlaybackStateProperty, value);
    }

    public Stretch FallbackStretch
    {
        get => (Stretch)GetValue(FallbackStretchProperty);
        set => SetValue(FallbackStretchProperty, value);
    }

    public bool IsShaderLoaded => _effect is not null;
    public bool IsFallbackVisible => _fallback.Visibility == Visibility.Visible;
    public string? FailureReason { get; private set; }
    public event EventHandler? RenderStateChanged;

    private static void OnPackageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PaperShaderView)d).LoadPackage();
    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PaperShaderView)d).UpdatePlayback();
    private void OnStateChanged(object s, DependencyPropertyChangedEventArgs e) => UpdatePlayback();

    private void OnLoaded(object s, RoutedEventArgs e)
    {
        AttachWindow();
        SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
        // Loads only when no package object exists, for example when Package was set before
        // loading; a package kept from an earlier load is reused when the control re-enters the
        // tree.
        if (_package is null) LoadPackage();
        UpdatePlayback();
    }

    private void OnUnloaded(object s, RoutedEventArgs e)
    {
        SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        DetachWindow();
        StopClock();
    }

    private void AttachWindow()
    {
        // Detaching first keeps repeated Loaded events from subscribing the same handlers twice.
        DetachWindow();
        _window = Window.GetWindow(this);
        if (_window is null) return;
        _window.StateChanged += OnWindowStateChanged;
        _window.DpiChanged += OnWindowDpiChanged;
        _window.Activated += OnWindowActivity;
        _window.Deactivated += OnWindowActivity;
    }

    private void DetachWindow()
    {
        if (_window is null) return;
        _window.StateChanged -= OnWindowStateChanged;
        _window.DpiChanged -= OnWindowDpiChanged;
        _window.Activated -= OnWindowActivity;
        _window.Deactivated -= OnWindowActivity;
        _window = null;
    }

    private void OnWindowStateChanged(object? s, EventArgs e) => UpdatePlayback();
    private void OnWindowDpiChanged(object s, DpiChangedEventArgs e) => UpdatePhysicalSize();
    private void OnWindowActivity(object? s, EventArgs e) => UpdatePlayback();

    private void OnPreferenceChanged(object? s, UserPreferenceChangedEventArgs e)
    {
        // These categories cover changes that can alter HighContrast or ClientAreaAnimation;
        // BeginInvoke moves the work to the control's dispatcher because SystemEvents may raise on
        // another thread.
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Accessibility or UserPreferenceCategory.Color)
            Dispatcher.BeginInvoke(UpdatePlayback);
    }

    private void LoadPackage()
    {
        // All state is cleared up front so a failed load never leaves an old effect or package
        // attached.
        StopClock();
        _surface.Effect = null;
        _effect = null;
        _package = null;
        FailureReason = null;
        try
        {
            if (!IsLoaded || string.IsNullOrWhiteSpace(Package))
            {
                ShowFallback();
                return;
            }

            _package = PaperShaderPackageLoader.Load(Package);
            LoadFallback();
            // Checked after LoadFallback so the fallback image is already set when the shader
            // cannot run.
            if (!RenderCapability.IsPixelShaderVersionSupported(3, 0))
                throw new NotSupportedException("Pixel Shader 3.0 is unavailable.");

            _effect = new PaperShaderEffect(_package.ShaderUri);
            ApplyManifestConstants();
            ApplySamplers();
            _surface.Effect = _effect;
            UpdatePhysicalSize();
        }
        catch (Exception ex)
        {
            FailureReason = ex.Message;
            _surface.Effect = null;
            _effect = null;
            ShowFallback();
        }
        // Runs on both paths; with _effect null, CanAnimate is false and the fallback stays
        // visible.
        UpdatePlayback();
        RenderStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyManifestConstants()
    {
        if (_package is null || _effect is null) return;
        foreach (var uniform in _package.Manifest.Uniforms)
        {
            // Uniforms are skipped when TryRegister rejects their register for prefix 'c' and
            // bound 7, or when they have no value. Missing components become zero, so [0.2, 0.5]
            // is sent as (0.2, 0.5, 0, 0).
            if (!PaperShaderPackageLoader.TryRegister(uniform.Register, 'c', 7, out var register) || uniform.Value is null)
                continue;
            var v = uniform.Value;
            _effect.SetConstant(register, new System.Windows.Media.Media3D.Point4D(v.ElementAtOrDefault(0), v.ElementAtOrDefault(1), v.ElementAtOrDefault(2), v.ElementAtOrDefault(3)));
        }
    }

    private void ApplySamplers()
    {
        if (_package is null || _effect is null) return;
        foreach (var sampler in _package.Manifest.Samplers)
        {
            if (!PaperShaderPackageLoader.TryRegister(sampler.Register, 's', 3, out var register))
                continue;
            // Only clamp wrapping with linear filtering is accepted; any other mode throws and
            // sends the whole load to the fallback.
            if (!sampler.Wrap.Equals("clamp", StringComparison.OrdinalIgnoreCase) ||
                !sampler.Filter.Equals("linear", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Unsupported sampler mode {sampler.Wrap}/{sampler.Filter}.");
            }

            // The sampler file is resolved against the manifest's location, not the working
            // directory.
            var path = PaperShaderPackageLoader.ResolveAssetPath(_package.ManifestPath, sampler.File);
            if (!File.Exists(path))
                throw new FileNotFoundException($"Shader sampler '{sampler.File}' is missing.", path);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad decodes the pixels during EndInit, and Freeze makes the bitmap immutable
            // before it is shared with the effect.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            // The brush stretches the whole image once across the effect input's bounding box,
            // without tiling.
            var brush = new ImageBrush(image) { Stretch = Stretch.Fill, TileMode = TileMode.None, ViewportUnits = BrushMappingMode.RelativeToBoundingBox, Viewport = new Rect(0, 0, 1, 1) };
            brush.Freeze();
            _effect.SetSampler(register, brush);
        }
    }

    private void LoadFallback()
    {
        _fallback.Stretch = FallbackStretch;
        // When there is no fallback path, the earlier _fallback.Source is left in place.
        if (_package?.FallbackPath is null) return;
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(_package.FallbackPath, UriKind.Absolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        _fallback.Source = image;
    }

    /// <summary>
    /// A null window counts as active and not minimized, so the control can still animate before
    /// AttachWindow finds a window.
    /// </summary>
    private bool CanAnimate => IsLoaded && IsVisible && PlaybackState == PaperShaderPlaybackState.Running
                               && !SystemParameters.HighContrast && SystemParameters.ClientAreaAnimation
                               && _window?.WindowState != WindowState.Minimized && (_window?.IsActive ?? true)
                               && _effect is not null;

    private void UpdatePlayback()
    {
        var animate = CanAnimate;
        _surface.Visibility = animate ? Visibility.Visible : Visibility.Collapsed;
        _fallback.Visibility = animate ? Visibility.Collapsed : Visibility.Visible;
        // StartClock and StopClock both return early when already in the requested state, so
        // calling this repeatedly is harmless.
        if (animate) StartClock(); else StopClock();
        RenderStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StartClock()
    {
        if (_clock is not null) return;
        _clock = Stopwatch.StartNew();
        _lastTick = TimeSpan.Zero;
        CompositionTarget.Rendering += OnRendering;
    }

    private void StopClock()
    {
        if (_clock is null) return;
        // The running interval is added before the stopwatch is discarded, so no elapsed time is
        // lost.
        _elapsed += _clock.Elapsed;
        CompositionTarget.Rendering -= OnRendering;
        _clock.Stop();
        _clock = null;
        _lastTick = TimeSpan.Zero;
    }

    private void OnRendering(object? s, EventArgs e)
    {
        if (_clock is null || _effect is null) return;
        var current = _clock.Elapsed;
        _lastTick = current;
        // Time is accumulated paused-out time plus the current run, in seconds.
        SetNamedConstant("Time", _elapsed.TotalSeconds + current.TotalSeconds);
    }

    private void OnSizeChanged(object s, SizeChangedEventArgs e) => UpdatePhysicalSize();
    private void UpdatePhysicalSize()
    {
        if (_effect is null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Size is in physical pixels and at least 1: 200 DIPs at a scale of 1.5 gives 300.
        SetNamedConstant("Size", Math.Max(1, ActualWidth * dpi.DpiScaleX), Math.Max(1, ActualHeight * dpi.DpiScaleY));
    }

    private void SetNamedConstant(string name, double x, double y = 0)
    {
        if (_package is null || _effect is null) return;
        // Only uniforms flagged Runtime whose name matches without regard to case are written; if
        // there is none, the call does nothing.
        var uniform = _package.Manifest.Uniforms.FirstOrDefault(value => value.Runtime && value.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (uniform is null || !PaperShaderPackageLoader.TryRegister(uniform.Register, 'c', 7, out var register)) return;
        var current = _effect.GetConstant(register);
        // Z and W keep their manifest values, while Y is overwritten, which is 0 for Time.
        _effect.SetConstant(register, new System.Windows.Media.Media3D.Point4D(x, y, current.Z, current.W));
    }

    private void ShowFallback()
    {
        _surface.Visibility = Visibility.Collapsed;
        _fallback.Visibility = Visibility.Visible;
    }

    private void OnFallbackFailed(object? s, ExceptionRoutedEventArgs e)
    {
        FailureReason = "Fallback failed: " + e.ErrorException.Message;
        // The fallback stays collapsed until the next UpdatePlayback that does not animate makes
        // it visible again.
        _fallback.Visibility = Visibility.Collapsed;
        RenderStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // A second call returns early; removing Loaded and Unloaded means a later re-insertion
        // into the tree will not restart the clock.
        if (_disposed) return;
        _disposed = true;
        StopClock();
        DetachWindow();
        SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        Loaded -= OnLoaded; Unloaded -= OnUnloaded; IsVisibleChanged -= OnStateChanged;
        SizeChanged -= OnSizeChanged; _fallback.ImageFailed -= OnFallbackFailed;
    }
}
