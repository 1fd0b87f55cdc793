/*
 * Adds a pointer-following glow to a WPF Border through an attached IsEnabled property. Turning it
 * on subscribes the Border's load and mouse events. Each Border gets one adorner, created lazily
 * in its adorner layer and cached in a private attached property. Mouse events pass the pointer
 * position to that adorner. While it animates, the adorner hooks CompositionTarget.Rendering,
 * eases position and opacity toward their targets each frame, and unhooks once it has faded out.
 * It paints only inside a thin ring that follows the Border's corner radius, so the interior is
 * left untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Lorsabex.App.Windows.Controls;

/// <summary>
/// Provides a div-like, pointer-following border glow without converting Border to code-behind.
/// The adorner draws only over the existing border, which keeps the content backplate opaque and text crisp.
/// </summary>
public static class HoverBorderHighlight
{
    /// <summary>
    /// Only a Border reacts to this property; on any other element the change handler returns
    /// without doing anything.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(HoverBorderHighlight),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Private per-element slot that lets the static event handlers find the adorner belonging to
    /// the sending Border.
    /// </summary>
    private static readonly DependencyProperty AdornerProperty =
        DependencyProperty.RegisterAttached(
            "Adorner",
            typeof(BorderHighlightAdorner),
            typeof(HoverBorderHighlight),
            new PropertyMetadata(null));

    public static bool GetIsEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(IsEnabledProperty, value);
    }

    private static BorderHighlightAdorner? GetAdorner(DependencyObject obj)
    {
        return (BorderHighlightAdorner?)obj.GetValue(AdornerProperty);
    }

    private static void SetAdorner(DependencyObject obj, BorderHighlightAdorner? value)
    {
        obj.SetValue(AdornerProperty, value);
    }

    /// <summary>
    /// WPF calls this only when the value actually changes, so setting true twice does not
    /// subscribe the handlers twice. Setting false undoes exactly the subscriptions made for true.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            border.Loaded += Border_Loaded;
            border.Unloaded += Border_Unloaded;
            // MouseEnter shares the move handler, so the glow starts at the entry point instead of
            // waiting for the first move.
            border.MouseEnter += Border_MouseMove;
            border.MouseMove += Border_MouseMove;
            border.MouseLeave += Border_MouseLeave;

            // Loaded has already fired for a Border that is in the tree, so the adorner is created
            // here instead.
            if (border.IsLoaded)
            {
                EnsureAdorner(border);
            }

            return;
        }

        border.Loaded -= Border_Loaded;
        border.Unloaded -= Border_Unloaded;
        border.MouseEnter -= Border_MouseMove;
        border.MouseMove -= Border_MouseMove;
        border.MouseLeave -= Border_MouseLeave;
        // RemoveAdorner also stops the adorner's per-frame callback.
        RemoveAdorner(border);
    }

    private static void Border_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border border)
        {
            EnsureAdorner(border);
        }
    }

    private static void Border_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border border)
        {
            // A later Loaded creates a fresh adorner, so animation state does not survive an
            // unload.
            RemoveAdorner(border);
        }
    }

    private static void Border_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        // Covers a pointer arriving before Loaded created the adorner. A null result (no adorner
        // layer) means this move is dropped.
        var adorner = EnsureAdorner(border);
        adorner?.UpdatePointer(e.GetPosition(border), true);
    }

    private static void Border_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is Border border)
        {
            // The default point is unused: with isPointerOver false the adorner keeps its last
            // target, so the glow fades where it was.
            GetAdorner(border)?.UpdatePointer(default, false);
        }
    }

    /// <summary>
    /// Returns the cached adorner or creates and registers one. Returns null when the Border has no
    /// AdornerLayer above it; nothing is cached then, so the next call tries again.
    /// </summary>
    private static BorderHighlightAdorner? EnsureAdorner(Border border)
    {
        var existing = GetAdorner(border);
        if (existing is not null)
        {
            return existing;
        }

        var layer = AdornerLayer.GetAdornerLayer(border);
        if (layer is null)
        {
            return null;
        }

        var adorner = new BorderHighlightAdorner(border);
        layer.Add(adorner);
        SetAdorner(border, adorner);
        return adorner;
    }

    private static void RemoveAdorner(Border border)
    {
        var adorner = GetAdorner(border);
        if (adorner is null)
        {
            return;
        }

        // Detach runs even if the layer is gone, so the static Rendering event no longer
        // references the adorner or calls it.
        AdornerLayer.GetAdornerLayer(border)?.Remove(adorner);
        adorner.Detach();
        SetAdorner(border, null);
    }

    /// <summary>
    /// Holds the animation state. The target point is the latest pointer position, and the render
    /// point chases it. The trail point is an earlier render point, drawn as a second glow with its
    /// own fading opacity.
    /// </summary>
    private sealed class BorderHighlightAdorner : Adorner
    {
        private const double BorderGlowThickness = 1.6;
        private const double StrokeInset = 0.8;
        /// <summary>
        /// Each ease value is the fraction of the remaining gap closed per frame, so 0.18 covers
        /// 18% of the distance each tick.
        /// </summary>
        private const double PointerEase = 0.18;
        private const double LongJumpPointerEase = 0.07;
        /// <summary>
        /// The threshold is a fraction of the larger side. For a 400x100 border it is 180, so a
        /// target more than 180 away is chased at 0.07 instead of 0.18.
        /// </summary>
        private const double LongJumpThresholdRatio = 0.45;
        private const double FadeInEase = 0.18;
        private const double FadeOutEase = 0.055;
        private const double TrailFadeEase = 0.06;
        private const double TrailOpacityScale = 0.32;
        private const double MinimumVisibleOpacity = 0.01;
        /// <summary>
        /// Glow radius limits in device-independent pixels, applied after scaling the larger side
        /// by GlowRadiusScale.
        /// </summary>
        private const double MinimumGlowRadius = 150;
        private const double MaximumGlowRadius = 420;
        private const double GlowRadiusScale = 0.34;
        private const double SlimGlowVerticalScale = 0.68;
        private const double DirectionOffsetScale = 0.16;
        private const double DirectionEase = 0.16;
        private const double TrailingLayerOpacityScale = 1.08;
        private const double TrailingLayerRadiusScale = 1.08;
        private const double AccentLayerRadiusScale = 0.88;

        private readonly Border _border;
        private Point _targetPoint;
        private Point _renderPoint;
        private Point _previousRenderPoint;
        private Point _trailPoint;
        private bool _isPointerOver;
        private bool _isRendering;
        private bool _hasPointerPosition;
        private double _opacity;
        private double _trailOpacity;
        /// <summary>
        /// Starts pointing right so the glow layers have a defined offset before any movement is
        /// measured.
        /// </summary>
        private Vector _movementDirection = new(1, 0);

        public BorderHighlightAdorner(Border border)
            : base(border)
        {
            _border = border;
            // Not hit-testable, so the mouse keeps hitting the Border and its MouseMove and
            // MouseLeave keep firing.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// A move while already over turns the current render point into the trail, raising trail
        /// opacity to at least 32% of the live opacity. The very first position snaps every point
        /// to the pointer. That flag is never cleared, so re-entering eases from the last position.
        /// Leaving only clears _isPointerOver and restarts the frame loop so the fade-out runs.
        /// </summary>
        public void UpdatePointer(Point pointer, bool isPointerOver)
        {
            if (isPointerOver)
            {
                if (_isPointerOver)
                {
                    _trailPoint = _renderPoint;
                    _trailOpacity = Math.Max(_trailOpacity, _opacity * TrailOpacityScale);
                }

                _targetPoint = pointer;

                if (!_hasPointerPosition)
                {
                    _renderPoint = pointer;
                    _previousRenderPoint = pointer;
                    _trailPoint = pointer;
                    _hasPointerPosition = true;
                }
            }

            _isPointerOver = isPointerOver;
            StartRendering();
        }

        public void Detach()
        {
            StopRendering();
        }

        /// <summary>
        /// Draws nothing when both glows are under 0.01 opacity, or when a side is 3.2 or less
        /// (twice BorderGlowThickness).
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = AdornedElement.RenderSize;
            if ((_opacity <= MinimumVisibleOpacity && _trailOpacity <= MinimumVisibleOpacity) ||
                size.Width <= 3.2 || size.Height <= 3.2)
            {
                return;
            }

            var borderGeometry = CreateBorderGeometry(size, _border.CornerRadius);
            if (borderGeometry is null)
            {
                return;
            }

            // The resource must be a Color, not a brush, or the fallback is used.
            var accent = ResolveColor("ColorAccent", Color.FromRgb(0, 87, 255));
            var decorativeViolet = ResolveColor("ColorDecorativeHoverViolet", Color.FromRgb(131, 68, 255));

            // The trail is drawn first so the live glow paints over it.
            if (_trailOpacity > MinimumVisibleOpacity)
            {
                DrawRadialBorderGlow(drawingContext, borderGeometry, size, _trailPoint, _movementDirection, accent, decorativeViolet, _trailOpacity);
            }

            if (_opacity > MinimumVisibleOpacity)
            {
                DrawRadialBorderGlow(drawingContext, borderGeometry, size, _renderPoint, _movementDirection, accent, decorativeViolet, _opacity);
            }
        }

        private void StartRendering()
        {
            if (_isRendering)
            {
                return;
            }

            System.Windows.Media.CompositionTarget.Rendering += OnRendering;
            _isRendering = true;
        }

        private void StopRendering()
        {
            if (!_isRendering)
            {
                return;
            }

            System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
            _isRendering = false;
        }

        /// <summary>
        /// Runs once per rendered frame, so the speed depends on frame rate. Opacity eases toward 1
        /// at 0.18 or toward 0 at 0.055, so fading out is slower: from 1, one fade-out frame leaves
        /// 0.945. The trail decays by 6% per frame regardless.
        /// </summary>
        private void OnRendering(object? sender, EventArgs e)
        {
            var opacityTarget = _isPointerOver ? 1 : 0;
            var opacityEase = _isPointerOver ? FadeInEase : FadeOutEase;
            _opacity = Lerp(_opacity, opacityTarget, opacityEase);
            _trailOpacity = Lerp(_trailOpacity, 0, TrailFadeEase);

            if (_hasPointerPosition)
            {
                var size = AdornedElement.RenderSize;
                var longJumpDistance = Math.Max(size.Width, size.Height) * LongJumpThresholdRatio;
                var isLongJump = Distance(_renderPoint, _targetPoint) > longJumpDistance;
                var pointerEase = isLongJump ? LongJumpPointerEase : PointerEase;
                _previousRenderPoint = _renderPoint;
                _renderPoint = Lerp(_renderPoint, _targetPoint, pointerEase);

                var rawMovementDirection = _renderPoint - _previousRenderPoint;
                // Steps of 0.1 or less are ignored, which avoids normalizing a near-zero vector
                // into noise or NaN.
                if (rawMovementDirection.Length > 0.1)
                {
                    rawMovementDirection.Normalize();
                    _movementDirection = Lerp(_movementDirection, rawMovementDirection, DirectionEase);
                }
            }

            // Once fully faded, the opacities snap to zero and one last redraw clears the glow
            // before the frame hook is removed.
            if (!_isPointerOver && _opacity <= MinimumVisibleOpacity && _trailOpacity <= MinimumVisibleOpacity)
            {
                _opacity = 0;
                _trailOpacity = 0;
                InvalidateVisual();
                StopRendering();
                return;
            }

            InvalidateVisual();
        }

        private Color ResolveColor(string key, Color fallback)
        {
            return _border.TryFindResource(key) is Color color ? color : fallback;
        }

        /// <summary>
        /// The base radius is 0.34 times the larger side, clamped to 150..420. A border at least
        /// four times wider than tall uses a vertical radius of 0.68 times its height (minimum
        /// 9.6). For 400x40 this gives 150 by 27.2, and the layers shift by 16% of the smaller
        /// radius (about 4.35) along the movement direction. The violet layer trails and the accent
        /// layer leads.
        /// </summary>
        private static void DrawRadialBorderGlow(
            DrawingContext drawingContext,
            Geometry borderGeometry,
            Size size,
            Point center,
            Vector movementDirection,
            Color accent,
            Color decorativeViolet,
            double opacity)
        {
            var baseRadius = Clamp(Math.Max(size.Width, size.Height) * GlowRadiusScale, MinimumGlowRadius, MaximumGlowRadius);
            // Math.Max with 1 prevents division by zero for a zero-height border.
            var isSlimBorder = size.Width / Math.Max(size.Height, 1) >= 4;
            var slimRadiusY = isSlimBorder
                ? Math.Max(size.Height * SlimGlowVerticalScale, 9.6)
                : baseRadius;
            var radiusY = slimRadiusY;
            var directionOffset = Math.Min(baseRadius, radiusY) * DirectionOffsetScale;
            var trailingCenter = center - movementDirection * directionOffset;
            var accentCenter = center + movementDirection * directionOffset;

            DrawSingleRadialGlow(
                drawingContext,
                borderGeometry,
                trailingCenter,
                baseRadius * TrailingLayerRadiusScale,
                radiusY * TrailingLayerRadiusScale,
                decorativeViolet,
                opacity * TrailingLayerOpacityScale);

            DrawSingleRadialGlow(
                drawingContext,
                borderGeometry,
                accentCenter,
                baseRadius * AccentLayerRadiusScale,
                radiusY * AccentLayerRadiusScale,
                accent,
                opacity);
        }

        private static void DrawSingleRadialGlow(
            DrawingContext drawingContext,
            Geometry borderGeometry,
            Point center,
            double radiusX,
            double radiusY,
            Color color,
            double opacity)
        {
            // Absolute mapping puts center and radii in the adorner's own coordinates, matching
            // the pointer positions taken relative to the Border.
            var brush = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = center,
                GradientOrigin = center,
                RadiusX = radiusX,
                RadiusY = radiusY
            };

            // Full strength at the center, 62% at 0.42, and transparent at the edge. Freezing the
            // brush makes it immutable for rendering.
            brush.GradientStops.Add(new GradientStop(WithOpacity(color, opacity), 0));
            brush.GradientStops.Add(new GradientStop(WithOpacity(color, opacity * 0.62), 0.42));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 1));
            brush.Freeze();

            // Only the ring geometry is filled, so the glow never covers the Border's content.
            drawingContext.DrawGeometry(brush, null, borderGeometry);
        }

        /// <summary>
        /// The outer rectangle is inset 0.8 and the inner one 2.4, leaving a 1.6-wide ring. For
        /// 100x50, outer is (0.8, 0.8, 98.4, 48.4) and inner is (2.4, 2.4, 95.2, 45.2). Returns
        /// null if either rectangle collapses.
        /// </summary>
        private static Geometry? CreateBorderGeometry(Size size, CornerRadius cornerRadius)
        {
            var outerRect = new Rect(StrokeInset, StrokeInset, Math.Max(0, size.Width - BorderGlowThickness), Math.Max(0, size.Height - BorderGlowThickness));
            var innerInset = StrokeInset + BorderGlowThickness;
            var innerRect = new Rect(innerInset, innerInset, Math.Max(0, size.Width - innerInset * 2), Math.Max(0, size.Height - innerInset * 2));

            if (outerRect.Width <= 0 || outerRect.Height <= 0 || innerRect.Width <= 0 || innerRect.Height <= 0)
            {
                return null;
            }

            // Each corner radius is reduced by that rectangle's inset so both curves stay
            // concentric with the Border's own corners.
            var outer = CreateRoundedRectangleGeometry(outerRect, cornerRadius, StrokeInset);
            var inner = CreateRoundedRectangleGeometry(innerRect, cornerRadius, innerInset);
            var combined = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);
            combined.Freeze();
            return combined;
        }

        private static Geometry CreateRoundedRectangleGeometry(Rect rect, CornerRadius cornerRadius, double radiusInset)
        {
            // Radii are clamped to half the shorter side so opposite arcs cannot overlap, and to
            // zero when the inset exceeds the corner radius.
            var maximumRadius = Math.Min(rect.Width, rect.Height) / 2;
            var topLeft = Clamp(cornerRadius.TopLeft - radiusInset, 0, maximumRadius);
            var topRight = Clamp(cornerRadius.TopRight - radiusInset, 0, maximumRadius);
            var bottomRight = Clamp(cornerRadius.BottomRight - radiusInset, 0, maximumRadius);
            var bottomLeft = Clamp(cornerRadius.BottomLeft - radiusInset, 0, maximumRadius);

            // The path is traced clockwise, starting just after the top-left corner and ending
            // with that corner's arc.
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(rect.Left + topLeft, rect.Top), isFilled: true, isClosed: true);
                context.LineTo(new Point(rect.Right - topRight, rect.Top), isStroked: true, isSmoothJoin: false);
                AddArc(context, new Point(rect.Right - topRight, rect.Top + topRight), topRight, -90, 0);
                context.LineTo(new Point(rect.Right, rect.Bottom - bottomRight), isStroked: true, isSmoothJoin: false);
                AddArc(context, new Point(rect.Right - bottomRight, rect.Bottom - bottomRight), bottomRight, 0, 90);
                context.LineTo(new Point(rect.Left + bottomLeft, rect.Bottom), isStroked: true, isSmoothJoin: false);
                AddArc(context, new Point(rect.Left + bottomLeft, rect.Bottom - bottomLeft), bottomLeft, 90, 180);
                context.LineTo(new Point(rect.Left, rect.Top + topLeft), isStroked: true, isSmoothJoin: false);
                AddArc(context, new Point(rect.Left + topLeft, rect.Top + topLeft), topLeft, 180, 270);
            }

            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// A zero radius adds no arc, because the preceding LineTo already lands on the corner. The
        /// start angle only decides the large-arc flag, which is false for the quarter arcs used
        /// here.
        /// </summary>
        private static void AddArc(StreamGeometryContext context, Point center, double radius, double startAngleDegrees, double endAngleDegrees)
        {
            if (radius <= 0)
            {
                return;
            }

            var endAngle = endAngleDegrees * Math.PI / 180;
            var endPoint = new Point(
                center.X + Math.Cos(endAngle) * radius,
                center.Y + Math.Sin(endAngle) * radius);
            var isLargeArc = Math.Abs(endAngleDegrees - startAngleDegrees) > 180;
            context.ArcTo(endPoint, new Size(radius, radius), 0, isLargeArc, SweepDirection.Clockwise, true, false);
        }

        /// <summary>
        /// Scales the color's existing alpha by the clamped opacity, so the 1.08 trailing boost
        /// never exceeds full alpha.
        /// </summary>
        private static Color WithOpacity(Color color, double opacity)
        {
            return Color.FromArgb(
                (byte)Math.Round(color.A * Clamp(opacity, 0, 1)),
                color.R,
                color.G,
                color.B);
        }

        /// <summary>
        /// If maximum is below minimum, minimum wins instead of throwing like Math.Clamp.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            return maximum < minimum ? minimum : Math.Max(minimum, Math.Min(maximum, value));
        }

        private static double Distance(Point first, Point second)
        {
            var deltaX = first.X - second.X;
            var deltaY = first.Y - second.Y;
            return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        /// <summary>
        /// Applied once per frame with a fixed amount, this gives exponential easing toward the end
        /// value.
        /// </summary>
        private static double Lerp(double start, double end, double amount)
        {
            return start + (end - start) * amount;
        }

        private static Point Lerp(Point start, Point end, double amount)
        {
            return new Point(
                Lerp(start.X, end.X, amount),
                Lerp(start.Y, end.Y, amount));
        }

        private static Vector Lerp(Vector start, Vector end, double amount)
        {
            return new Vector(
                Lerp(start.X, end.X, amount),
                Lerp(start.Y, end.Y, amount));
        }
    }
}
