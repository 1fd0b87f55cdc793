/*
 * Renders a comment author's header, with its avatar, initials, role, verification text and
 * timestamp, from properties bound in XAML. Setting Identity first resets the avatar to a
 * fallback. For official identities that have an avatar URI, it then uses a process-wide cache or
 * starts a background download. A download is decoded and frozen off the UI thread, cached, and
 * marshalled back through the Dispatcher, and it is applied only if Identity is still the same
 * object. SetAvatar raises PropertyChanged for the computed properties, which are plain getters,
 * so bindings re-read them whenever the avatar or the identity changes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lorsabex.App.Windows.Services.Feedback;

namespace Lorsabex.App.Windows.Controls;

public partial class CommentIdentityHeader : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every instance. Redirects are not followed, so a 3xx answer fails
    /// EnsureSuccessStatusCode and the fallback avatar stays. Each request is cut off after eight
    /// seconds.
    /// </summary>
    private static readonly HttpClient AvatarClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Keyed by avatar URI and never cleared. Only successfully decoded images are added, and if
    /// two loads of one URI race, TryAdd keeps the first.
    /// </summary>
    private static readonly ConcurrentDictionary<Uri, ImageSource> AvatarCache = new();
    /// <summary>
    /// Loaded once per process. It is null if the packaged resource cannot be loaded, and then
    /// official brand identities get a null avatar.
    /// </summary>
    private static readonly ImageSource? BrandFallbackImage = LoadPackagedBrandImage();

    public static readonly DependencyProperty IdentityProperty = DependencyProperty.Register(
        nameof(Identity),
        typeof(CommentIdentity),
        typeof(CommentIdentityHeader),
        new PropertyMetadata(null, OnIdentityChanged));

    public static readonly DependencyProperty TimestampTextProperty = DependencyProperty.Register(
        nameof(TimestampText),
        typeof(string),
        typeof(CommentIdentityHeader),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowTimestampProperty = DependencyProperty.Register(
        nameof(ShowTimestamp),
        typeof(bool),
        typeof(CommentIdentityHeader),
        new PropertyMetadata(true));

    public static readonly DependencyProperty HeaderActionsProperty = DependencyProperty.Register(
        nameof(HeaderActions),
        typeof(object),
        typeof(CommentIdentityHeader),
        new PropertyMetadata(null));

    private static readonly DependencyPropertyKey AvatarImagePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(AvatarImage),
        typeof(ImageSource),
        typeof(CommentIdentityHeader),
        new PropertyMetadata(null));

    public static readonly DependencyProperty AvatarImageProperty = AvatarImagePropertyKey.DependencyProperty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public CommentIdentityHeader()
    {
        InitializeComponent();
        // Identity is still null here, so this sets AvatarImage to null and raises the
        // derived-property notifications once.
        SetAvatarFallback();
    }

    public CommentIdentity? Identity
    {
        get => (CommentIdentity?)GetValue(IdentityProperty);
        set => SetValue(IdentityProperty, value);
    }

    public string TimestampText
    {
        get => (string)GetValue(TimestampTextProperty);
        set => SetValue(TimestampTextProperty, value);
    }

    public bool ShowTimestamp
    {
        get => (bool)GetValue(ShowTimestampProperty);
        set => SetValue(ShowTimestampProperty, value);
    }

    public object? HeaderActions
    {
        get => GetValue(HeaderActionsProperty);
        set => SetValue(HeaderActionsProperty, value);
    }

    public ImageSource? AvatarImage
    {
        get => (ImageSource?)GetValue(AvatarImageProperty);
        private set => SetValue(AvatarImagePropertyKey, value);
    }

    public bool HasAvatarImage => AvatarImage is not null;

    public bool IsOfficial => Identity?.IsOfficial == true;

    public bool HasAuthorRole => !string.IsNullOrWhiteSpace(Identity?.AuthorRole);

    /// <summary>
    /// An anonymous_team kind always yields "SO" whatever its label. Any other identity gets
    /// initials derived from AuthorLabel.
    /// </summary>
    public string AvatarInitials => IsAnonymousTeam
        ? "SO"
        : FeedbackAuthorInitials.FromLabel(Identity?.AuthorLabel);

    public string VerificationText => string.IsNullOrWhiteSpace(Identity?.VerifiedTooltip)
        ? "Verified representative of Lorsabex"
        : Identity.VerifiedTooltip!;

    /// <summary>
    /// For example, an official brand identity reads "Lorsabex, verified representative", and a
    /// non-official identity with no label reads "Comment author".
    /// </summary>
    public string AccessibleName => !IsOfficial
        ? Identity?.AuthorLabel ?? "Comment author"
        : $"{(IsBrand ? "Lorsabex" : Identity?.AuthorLabel)}, verified representative";

    private bool IsBrand =>
        string.Equals(Identity?.OfficialIdentityKind, "brand", StringComparison.OrdinalIgnoreCase);

    private bool IsAnonymousTeam =>
        string.Equals(Identity?.OfficialIdentityKind, "anonymous_team", StringComparison.OrdinalIgnoreCase);

    private static void OnIdentityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((CommentIdentityHeader)d).RefreshAvatar();
    }

    private void RefreshAvatar()
    {
        // Clears the previous identity's avatar before anything else, so a stale image never shows
        // while a download runs or when the new identity has no URI.
        SetAvatarFallback();
        // Non-official identities never load a remote avatar, even when they carry a URI.
        if (Identity?.IsOfficial != true || Identity.AuthorAvatarUri is not { } avatarUri)
            return;

        if (AvatarCache.TryGetValue(avatarUri, out var cachedImage))
        {
            SetAvatar(cachedImage);
            return;
        }

        // Fire-and-forget: every exception is caught inside LoadRemoteAvatarAsync, so none escapes
        // unobserved.
        _ = LoadRemoteAvatarAsync(avatarUri, Identity);
    }

    private async Task LoadRemoteAvatarAsync(Uri avatarUri, CommentIdentity identity)
    {
        try
        {
            // ConfigureAwait(false) moves the work off the UI thread, so the image must be frozen
            // before the Dispatcher callback can use it.
            using var response = await AvatarClient.GetAsync(avatarUri, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var image = DecodeImage(stream);
            AvatarCache.TryAdd(avatarUri, image);
            await Dispatcher.InvokeAsync(() =>
            {
                // A response that arrives after Identity has changed is still cached but not
                // displayed, so out-of-order downloads cannot show the wrong author.
                if (Equals(Identity, identity))
                    SetAvatar(image);
            });
        }
        catch (Exception)
        {
            // The packaged brand symbol remains the fallback for official kinds.
        }
    }

    private void SetAvatarFallback()
    {
        // Only official brand or anonymous_team identities get the packaged image. Every other
        // case gets null.
        SetAvatar(IsOfficial && (IsBrand || IsAnonymousTeam) ? BrandFallbackImage : null);
    }

    private void SetAvatar(ImageSource? image)
    {
        AvatarImage = image;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAvatarImage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvatarInitials)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOfficial)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAuthorRole)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VerificationText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessibleName)));
    }

    private static ImageSource DecodeImage(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the response stream can be disposed
        // once DecodeImage returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap usable from the UI thread even though it was created on a pool
        // thread.
        image.Freeze();
        return image;
    }

    private static ImageSource? LoadPackagedBrandImage()
    {
        try
        {
            var assemblyName = typeof(CommentIdentityHeader).Assembly.GetName().Name;
            if (string.IsNullOrWhiteSpace(assemblyName))
                return null;

            // The pack URI resolves Assets/Lorsabex.png as a resource compiled into this assembly.
            var image = new BitmapImage(new Uri($"pack://application:,,,/{assemblyName};component/Assets/Lorsabex.png", UriKind.Absolute));
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
