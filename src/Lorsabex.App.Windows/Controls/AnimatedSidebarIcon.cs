/*
 * Draws an outline icon as separate stroked paths on a 24-unit canvas inside a uniformly
 * stretching Viewbox, and animates individual parts when IsHovered changes. Kind selects a list of
 * part definitions. BuildIcon turns each definition into a Path with its own scale, rotate and
 * translate transforms and records it in _parts, which every gesture and reset method then walks
 * by role. Hover-in starts per-role keyframe timelines: damped springs, a gear turn and a page
 * flip. Hover-out eases each transform back to rest, while unloading or disabled client-area
 * animation clears all timelines and writes rest values directly. Brush and thickness changes
 * restyle the existing paths without rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Lorsabex.App.Windows.Controls;

/// <summary>
/// Renders a crisp outline icon with part-specific Material morphs on hover.
/// </summary>
public sealed class AnimatedSidebarIcon : Viewbox
{
    /// <summary>
    /// Spring constants for SampleSpring with unit mass: natural frequency √380 ≈ 19.49 rad/s and
    /// decay rate 19 / 2 = 9.5 per second. The oscillation therefore runs at √(380 − 90.25) ≈ 17.02
    /// rad/s and is underdamped.
    /// </summary>
    internal const double SpringStiffness = 380;
    internal const double SpringDamping = 19;
    /// <summary>
    /// Length of every hover timeline (springs, gear turn and page turn); spring samples stop
    /// before it, and the last keyframe at this time lands exactly on the resting value.
    /// </summary>
    internal const int GestureDurationMilliseconds = 560;
    /// <summary>
    /// The gear gesture ends one full turn past its starting angle, and the return path rounds the
    /// angle to multiples of this value.
    /// </summary>
    internal const double GearTurnDegrees = 360;
    /// <summary>
    /// A ScaleX of -1 mirrors the turning page across the spine at x = 12; by TransformBookPageX,
    /// the right edge at x = 21 maps to 12 + 9 × -1 = 3, the left edge coordinate.
    /// </summary>
    internal const double BookPageTurnScale = -1;
    internal const double BookSpineCoordinate = 12;
    internal const double BookLeftEdgeCoordinate = 3;
    internal const double BookRightEdgeCoordinate = 21;
    /// <summary>
    /// The home body scales about y = 21, so its bottom edge stays fixed; 0.085 is both the body's
    /// peak ScaleY offset and the inner signal arcs' stretch.
    /// </summary>
    internal const double HomeBaselineCoordinate = 21;
    internal const double HomeBodyStretchAmplitude = 0.085;
    /// <summary>
    /// Signal arcs start 72 ms apart, inner first, so the ripple reaches the outer pair at 144 ms.
    /// </summary>
    internal const int SignalInnerDelayMilliseconds = 0;
    internal const int SignalMiddleDelayMilliseconds = 72;
    internal const int SignalOuterDelayMilliseconds = 144;
    private const double SpringMass = 1;
    /// <summary>
    /// Scales SampleSpring so its first peak is about 1.00, at roughly 62 ms, letting each Spring
    /// amplitude read directly as the peak offset from rest.
    /// </summary>
    private const double SpringNormalization = 2.08;
    /// <summary>
    /// Spring keyframe spacing; with no delay the samples fall at 16, 32, … 544 ms, giving 34
    /// sampled frames before the final rest frame.
    /// </summary>
    private const int SampleIntervalMilliseconds = 16;
    /// <summary>
    /// Duration of the eased return that ReturnToRest uses for every channel.
    /// </summary>
    private const int ResetDurationMilliseconds = 180;
    private readonly Canvas _canvas;
    /// <summary>
    /// Holds one entry per Canvas child, in the same order, and is rebuilt whenever the kind
    /// changes; gestures reach each part's transforms through these entries.
    /// </summary>
    private readonly List<IconPart> _parts = [];

    /// <summary>
    /// Changing the brush or stroke thickness restyles the existing paths in place, and any gesture
    /// in progress keeps running.
    /// </summary>
    public static readonly DependencyProperty BrushProperty = DependencyProperty.Register(
        nameof(Brush), typeof(Brush), typeof(AnimatedSidebarIcon),
        new PropertyMetadata(Brushes.Black, OnAppearanceChanged));

    /// <summary>
    /// A change rebuilds all parts; change callbacks do not fire for the default value, so the
    /// constructor builds the initial Home icon itself.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(HeroIconKind), typeof(AnimatedSidebarIcon),
        new PropertyMetadata(HeroIconKind.Home, OnKindChanged));

    /// <summary>
    /// Measured in the 24-unit canvas space, so the Viewbox scales the visible line width along
    /// with the icon.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(AnimatedSidebarIcon),
        new PropertyMetadata(1.5, OnAppearanceChanged));

    /// <summary>
    /// Set from outside; the control itself is not hit-testable, so it never derives hover from its
    /// own pointer events.
    /// </summary>
    public static readonly DependencyProperty IsHoveredProperty = DependencyProperty.Register(
        nameof(IsHovered), typeof(bool), typeof(AnimatedSidebarIcon),
        new PropertyMetadata(false, OnIsHoveredChanged));

    public AnimatedSidebarIcon()
    {
        // Uniform stretching keeps the 24 × 24 icon proportional at any size it is given.
        Stretch = Stretch.Uniform;
        StretchDirection = StretchDirection.Both;
        IsHitTestVisible = false;
        // The canvas matches the 24-unit coordinate space of the path data; with clipping off,
        // lifted roofs, overshooting springs and the flipped page can draw outside it.
        _canvas = new Canvas
        {
            Width = 24,
            Height = 24,
            ClipToBounds = false,
            // Keep the primitive path edges on pixel boundaries.
            SnapsToDevicePixels = true
        };
        Child = _canvas;
        // Clearing timelines on unload stops held end values from persisting when the control is
        // shown again.
        Unloaded += (_, _) => SnapToRest();
        BuildIcon();
    }

    public Brush Brush
    {
        get => (Brush)GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    public HeroIconKind Kind
    {
        get => (HeroIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public bool IsHovered
    {
        get => (bool)GetValue(IsHoveredProperty);
        set => SetValue(IsHoveredProperty, value);
    }

    /// <summary>
    /// Part count for a kind, equal to the number of paths BuildIcon creates for it.
    /// </summary>
    internal static int GetPartCount(HeroIconKind kind) => GetDefinitions(kind).Count;

    /// <summary>
    /// Returns null for parts that scale and rotate about their relative Origin; an index outside
    /// the kind's part list throws from the list indexer.
    /// </summary>
    internal static Point? GetAbsoluteTransformCenter(HeroIconKind kind, int partIndex) =>
        GetDefinitions(kind)[partIndex].AbsoluteTransformCenter;

    /// <summary>
    /// Maps a page x-coordinate through a scale about the spine; for x = 21 and scaleX = 0.06, 12 +
    /// 9 × 0.06 = 12.54, the nearly edge-on page at 225 ms into the turn.
    /// </summary>
    internal static double TransformBookPageX(double x, double scaleX) =>
        BookSpineCoordinate + (x - BookSpineCoordinate) * scaleX;

    /// <summary>
    /// Maps a body y-coordinate through a scale about the baseline; the top at y = 9.75 with scaleY
    /// = 1.085 becomes 21 − 11.25 × 1.085 ≈ 8.79, while y = 21 stays put.
    /// </summary>
    internal static double TransformHomeBodyY(double y, double scaleY) =>
        HomeBaselineCoordinate + (y - HomeBaselineCoordinate) * scaleY;

    /// <summary>
    /// Looks up the motion for the signal part at this index. Index 0 is the outer-left arc, which
    /// gives (-1.1, 0.055, 144). The dot at index 6 throws because it has no wave motion.
    /// </summary>
    internal static SignalMotionSpec GetSignalMotionSpec(int partIndex) =>
        GetSignalMotionSpec(GetDefinitions(HeroIconKind.Signal)[partIndex].Role);

    /// <summary>
    /// Unit damped sine that is zero at t = 0, peaks near 1.00 at about 62 ms, then oscillates with
    /// shrinking swings; at 0.544 s the envelope is 2.08 × e^(−5.17) ≈ 0.012.
    /// </summary>
    internal static double SampleSpring(double elapsedSeconds)
    {
        // Times at or before the start contribute no offset.
        if (elapsedSeconds <= 0)
            return 0;

        var angularFrequency = Math.Sqrt(SpringStiffness);
        var damping = SpringDamping / (2 * SpringMass);
        // Clamped at zero so that a decay rate above the natural frequency yields a zero sine
        // instead of a NaN from a negative square root.
        var damped = Math.Sqrt(Math.Max(0, angularFrequency * angularFrequency - damping * damping));
        return SpringNormalization * Math.Exp(-damping * elapsedSeconds) *
               Math.Sin(damped * elapsedSeconds);
    }

    private static void OnAppearanceChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args) =>
        ((AnimatedSidebarIcon)dependencyObject).UpdateAppearance();

    /// <summary>
    /// Rebuilding drops the old paths together with their timelines; a hovered icon immediately
    /// replays its gesture on the new parts.
    /// </summary>
    private static void OnKindChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var icon = (AnimatedSidebarIcon)dependencyObject;
        icon.BuildIcon();
        if (icon.IsHovered)
            icon.PlayHoverGesture();
    }

    private static void OnIsHoveredChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var icon = (AnimatedSidebarIcon)dependencyObject;
        // With client-area animation turned off in system settings, both hover-in and hover-out
        // jump straight to rest.
        if (!SystemParameters.ClientAreaAnimation)
        {
            icon.SnapToRest();
            return;
        }

        if ((bool)args.NewValue)
            icon.PlayHoverGesture();
        else
            icon.ReturnToRest();
    }

    /// <summary>
    /// For each definition in order, creates a transform group of scale, then rotation, then
    /// translation, so translations apply in canvas units after the part is scaled and rotated.
    /// Parts with an absolute center scale and rotate about that canvas point and get a zero
    /// RenderTransformOrigin, so no bounds-relative offset is added. Other parts use their relative
    /// Origin instead. Parts start at their resting opacity, so the turning book page begins
    /// invisible.
    /// </summary>
    private void BuildIcon()
    {
        // Both collections are cleared together so that _parts stays index-aligned with the canvas
        // children.
        _canvas.Children.Clear();
        _parts.Clear();
        foreach (var definition in GetDefinitions(Kind))
        {
            var transformCenter = definition.AbsoluteTransformCenter;
            // The pattern variable only binds the optional center; the scale and rotate transforms
            // receive the same point.
            var scale = transformCenter is { } centerX
                ? new ScaleTransform(1, 1, centerX.X, centerX.Y)
                : new ScaleTransform(1, 1);
            var rotation = transformCenter is { } centerY
                ? new RotateTransform(0, centerY.X, centerY.Y)
                : new RotateTransform();
            var translation = new TranslateTransform();
            var transform = new TransformGroup();
            transform.Children.Add(scale);
            transform.Children.Add(rotation);
            transform.Children.Add(translation);

            // Freezing makes the parsed geometry immutable; all motion goes through the
            // transforms, never through the geometry.
            var geometry = Geometry.Parse(definition.PathData);
            geometry.Freeze();

            var path = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Fill = Brushes.Transparent,
                Stroke = Brush,
                StrokeThickness = StrokeThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                RenderTransformOrigin =
                    transformCenter.HasValue ? new Point(0, 0) : definition.Origin,
                RenderTransform = transform,
                Opacity = definition.RestingOpacity,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            // Children are added in definition order, so later parts paint over earlier ones.
            _canvas.Children.Add(path);
            _parts.Add(new IconPart
            {
                Role = definition.Role,
                Path = path,
                Scale = scale,
                Rotation = rotation,
                Translation = translation,
                RestingOpacity = definition.RestingOpacity
            });
        }
    }

    /// <summary>
    /// Touches only stroke properties, so transforms and running timelines are left as they are.
    /// </summary>
    private void UpdateAppearance()
    {
        foreach (var part in _parts)
        {
            part.Path.Stroke = Brush;
            part.Path.StrokeThickness = StrokeThickness;
        }
    }

    /// <summary>
    /// Starts each part's gesture from whatever value its transforms currently show, so a re-hover
    /// during a return continues smoothly. Roles without a case (the home base, the resting book
    /// pages and the spine) stay still.
    /// </summary>
    private void PlayHoverGesture()
    {
        // An unloaded control, or one with client-area animation disabled, gets rest values
        // instead of timelines.
        if (!IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            SnapToRest();
            return;
        }

        foreach (var part in _parts)
        {
            switch (part.Role)
            {
                case PartRole.HomeRoof:
                    // The roof lifts and tilts slightly before settling.
                    Spring(part.Translation, TranslateTransform.YProperty, 0, -1.25);
                    // A negative translation moves the roof up, and a negative angle tilts it
                    // counterclockwise about its relative origin.
                    Spring(part.Rotation, RotateTransform.AngleProperty, 0, -2.5);
                    break;
                case PartRole.HomeBody:
                    // Stretch the body slightly, then return on the same spring.
                    Spring(part.Scale, ScaleTransform.ScaleYProperty, 1, HomeBodyStretchAmplitude,
                        30);
                    break;
                case PartRole.SignalOuterLeft:
                case PartRole.SignalOuterRight:
                case PartRole.SignalMiddleLeft:
                case PartRole.SignalMiddleRight:
                case PartRole.SignalInnerLeft:
                case PartRole.SignalInnerRight:
                    AnimateSignalWave(part);
                    break;
                case PartRole.SignalDot:
                    // A concentric dot can grow without changing its source geometry.
                    Spring(part.Scale, ScaleTransform.ScaleXProperty, 1, 0.16);
                    Spring(part.Scale, ScaleTransform.ScaleYProperty, 1, 0.16);
                    break;
                case PartRole.BookTurningPage:
                    TurnPageLeft(part);
                    break;
                case PartRole.CapCrown:
                    // Same lift-and-tilt shape as the home roof, with a slightly smaller lift and
                    // a larger tilt.
                    Spring(part.Translation, TranslateTransform.YProperty, 0, -1.1);
                    Spring(part.Rotation, RotateTransform.AngleProperty, 0, -3.5);
                    break;
                case PartRole.CapTassel:
                    // Roof crown and tassel keep the cap's internal relationship.
                    Spring(part.Rotation, RotateTransform.AngleProperty, 0, 10.5, 42);
                    Spring(part.Translation, TranslateTransform.YProperty, 0, 0.55, 42);
                    break;
                case PartRole.GearBody:
                    // Only the tooth body turns; the center dot remains fixed.
                    RotateOneTurn(part.Rotation);
                    break;
                case PartRole.GearCenter:
                    // The center dot swells to about 1.1 around (12, 12), 22 ms in, while the body
                    // turns.
                    Spring(part.Scale, ScaleTransform.ScaleXProperty, 1, 0.1, 22);
                    Spring(part.Scale, ScaleTransform.ScaleYProperty, 1, 0.1, 22);
                    break;
                case PartRole.PencilFrame:
                    // A negative amplitude squashes the frame to about 0.95 of its height around
                    // its relative origin, starting 24 ms in.
                    Spring(part.Scale, ScaleTransform.ScaleYProperty, 1, -0.05, 24);
                    break;
                case PartRole.PencilBody:
                    // Translate source points instead of the whole Canvas; the
                    // separate frame is intentionally never included here.
                    Spring(part.Translation, TranslateTransform.XProperty, 0, 0.85);
                    Spring(part.Translation, TranslateTransform.YProperty, 0, -0.85);
                    // The pencil moves up and to the right while tilting 4.5° counterclockwise;
                    // the detail stroke follows 48 ms later with a smaller offset.
                    Spring(part.Rotation, RotateTransform.AngleProperty, 0, -4.5);
                    break;
                case PartRole.PencilDetail:
                    Spring(part.Translation, TranslateTransform.XProperty, 0, 0.55, 48);
                    Spring(part.Translation, TranslateTransform.YProperty, 0, -0.55, 48);
                    break;
            }
        }
    }

    /// <summary>
    /// Shifts the arc sideways and stretches it horizontally on the same delay, so the two channels
    /// stay in step. Left arcs stretch about their relative origin at the right edge of their
    /// bounds. Right arcs stretch about an absolute center at their starting x, for example 18.894
    /// for the outer arc.
    /// </summary>
    private static void AnimateSignalWave(IconPart part)
    {
        var spec = GetSignalMotionSpec(part.Role);
        // Small translations and x-stretches read at sidebar size while
        // remaining scoped to this individual arc path.
        Spring(part.Translation, TranslateTransform.XProperty, 0, spec.TranslationX,
            spec.DelayMilliseconds);
        Spring(part.Scale, ScaleTransform.ScaleXProperty, 1, spec.HorizontalStretch,
            spec.DelayMilliseconds);
    }

    /// <summary>
    /// Maps each arc role to a sideways shift, a peak ScaleX offset and a delay. Left arcs shift by
    /// negative x and right arcs by positive x. Farther arcs move more but stretch less: inner ±0.9
    /// and 0.085 against outer ±1.1 and 0.055. Any other role throws.
    /// </summary>
    private static SignalMotionSpec GetSignalMotionSpec(PartRole role) =>
        role switch
        {
            // Ripple from the source center outward without changing any arc
            // opacity: source inner, middle, then outer.
            PartRole.SignalInnerLeft => new(-0.9, HomeBodyStretchAmplitude,
                SignalInnerDelayMilliseconds),
            PartRole.SignalInnerRight => new(0.9, HomeBodyStretchAmplitude,
                SignalInnerDelayMilliseconds),
            PartRole.SignalMiddleLeft => new(-1.0, 0.07, SignalMiddleDelayMilliseconds),
            PartRole.SignalMiddleRight => new(1.0, 0.07, SignalMiddleDelayMilliseconds),
            PartRole.SignalOuterLeft => new(-1.1, 0.055, SignalOuterDelayMilliseconds),
            PartRole.SignalOuterRight => new(1.1, 0.055, SignalOuterDelayMilliseconds),
            _ => throw new ArgumentOutOfRangeException(
                nameof(role),
                role,
                "Signal motion is only defined for signal arcs.")
        };

    /// <summary>
    /// Builds a keyframe turn relative to the current angle, so the gear ends exactly one turn from
    /// wherever it started and a re-hover mid-turn continues from its present position.
    /// </summary>
    private static void RotateOneTurn(RotateTransform rotation)
    {
        var current = rotation.Angle;
        // Clearing the running timeline first drops any held end value, and the captured angle
        // keeps the first keyframe continuous with what was shown.
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);

        // The turn is split into three staged movements: a quick first
        // portion, a slight overshoot, and a firm closing landing on a
        // full 360-degree turn.
        static DoubleKeyFrame StageEnd(double angle, int milliseconds, IEasingFunction easing) =>
            new EasingDoubleKeyFrame(angle, KeyTime.FromTimeSpan(
                TimeSpan.FromMilliseconds(milliseconds)), easing);

        // HoldEnd keeps the final angle, one turn ahead, until ReturnToRest or SnapToRest replaces
        // it.
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(GestureDurationMilliseconds),
            FillBehavior = FillBehavior.HoldEnd
        };
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(
            current, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Worked stages from rest: 0 → 286° by 330 ms, → 368° by 455 ms (8° past the turn), then
        // back to 360° at 560 ms with a small back-ease.
        animation.KeyFrames.Add(StageEnd(current + 286, 330, new CubicEase
        {
            EasingMode = EasingMode.EaseOut
        }));
        animation.KeyFrames.Add(StageEnd(current + 368, 455, new CubicEase
        {
            EasingMode = EasingMode.EaseOut
        }));
        animation.KeyFrames.Add(StageEnd(current + GearTurnDegrees, GestureDurationMilliseconds,
            new BackEase { Amplitude = 0.18, EasingMode = EasingMode.EaseOut }));
        rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
    }

    /// <summary>
    /// Flips a copy of the right page across the spine by animating ScaleX through near zero to -1
    /// about the absolute center (12, 12). Meanwhile its opacity rises from its resting 0, holds at
    /// 1 and fades out. Both timelines use FillBehavior.Stop and end together at 560 ms. ScaleX
    /// therefore falls back to its base value of 1 at the same moment the opacity returns to its
    /// base of 0, so the jump back is not seen.
    /// </summary>
    private static void TurnPageLeft(IconPart part)
    {
        // Captured before clearing so the new timelines start from the visible values, for example
        // midway through an interrupted return.
        var scale = part.Scale.ScaleX;
        var opacity = part.Path.Opacity;
        part.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        part.Path.BeginAnimation(OpacityProperty, null);

        // Use the spine as the physical hinge, so the visible page crosses
        // the left side like a real page while remaining on the book sheet.
        var turn = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(GestureDurationMilliseconds),
            FillBehavior = FillBehavior.Stop
        };

        turn.KeyFrames.Add(new LinearDoubleKeyFrame(
            scale, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // By 225 ms the page is nearly edge-on at the spine, at 0.06 of its width; the ease-in
        // makes it accelerate toward the hinge.
        turn.KeyFrames.Add(new EasingDoubleKeyFrame(
            0.06, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(225)),
            new CubicEase { EasingMode = EasingMode.EaseIn }));
        // The ease-out lands the mirrored page on the left side at 420 ms, where it holds until
        // the end of the gesture.
        turn.KeyFrames.Add(new EasingDoubleKeyFrame(
            BookPageTurnScale, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420)),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        turn.KeyFrames.Add(new LinearDoubleKeyFrame(
            BookPageTurnScale,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(GestureDurationMilliseconds))));

        // Show the turning page while it moves, then fade it out as it lands.
        var hide = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(GestureDurationMilliseconds),
            FillBehavior = FillBehavior.Stop
        };
        hide.KeyFrames.Add(new LinearDoubleKeyFrame(
            opacity, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Brings the page to full opacity within 48 ms, so it is visible before it starts
        // thinning.
        hide.KeyFrames.Add(new EasingDoubleKeyFrame(
            1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(48)),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        hide.KeyFrames.Add(new LinearDoubleKeyFrame(1,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(470))));
        // The fade spans the last 90 ms, after the page has already settled at -1.
        hide.KeyFrames.Add(new EasingDoubleKeyFrame(0,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(GestureDurationMilliseconds)),
            new CubicEase { EasingMode = EasingMode.EaseIn }));

        part.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, turn);
        part.Path.BeginAnimation(OpacityProperty, hide);
    }

    /// <summary>
    /// Replaces the property's timeline with keyframes sampled every 16 ms. Each sample adds two
    /// terms to the resting value: the gap from the starting value decaying as e^(−14t), and
    /// amplitude × SampleSpring(t), with t measured from the delay. Example: starting at rest 0
    /// with amplitude −1.25 and no delay, the value reaches about −1.25 near 62 ms and swings back
    /// past 0. The last keyframe at 560 ms pins it to 0, which HoldEnd then keeps.
    /// </summary>
    private static void Spring(Animatable target, DependencyProperty property, double restingValue,
        double amplitude, int delayMilliseconds = 0)
    {
        // Reads the value currently shown, animated or not, before the old timeline is removed, so
        // the first keyframe matches the screen.
        var current = (double)target.GetValue(property);
        target.BeginAnimation(property, null);

        // A sampled key-frame animation on the transform avoids mutating the
        // path geometry on every frame.
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(GestureDurationMilliseconds),
            FillBehavior = FillBehavior.HoldEnd
        };
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(
            current, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Holds the start value through the delay; the spring's own clock starts only afterwards.
        if (delayMilliseconds > 0)
        {
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(
                current, KeyTime.FromTimeSpan(
                    TimeSpan.FromMilliseconds(delayMilliseconds))));
        }
        // Samples stop before the gesture end; with a 144 ms delay, the first sample is at 160 ms
        // with t = 0.016 s and the last at 544 ms with t = 0.4 s.
        for (var milliseconds = delayMilliseconds + SampleIntervalMilliseconds;
             milliseconds < GestureDurationMilliseconds;
             milliseconds += SampleIntervalMilliseconds)
        {
            var elapsed = (milliseconds - delayMilliseconds) / 1000d;
            // A leftover offset fades fast: starting 0.6 away from rest, 0.6 × e^(−1.4) ≈ 0.15
            // remains after 100 ms.
            var cursor = (current - restingValue) * Math.Exp(-14 * elapsed);
            var value = restingValue + cursor + amplitude * SampleSpring(elapsed);
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(
                value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds))));
        }
        // Forces an exact rest value at the end, absorbing the small residual spring and decay
        // terms.
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(restingValue,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(GestureDurationMilliseconds))));
        target.BeginAnimation(property, animation);
    }

    /// <summary>
    /// Eases every channel of every part back to its rest value over 180 ms, including channels the
    /// gesture never touched; those are already at rest and are set directly.
    /// </summary>
    private void ReturnToRest()
    {
        foreach (var part in _parts)
        {
            AnimateToRest(part.Scale, ScaleTransform.ScaleXProperty, 1);
            AnimateToRest(part.Scale, ScaleTransform.ScaleYProperty, 1);
            if (part.Role == PartRole.GearBody)
                // A whole-turn angle is visually identical to rest, so the
                // gear takes the shortest path to the nearest one.
                AnimateAngleToEquivalentRest(part.Rotation);
            else
                AnimateToRest(part.Rotation, RotateTransform.AngleProperty, 0);
            AnimateToRest(part.Translation, TranslateTransform.XProperty, 0);
            AnimateToRest(part.Translation, TranslateTransform.YProperty, 0);
            // The turning page's rest opacity is 0, so an interrupted flip fades out as it unfolds
            // back to the right.
            AnimateToRest(part.Path, OpacityProperty, part.RestingOpacity);
        }
    }

    /// <summary>
    /// Returns the gear to the nearest whole turn instead of to zero, so it never spins back
    /// through a large angle. Example: left at 360° after a full gesture, it is exactly on a turn
    /// and is set to 0 at once. Interrupted at 200°, it eases forward to 360°; at 150°, it eases
    /// back to 0.
    /// </summary>
    private static void AnimateAngleToEquivalentRest(RotateTransform rotation)
    {
        var current = rotation.Angle;
        // An interrupted gesture may leave a base timeline with a hold,
        // independently of which handoff this fill-only return uses.
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        // Math.Round rounds halves to even, so exactly 180° goes back to 0 while 540° goes forward
        // to 720°.
        var nearestTurn = Math.Round(current / GearTurnDegrees) * GearTurnDegrees;
        if (Math.Abs(current - nearestTurn) < 0.001)
        {
            rotation.Angle = 0;
            return;
        }

        // Stopping at the end leaves the base angle, which this class only ever sets to 0; since
        // the target is a whole turn, the switch does not show.
        var animation = new DoubleAnimation(current, nearestTurn, TimeSpan.FromMilliseconds(ResetDurationMilliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            // Stop while its From value equals the model value so the
            // pointer layer has no visible handoff when returning to rest.
            FillBehavior = FillBehavior.Stop
        };
        rotation.BeginAnimation(RotateTransform.AngleProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Transform overload: clears the channel, then either sets a value already within 0.001 of
    /// rest exactly, or eases it to rest over 180 ms and holds there.
    /// </summary>
    private static void AnimateToRest(Animatable target, DependencyProperty property, double restingValue)
    {
        var current = (double)target.GetValue(property);
        target.BeginAnimation(property, null);

        if (Math.Abs(current - restingValue) < 0.001)
        {
            target.SetValue(property, restingValue);
            return;
        }

        var animation = new DoubleAnimation(current, restingValue, TimeSpan.FromMilliseconds(ResetDurationMilliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Applies the same steps to properties of the path element itself, which ReturnToRest uses for
    /// opacity.
    /// </summary>
    private static void AnimateToRest(UIElement target, DependencyProperty property, double restingValue)
    {
        var current = (double)target.GetValue(property);
        target.BeginAnimation(property, null);

        if (Math.Abs(current - restingValue) < 0.001)
        {
            target.SetValue(property, restingValue);
            return;
        }

        var animation = new DoubleAnimation(current, restingValue, TimeSpan.FromMilliseconds(ResetDurationMilliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Synchronous reset that removes every timeline first, because a running or held animation
    /// would otherwise override the local values written next.
    /// </summary>
    private void SnapToRest()
    {
        foreach (var part in _parts)
        {
            part.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            part.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            part.Rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            part.Translation.BeginAnimation(TranslateTransform.XProperty, null);
            part.Translation.BeginAnimation(TranslateTransform.YProperty, null);
            part.Path.BeginAnimation(OpacityProperty, null);
            part.Scale.ScaleX = 1;
            part.Scale.ScaleY = 1;
            part.Rotation.Angle = 0;
            part.Translation.X = 0;
            part.Translation.Y = 0;
            part.Path.Opacity = part.RestingOpacity;
        }
    }

    /// <summary>
    /// Keeps direct references to a part's three transforms, so gestures can animate each channel
    /// without searching the TransformGroup.
    /// </summary>
    private sealed class IconPart
    {
        public required PartRole Role { get; init; }
        public required System.Windows.Shapes.Path Path { get; init; }
        public required ScaleTransform Scale { get; init; }
        public required RotateTransform Rotation { get; init; }
        public required TranslateTransform Translation { get; init; }
        public required double RestingOpacity { get; init; }
    }

    /// <summary>
    /// Motion parameters for one signal arc: sideways shift in canvas units, peak ScaleX offset,
    /// and start delay in milliseconds.
    /// </summary>
    internal readonly record struct SignalMotionSpec(
        double TranslationX, double HorizontalStretch, int DelayMilliseconds);

    /// <summary>
    /// Builds a new definition list on each call; list order is both paint order and the index used
    /// by GetPartCount and GetAbsoluteTransformCenter. Kinds other than the six listed throw. The
    /// turning page reuses the right page's path data, with a resting opacity of 0 and the spine
    /// point (12, 12) as its center.
    /// </summary>
    private static IReadOnlyList<PartDefinition> GetDefinitions(HeroIconKind kind) => kind switch
    {
        // Source geometry stays crisp; the body transform uses a fixed
        // baseline at y=21 so the body stretches upward only.
        HeroIconKind.Home =>
        [
            new PartDefinition(PartRole.HomeRoof,
                "M2.25 12 11.204 3.045a1.125 1.125 0 011.591 0L21.75 12", new(0.5, 0.75)),
            new PartDefinition(PartRole.HomeBody,
                "M4.5 9.75v10.125c0 .621.504 1.125 1.125 1.125H9.75v-4.875c0-.621.504-1.125 1.125-1.125h2.25c.621 0 1.125.504 1.125 1.125V21h4.125c.621 0 1.125-.504 1.125-1.125V9.75",
                new(0.5, 1), AbsoluteTransformCenter: new(BookSpineCoordinate, HomeBaselineCoordinate)),
            new PartDefinition(PartRole.HomeBase,
                "M8.25 21h8.25", new(0.5, 0.5))
        ],
        // A single dot with three radiating arcs on each side.
        HeroIconKind.Signal =>
        [
            new PartDefinition(PartRole.SignalOuterLeft,
                "M5.106 18.894c-3.808-3.807-3.808-9.98 0-13.788", new(1, 0.5)),
            new PartDefinition(PartRole.SignalOuterRight,
                "M18.894 5.106c3.808 3.807 3.808 9.98 0 13.788", new(0, 0.5),
                AbsoluteTransformCenter: new(18.894, BookSpineCoordinate)),
            new PartDefinition(PartRole.SignalMiddleLeft,
                "M7.227 16.773a6.75 6.75 0 010-9.546", new(1, 0.5)),
            new PartDefinition(PartRole.SignalMiddleRight,
                "M16.773 7.227a6.75 6.75 0 010 9.546", new(0, 0.5),
                AbsoluteTransformCenter: new(16.773, BookSpineCoordinate)),
            new PartDefinition(PartRole.SignalInnerLeft,
                "M9.348 14.652a3.75 3.75 0 010-5.304", new(1, 0.5)),
            new PartDefinition(PartRole.SignalInnerRight,
                "M14.652 9.348a3.75 3.75 0 010 5.304", new(0, 0.5),
                AbsoluteTransformCenter: new(14.652, BookSpineCoordinate)),
            new PartDefinition(PartRole.SignalDot,
                "M12 12h.008v.008H12V12Zm.375 0a.375.375 0 11-.75 0 .375.375 0 01.75 0Z",
                new(0.5, 0.5), AbsoluteTransformCenter: new(BookSpineCoordinate, BookSpineCoordinate))
        ],
        // The resting pages and spine stay in place, so the book silhouette
        // stays resolvable during the gesture.
        HeroIconKind.BookOpen =>
        [
            new PartDefinition(PartRole.BookLeftPage,
                "M12 6.253C10.832 5.477 9.246 5 7.5 5S4.168 5.477 3 6.253v13C4.168 18.477 5.754 18 7.5 18s3.332.477 4.5 1.253", new(1, 0.55)),
            new PartDefinition(PartRole.BookRightPage,
                "M12 6.253C13.168 5.477 14.754 5 16.5 5s3.332.477 4.5 1.253v13C19.832 18.477 18.246 18 16.5 18s-3.332.477-4.5 1.253", new(0, 0.55)),
            new PartDefinition(PartRole.BookSpine, "M12 6.253v13", new(0.5, 0.5)),
            // The hidden turning page sweeps from the right page to the left
            // around the spine, leaving the other pages painted at all times.
            new PartDefinition(PartRole.BookTurningPage,
                "M12 6.253C13.168 5.477 14.754 5 16.5 5s3.332.477 4.5 1.253v13C19.832 18.477 18.246 18 16.5 18s-3.332.477-4.5 1.253", new(0, 0.55), 0,
                new(BookSpineCoordinate, BookSpineCoordinate))
        ],
        // The cap crown and its tassel move as separate parts.
        HeroIconKind.AcademicCap =>
        [
            new PartDefinition(PartRole.CapCrown,
                "M4.26 10.147a60.436 60.436 0 00-.491 6.347A48.627 48.627 0 0112 20.904a48.627 48.627 0 018.232-4.41 60.46 60.46 0 00-.491-6.347M4.259 10.147a50.57 50.57 0 00-2.658-.813A59.905 59.905 0 0112 3.493a59.902 59.902 0 0110.399 5.84c-.896.248-1.783.52-2.658.814M4.259 10.147A50.697 50.697 0 0112 13.489a50.702 50.702 0 017.74-3.342",
                new(0.5, 0.45)),
            new PartDefinition(PartRole.CapTassel,
                "M6.75 15a.75.75 0 100-1.5.75.75 0 000 1.5Zm0 0v-3.675A55.378 55.378 0 0112 8.443M4.993 19.993A5.981 5.981 0 006.75 15.75v-1.5",
                new(0.78, 0.15))
        ],
        // Turn the toothed body; the small center only scales.
        HeroIconKind.Cog6Tooth =>
        [
            new PartDefinition(PartRole.GearBody,
                "M9.594 3.94c.09-.542.56-.94 1.11-.94h2.593c.55 0 1.02.398 1.11.94l.213 1.281c.063.374.313.686.645.87.074.04.147.083.22.127.325.196.72.257 1.075.124l1.217-.456a1.125 1.125 0 011.37.49l1.296 2.247a1.125 1.125 0 01-.26 1.431l-1.003.827c-.293.241-.438.613-.431.992a7.723 7.723 0 010 .255c-.007.378.138.75.431.992l1.003.827c.424.35.534.955.26 1.43l-1.298 2.247a1.125 1.125 0 01-1.369.491l-1.217-.456c-.355-.133-.75-.072-1.076.124a6.47 6.47 0 01-.22.128c-.331.183-.581.495-.644.869l-.213 1.281c-.09.543-.56.94-1.11.94h-2.594c-.55 0-1.019-.398-1.11-.94l-.213-1.281c-.062-.374-.312-.686-.644-.87a6.52 6.52 0 01-.22-.127c-.325-.196-.72-.257-1.076-.124l-1.217.456a1.125 1.125 0 01-1.369-.49l-1.297-2.247a1.125 1.125 0 01.26-1.431l1.004-.827c.292-.24.437-.613.43-.991a6.932 6.932 0 010-.255c.007-.38-.138-.751-.43-.992l-1.004-.827a1.125 1.125 0 01-.26-1.43l1.297-2.247a1.125 1.125 0 011.37-.491l1.216.456c.356.133.751.072 1.076-.124.072-.044.146-.086.22-.128.332-.183.582-.495.644-.869l.214-1.28Z", new(0.5, 0.5),
                AbsoluteTransformCenter: new(BookSpineCoordinate, BookSpineCoordinate)),
            new PartDefinition(PartRole.GearCenter, "M15 12a3 3 0 11-6 0 3 3 0 016 0Z",
                new(0.5, 0.5), AbsoluteTransformCenter: new(BookSpineCoordinate, BookSpineCoordinate))
        ],
        // Keep the pencil shape, with the corner sheet as a separate frame.
        HeroIconKind.PencilSquare =>
        [
            new PartDefinition(PartRole.PencilFrame,
                "M18 14v4.75A2.25 2.25 0 0115.75 21H5.25A2.25 2.25 0 013 18.75V8.25A2.25 2.25 0 015.25 6H10",
                new(0.45, 0.65)),
            new PartDefinition(PartRole.PencilBody,
                "M16.862 4.487l1.687-1.688a1.875 1.875 0 112.652 2.652L10.582 16.07a4.5 4.5 0 01-1.897 1.13L6 18l.8-2.685a4.5 4.5 0 011.13-1.897l8.932-8.931Z",
                new(0.55, 0.5)),
            new PartDefinition(PartRole.PencilDetail,
                "M16.862 4.487 19.5 7.125", new(0.5, 0.5))
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            "Animated sidebar icons support navigation icon kinds only.")
    };

    /// <summary>
    /// Origin is a bounds-relative RenderTransformOrigin, used only when AbsoluteTransformCenter is
    /// null; an absolute center is in canvas units and goes to the scale and rotate transforms
    /// instead.
    /// </summary>
    private sealed record PartDefinition(
        PartRole Role,
        string PathData,
        Point Origin,
        double RestingOpacity = 1,
        Point? AbsoluteTransformCenter = null);

    /// <summary>
    /// Roles are matched by PlayHoverGesture and ReturnToRest; the six signal arc roles also key
    /// the motion table.
    /// </summary>
    private enum PartRole
    {
        HomeRoof,
        HomeBody,
        HomeBase,
        SignalOuterLeft,
        SignalOuterRight,
        SignalMiddleLeft,
        SignalMiddleRight,
        SignalInnerLeft,
        SignalInnerRight,
        SignalDot,
        BookLeftPage,
        BookRightPage,
        BookTurningPage,
        BookSpine,
        CapCrown,
        CapTassel,
        GearBody,
        GearCenter,
        PencilFrame,
        PencilBody,
        PencilDetail
    }
}
