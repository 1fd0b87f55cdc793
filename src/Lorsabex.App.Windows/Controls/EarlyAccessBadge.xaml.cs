/*
 * A WPF user control that shows an early-access badge whose text and colours follow two dependency
 * properties: a version string and a license flag. A change to either one raises PropertyChanged
 * for three computed strings and reruns UpdateVisualState. That method picks one of three colour
 * schemes and decides whether the shader view is shown and running. The Loaded, Unloaded,
 * visibility, host-window state and system-preference handlers all call the same
 * UpdateVisualState, so playback stops while the control is unloaded, hidden or in a minimized
 * window.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lorsabex.App.Windows.Shaders;

namespace Lorsabex.App.Windows.Controls;

public partial class EarlyAccessBadge : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// AppVersion and IsLicenseActive share OnDisplayPropertyChanged. LogoSource has no callback
    /// because no computed text or colour depends on it.
    /// </summary>
    public static readonly DependencyProperty AppVersionProperty =
        DependencyProperty.Register(nameof(AppVersion), typeof(string), typeof(EarlyAccessBadge),
            new PropertyMetadata(string.Empty, OnDisplayPropertyChanged));

    public static readonly DependencyProperty IsLicenseActiveProperty =
        DependencyProperty.Register(nameof(IsLicenseActive), typeof(bool), typeof(EarlyAccessBadge),
            new PropertyMetadata(false, OnDisplayPropertyChanged));

    public static readonly DependencyProperty LogoSourceProperty =
        DependencyProperty.Register(nameof(LogoSource), typeof(ImageSource), typeof(EarlyAccessBadge),
            new PropertyMetadata(null));

    /// <summary>
    /// The window whose StateChanged event is subscribed. It is null while the control is unloaded
    /// or is not hosted in a window.
    /// </summary>
    private Window? _hostWindow;
    /// <summary>
    /// True only between Loaded and Unloaded, which keeps the shader stopped before the control is
    /// first shown.
    /// </summary>
    private bool _isLoaded;

    public EarlyAccessBadge()
    {
        InitializeComponent();
        // SetCurrentValue does not replace an existing binding on LogoSource. The default is null
        // if the asset fails to load.
        SetCurrentValue(LogoSourceProperty, CreateDefaultLogoSource());
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string AppVersion
    {
        get => (string)GetValue(AppVersionProperty);
        set => SetValue(AppVersionProperty, value);
    }

    public bool IsLicenseActive
    {
        get => (bool)GetValue(IsLicenseActiveProperty);
        set => SetValue(IsLicenseActiveProperty, value);
    }

    public ImageSource? LogoSource
    {
        get => (ImageSource?)GetValue(LogoSourceProperty);
        set => SetValue(LogoSourceProperty, value);
    }

    /// <summary>
    /// These strings are not dependency properties, so bindings see their changes only through
    /// NotifyComputedDisplayProperties. For example, AppVersion "1.2" gives "Version 1.2".
    /// </summary>
    public string VersionText => $"Version {AppVersion}";
    public string LicenseStateText => IsLicenseActive ? "License active" : "License inactive";
    public string AccessibleLabel =>
        IsLicenseActive
            ? $"Early Access license active. App Package edition. Version {AppVersion}."
            : $"Early Access license inactive. App Package edition. Version {AppVersion}.";

    /// <summary>
    /// This can fire during InitializeComponent, before the named elements exist. The null check in
    /// UpdateVisualState covers that case.
    /// </summary>
    private static void OnDisplayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var badge = (EarlyAccessBadge)d;
        badge.NotifyComputedDisplayProperties();
        badge.UpdateVisualState();
    }

    private void NotifyComputedDisplayProperties()
    {
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(LicenseStateText));
        OnPropertyChanged(nameof(AccessibleLabel));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    private void OnLoaded(object s, RoutedEventArgs e)
    {
        _isLoaded = true;
        AttachHostWindow();
        // Removing the handler before adding it means repeated Loaded events leave exactly one
        // handler. SystemEvents is static, so a leftover handler would keep this control
        // reachable.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        UpdateVisualState();
    }

    private void OnUnloaded(object s, RoutedEventArgs e)
    {
        _isLoaded = false;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        DetachHostWindow();
        // Playback is stopped directly because UpdateVisualState is not called on unload.
        ShaderView.PlaybackState = PaperShaderPlaybackState.Stopped;
    }

    private void OnIsVisibleChanged(object s, DependencyPropertyChangedEventArgs e) => UpdateVisualState();

    private void OnUserPreferenceChanged(object s, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // Only these categories can change high contrast or system colours. Other preference
        // changes are ignored.
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.Accessibility or
            Microsoft.Win32.UserPreferenceCategory.Color or
            Microsoft.Win32.UserPreferenceCategory.General)
        {
            // SystemEvents can be raised off the UI thread, so the update is queued on this
            // control's dispatcher.
            Dispatcher.BeginInvoke(new Action(UpdateVisualState));
        }
    }

    private void AttachHostWindow()
    {
        // Detaching first prevents a second Loaded from double-subscribing or leaving a handler on
        // a previous window.
        DetachHostWindow();
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
            _hostWindow.StateChanged += OnHostWindowStateChanged;
    }

    private void DetachHostWindow()
    {
        if (_hostWindow is null) return;
        _hostWindow.StateChanged -= OnHostWindowStateChanged;
        _hostWindow = null;
    }

    private void OnHostWindowStateChanged(object s, EventArgs e) => UpdateVisualState();

    private void OnCardContentSizeChanged(object s, SizeChangedEventArgs e)
    {
        // The clip rounds the content to the inside edge of the stroke. For example, a thickness
        // of 1 and a corner radius of 8 give an inner radius of 7. Math.Max keeps the radius at 0
        // when the stroke is wider than the corner radius.
        double strokeInset = Math.Max(Card.BorderThickness.Left, Card.BorderThickness.Top);
        double innerRadius = Math.Max(0, Card.CornerRadius.TopLeft - strokeInset);
        CardContent.Clip = new RectangleGeometry(
            new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
            innerRadius,
            innerRadius);
    }

    private void UpdateVisualState()
    {
        if (Card is null) return; // InitializeComponent can emit property changes before named elements exist.
        bool highContrast = SystemParameters.HighContrast;
        // High contrast wins over the license flag. A null host window counts as not minimized, so
        // animation then depends only on the license, load and visibility checks.
        bool activeShader = IsLicenseActive && !highContrast;
        bool animate = activeShader && _isLoaded && IsVisible &&
                       _hostWindow?.WindowState != WindowState.Minimized;

        // Each branch sets every brush it touches, so a later scheme fully replaces an earlier
        // one.
        if (highContrast) ApplyHighContrastVisuals();
        else if (!IsLicenseActive) ApplyInactiveVisuals();
        else ApplyActiveVisuals();

        ShaderView.Visibility = activeShader ? Visibility.Visible : Visibility.Collapsed;
        ShaderView.PlaybackState = animate ? PaperShaderPlaybackState.Running : PaperShaderPlaybackState.Stopped;
        ContentShade.Visibility = activeShader ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyActiveVisuals()
    {
        // The resource brush sits behind the shader. The fixed white tints are local values that
        // replace the theme references set by ApplyInactiveVisuals.
        Card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "EarlyAccessFallbackBackgroundBrush");
        Card.BorderBrush = Brush("#45FFFFFF");
        TitleText.Foreground = Brushes.White;
        EditionText.Foreground = Brush("#E8FFFFFF");
        VersionTextBlock.Foreground = Brush("#D2FFFFFF");
        ShieldIcon.Brush = Brushes.White;
    }

    private void ApplyInactiveVisuals()
    {
        // Resource references make these brushes follow theme changes without another call to
        // UpdateVisualState.
        Card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "BrushSurface");
        Card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BrushStrokeStrong");
        TitleText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "BrushText");
        EditionText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "BrushTextSecondary");
        VersionTextBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "BrushTextSecondary");
        ShieldIcon.SetResourceReference(HeroIcon.BrushProperty, "BrushTextSecondary");
    }

    private void ApplyHighContrastVisuals()
    {
        // The system brushes follow the user's high-contrast palette.
        Card.Background = SystemColors.WindowBrush;
        Card.BorderBrush = SystemColors.WindowTextBrush;
        TitleText.Foreground = SystemColors.WindowTextBrush;
        EditionText.Foreground = SystemColors.WindowTextBrush;
        VersionTextBlock.Foreground = SystemColors.WindowTextBrush;
        ShieldIcon.Brush = SystemColors.WindowTextBrush;
    }

    private static SolidColorBrush Brush(string value)
    {
        // ConvertFromString throws on a malformed string. Freezing makes the brush immutable and
        // shareable across threads.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        brush.Freeze();
        return brush;
    }

    private static ImageSource? CreateDefaultLogoSource()
    {
        try
        {
            string assemblyName = typeof(EarlyAccessBadge).Assembly.GetName().Name!;
            var image = new BitmapImage();
            image.BeginInit();
            // Using the assembly's own name makes the pack URI resolve to this assembly's embedded
            // resource.
            image.UriSource = new Uri($"pack://application:,,,/{assemblyName};component/Assets/Lorsabex.png", UriKind.Absolute);
            // OnLoad reads the whole image at EndInit, which lets the bitmap be frozen straight
            // away.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            // Any load failure yields null, so the constructor still completes without a logo.
            return null;
        }
    }
}
