/*
 * Hosts a 3D voice sphere control in an overlay window that is kept topmost, does not take
 * activation and lets mouse input pass through. WarmUp shows the window off-screen at zero opacity
 * so the scene can load early. When the control reports sceneReady while the overlay is inactive,
 * rendering is suspended and the window is hidden. ShowAt and SuspendAndHide set _isActive and
 * bump _visibilityVersion, so a pending asynchronous hide sees the newer request and stops.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core;

namespace Lorsabex.App.Windows
{
    public partial class VoiceSphere3DOverlayWindow : Window
    {
        /// <summary>
        /// Tool window keeps it off the taskbar and Alt+Tab, no-activate leaves focus with the
        /// other app, and transparent lets mouse clicks fall through to windows below.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TRANSPARENT = 0x00000020;

        /// <summary>
        /// Combined in EnsureTopmostNoActivate so that only the z-order and visibility change.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        private static readonly IntPtr HwndTopMost = new IntPtr(-1);
        private const double WarmUpLeft = -10_000;
        private const double WarmUpTop = -10_000;
        /// <summary>
        /// A hide round tries to suspend twice, 100 ms apart, before it resumes rendering and
        /// queues a fresh round.
        /// </summary>
        private const int SuspendAttemptCount = 2;
        private static readonly TimeSpan SuspendRetryDelay = TimeSpan.FromMilliseconds(100);

        private IntPtr _hwnd;
        private bool _isWarmUpStarted;
        private bool _isActive;
        /// <summary>
        /// Raised by every show or hide request. An async hide that captured an older value gives
        /// up.
        /// </summary>
        private int _visibilityVersion;

        public VoiceSphere3DOverlayWindow()
        {
            InitializeComponent();

            VoiceSphere3DControl.SceneEventReceived += OnSceneEventReceived;
            SourceInitialized += OnSourceInitialized;
        }

        public event EventHandler<VoiceSphere3DEvent>? SceneErrorReceived;

        public void ShowAt(double left, double top)
        {
            // Activate and bump the version before anything else so an in-flight
            // SuspendAndHideAsync exits at its next check instead of hiding this newly shown
            // window.
            _isActive = true;
            _visibilityVersion++;
            Left = left;
            Top = top;
            Opacity = 1;

            if (!IsVisible)
            {
                Show();
            }

            VoiceSphere3DControl.Resume();

            EnsureTopmostNoActivate();
            _ = VoiceSphere3DControl.InitializeAsync();
            // Reduced motion is turned on when Windows client-area animations are off.
            VoiceSphere3DControl.SetReducedMotion(!SystemParameters.ClientAreaAnimation);
        }

        public void WarmUp()
        {
            // Runs at most once, and not at all if ShowAt has already made the window visible.
            if (_isWarmUpStarted || IsVisible)
            {
                return;
            }

            _isWarmUpStarted = true;
            // Inactive, so the sceneReady handler hides the window once the scene has loaded.
            _isActive = false;
            Left = WarmUpLeft;
            Top = WarmUpTop;
            Opacity = 0;
            Show();
            EnsureTopmostNoActivate();
            _ = VoiceSphere3DControl.InitializeAsync();
            VoiceSphere3DControl.TriggerAnimation("idle", "particle-orb-core");
        }

        public void SuspendAndHide()
        {
            _isActive = false;
            // The captured version lets a later ShowAt cancel this hide.
            int visibilityVersion = ++_visibilityVersion;
            SuspendAndHideAsync(visibilityVersion);
        }

        private void OnSceneEventReceived(object? sender, VoiceSphere3DEvent e)
        {
            if (e.Type == "sceneReady")
            {
                SceneLoadingOrb.Visibility = Visibility.Collapsed;
            }

            if (e.Type == "sceneError")
            {
                SceneLoadingOrb.Visibility = Visibility.Visible;
                SceneErrorReceived?.Invoke(this, e);
                return;
            }

            // This covers a scene that becomes ready after WarmUp or after a hide request. The
            // hide is queued on the dispatcher, so it runs after this handler returns.
            if (e.Type == "sceneReady" && !_isActive)
            {
                int visibilityVersion = _visibilityVersion;
                _ = Dispatcher.BeginInvoke(new Action(() => SuspendAndHideAsync(visibilityVersion)));
            }
        }

        /// <summary>
        /// Trace: attempt 0 fails, wait 100 ms; attempt 1 fails, so resume and queue a new round
        /// with the same version. This repeats until a suspend succeeds or the request is
        /// superseded.
        /// </summary>
        private async void SuspendAndHideAsync(int visibilityVersion)
        {
            for (int attempt = 0; attempt < SuspendAttemptCount; attempt++)
            {
                bool suspended = await VoiceSphere3DControl
                    .SuspendRenderingAsync()
                    .ConfigureAwait(true);

                // Re-checked after every await because ShowAt or a newer hide may have run in the
                // meantime.
                if (_isActive || visibilityVersion != _visibilityVersion)
                {
                    return;
                }

                if (suspended)
                {
                    Opacity = 0;
                    Hide();
                    return;
                }

                bool canRetry = attempt < SuspendAttemptCount - 1;
                if (canRetry)
                {
                    await Task.Delay(SuspendRetryDelay).ConfigureAwait(true);

                    if (_isActive || visibilityVersion != _visibilityVersion)
                    {
                        return;
                    }

                    continue;
                }

                // Rendering is restored before the next round is queued.
                VoiceSphere3DControl.Resume();
                Dispatcher.BeginInvoke(new Action(() => SuspendAndHideAsync(visibilityVersion)));
            }
        }

        public void Apply(VoiceSphereState state, VoiceSphereVisualState visualState)
        {
            VoiceSphere3DControl.InputLevel = state.InputLevel;
            VoiceSphere3DControl.IsListening = state.IsListening;
            VoiceSphere3DControl.IsUserSpeaking = state.IsUserSpeaking;
            VoiceSphere3DControl.IsProcessing = state.IsProcessing;
            VoiceSphere3DControl.SetVisualizationState(visualState);
        }

        public void SetAudioFeatures(DictationAudioFeatures features)
        {
            VoiceSphere3DControl.SetAudioFeatures(features);
        }

        public void ResetAudioFeatures()
        {
            VoiceSphere3DControl.ResetAudioFeatures();
        }

        public void ResetScene(bool animated = false)
        {
            VoiceSphere3DControl.ResetScene(animated);
        }

        /// <summary>
        /// Unsubscribe first so no scene events reach this window during or after disposal.
        /// </summary>
        public void DisposeHost()
        {
            VoiceSphere3DControl.SceneEventReceived -= OnSceneEventReceived;
            VoiceSphere3DControl.Dispose();
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            // The handle exists only from here on. Before this, _hwnd is zero and both style
            // helpers return early.
            _hwnd = new WindowInteropHelper(this).Handle;
            SetClickThroughEnabled();
            EnsureTopmostNoActivate();
        }

        private void SetClickThroughEnabled()
        {
            if (_hwnd == IntPtr.Zero)
            {
                return;
            }

            int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
            // ORs onto the current extended style so its other bits are kept.
            exStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;
            SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle);
        }

        private void EnsureTopmostNoActivate()
        {
            if (_hwnd == IntPtr.Zero)
            {
                return;
            }

            // Zero position and size are ignored because of the no-move and no-size flags.
            SetWindowPos(
                _hwnd,
                HwndTopMost,
                0,
                0,
                0,
                0,
                SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            uint uFlags);
    }
}
