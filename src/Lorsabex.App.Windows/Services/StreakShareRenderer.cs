/*
 * Renders a shareable streak card as a frozen bitmap in one of six fixed logical sizes. Render
 * checks that the template and format fit together and works out an optional preview scale.
 * DrawCard then lays the card out inside a DrawingVisual under that scale, and RenderTargetBitmap
 * rasterizes the result. DrawCard places its elements at fractions of the card's width and height,
 * picking a wallpaper, landscape or portrait arrangement. DrawText and the static frozen brushes
 * are shared by every element.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorsabex.App.Windows.Services;

internal static class StreakShareRenderer
{
    /// <summary>
    /// Frozen brushes are immutable, so these static instances can be reused by every render on any
    /// thread.
    /// </summary>
    private static readonly Brush Background = FrozenBrush(243, 243, 243);
    private static readonly Brush Surface = FrozenBrush(255, 255, 255);
    private static readonly Brush Primary = FrozenBrush(26, 26, 26);
    private static readonly Brush Secondary = FrozenBrush(90, 90, 90);
    private static readonly Brush Blue = FrozenBrush(0, 87, 255);
    private static readonly Brush PaleBlue = FrozenBrush(234, 243, 255);

    /// <summary>
    /// Logical card sizes in device-independent units. Any enum value not listed throws.
    /// </summary>
    public static (int Width, int Height) Dimensions(StreakShareFormat format) => format switch
    {
        StreakShareFormat.Square => (1080, 1080),
        StreakShareFormat.Portrait => (1080, 1350),
        StreakShareFormat.Story => (1080, 1920),
        StreakShareFormat.Landscape => (1200, 630),
        StreakShareFormat.WallpaperHd => (1920, 1080),
        StreakShareFormat.WallpaperQhd => (2560, 1440),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static BitmapSource Render(
        StreakShareSnapshot snapshot,
        StreakShareTemplate template,
        StreakShareFormat format,
        bool includeStatistics,
        int? previewMaxEdge = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The TimeReclaimed title formats this value, so a missing estimate is rejected before any
        // drawing starts.
        if (template == StreakShareTemplate.TimeReclaimed && snapshot.ReclaimedMinutesThisMonth is null)
        {
            throw new ArgumentException("A time estimate is required for this template.", nameof(snapshot));
        }

        // Equality between two bools acts as exclusive-or here. The Wallpaper template needs a
        // wallpaper format, and a wallpaper format is accepted only with the Wallpaper template.
        if ((template == StreakShareTemplate.Wallpaper) != format is StreakShareFormat.WallpaperHd or StreakShareFormat.WallpaperQhd)
        {
            throw new ArgumentException("Wallpaper templates require a wallpaper format.", nameof(format));
        }

        var (width, height) = Dimensions(format);
        // The scale only ever shrinks the card. For example, Story (1080x1920) with previewMaxEdge
        // 480 gives min(1, 480/1920) = 0.25, so the bitmap is 270x480. A null or non-positive
        // value keeps full size.
        double scale = previewMaxEdge is > 0
            ? Math.Min(1d, previewMaxEdge.Value / (double)Math.Max(width, height))
            : 1d;
        int pixelWidth = (int)Math.Round(width * scale);
        int pixelHeight = (int)Math.Round(height * scale);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // DrawCard always lays out in full logical units, and this transform maps them onto
            // the smaller pixel grid. Pop balances the push before the context closes.
            dc.PushTransform(new ScaleTransform(scale, scale));
            DrawCard(dc, snapshot, template, width, height, includeStatistics);
            dc.Pop();
        }

        // At 96 DPI, one logical unit equals one pixel. Freezing lets callers use the bitmap
        // across threads.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawCard(
        DrawingContext dc,
        StreakShareSnapshot snapshot,
        StreakShareTemplate template,
        int width,
        int height,
        bool includeStatistics)
    {
        bool wallpaper = template == StreakShareTemplate.Wallpaper;
        // Wallpaper cards always take the side-by-side layout, even though their size is also
        // checked by width > height.
        bool landscape = wallpaper || width > height;
        // Square example: min(1080, 1080) * 0.065 = 70.2.
        double pad = wallpaper ? height * 0.08 : Math.Min(width, height) * 0.065;
        dc.DrawRectangle(Background, null, new Rect(0, 0, width, height));
        if (!wallpaper)
            dc.DrawRoundedRectangle(Surface, null, new Rect(pad * 0.5, pad * 0.5, width - pad, height - pad), 28, 28);

        double accentX = landscape && !wallpaper ? pad * 1.45 : pad * 1.35;
        if (wallpaper)
            accentX = width * 0.55;
        double accentY = wallpaper ? height * 0.72 : landscape ? height * 0.18 : height * 0.08;
        dc.DrawRoundedRectangle(Blue, null, new Rect(accentX, accentY, 92, 8), 4, 4);

        // Without statistics, the flame is always the "spark" tier. For example, "spark" becomes
        // the resource key "StreakSparkDisplay".
        var tierId = includeStatistics ? snapshot.TierId : "spark";
        var flame = Application.Current?.TryFindResource("Streak" + ToPascal(tierId) + "Display") as DrawingImage;
        // This is also reached when no WPF Application is running, because Current is then null.
        if (flame is null) throw new InvalidOperationException("The streak flame resource is unavailable.");

        // Portrait Square example: min(658.8, 432) = 432. It is centred at x = (1080 - 432) / 2 =
        // 324.
        double flameSize = wallpaper ? height * 0.65 : landscape ? height * 0.66 : Math.Min(width * 0.61, height * 0.40);
        double flameX = wallpaper ? width * 0.59 : landscape ? width * 0.61 : (width - flameSize) / 2;
        double flameY = wallpaper ? height * 0.08 : landscape ? height * 0.12 : height * 0.13;
        dc.DrawImage(flame, new Rect(flameX, flameY, flameSize, flameSize));

        // In portrait, text starts just below the flame. The other layouts use fixed fractions of
        // the height.
        double cursorY = wallpaper ? height * 0.74 : landscape ? height * 0.29 : flameY + flameSize + height * 0.035;
        // The portrait width mirrors the left margin on the right. For Square, accentX = 94.77, so
        // the width is about 890.5.
        double contentWidth = landscape ? width * 0.49 : width - accentX * 2;
        if (wallpaper)
        {
            contentWidth = width * 0.39;
        }

        string title = includeStatistics
            ? template switch
            {
                StreakShareTemplate.MyStreak or StreakShareTemplate.Wallpaper => $"{snapshot.StreakDays}-day streak",
                StreakShareTemplate.TimeReclaimed => $"{snapshot.ReclaimedMinutesThisMonth:N1} min",
                _ => snapshot.QualifiedDaysTitle
            }
            : "A voice-first habit";
        // Square example: min(88, 88.56) = 88.
        double titleSize = wallpaper ? 78 : landscape ? 67 : Math.Min(88, width * 0.082);
        DrawText(dc, title, accentX, cursorY, contentWidth, titleSize, Primary, FontWeights.SemiBold);

        string subtitle = includeStatistics
            ? template switch
            {
                StreakShareTemplate.MyStreak or StreakShareTemplate.Wallpaper => snapshot.IsCurrentStreak
                    ? snapshot.TierName + " · Current " + (snapshot.IsWorkday ? "workday" : "daily") + " streak"
                    : snapshot.TierName + " · Best recorded streak",
                StreakShareTemplate.TimeReclaimed => "Estimated time reclaimed · " + snapshot.MonthLabel,
                _ => "Recorded qualifying days · " + snapshot.MonthLabel
            }
            : "Made with Lorsabex";
        // The subtitle sits 1.42 title heights below the title's top.
        DrawText(dc, subtitle, accentX, cursorY + titleSize * 1.42, contentWidth, wallpaper ? 27 : (landscape ? 25 : 29),
            Secondary, FontWeights.Normal);

        if (template == StreakShareTemplate.MonthlyRecap && includeStatistics)
        {
            double dotsY = cursorY + titleSize * 2.50;
            // Square example: min(56, 890.5 / 9 ≈ 98.9) = 56. Each dot is then spaced 68 units
            // from the next.
            double dotSize = Math.Min(56, contentWidth / 9);
            // One dot is drawn per entry, whatever the count, although the caption below says
            // seven days.
            for (int i = 0; i < snapshot.RecentQualifiedDays.Count; i++)
            {
                bool active = snapshot.RecentQualifiedDays[i];
                dc.DrawRoundedRectangle(active ? Blue : PaleBlue, null,
                    new Rect(accentX + i * (dotSize + 12), dotsY, dotSize, dotSize), 10, 10);
                // Filled dots get a small white centre so active days stand out beyond colour
                // alone.
                if (active)
                    dc.DrawEllipse(Surface, null,
                        new Point(accentX + i * (dotSize + 12) + dotSize / 2, dotsY + dotSize / 2), 6, 6);
            }
            DrawText(dc, snapshot.IsWorkday ? "Last 7 calendar days · dots mark active workdays" : "Last 7 calendar days · dots mark qualified days",
                accentX, dotsY + dotSize + 12, contentWidth, 20, Secondary, FontWeights.Normal);
            string loggedStreakDescription = snapshot.IsCurrentStreak
                ? $"{snapshot.StreakDays}-day {(snapshot.IsWorkday ? "workday" : "daily")} streak"
                : $"{snapshot.StreakDays}-day best recorded streak";
            // The reclaimed-time part is added only when an estimate exists. Otherwise the line
            // shows the streak alone.
            string reclaimedDescription = snapshot.ReclaimedMinutesThisMonth is { } reclaimed
                ? $" · {reclaimed:N1} min estimated time reclaimed"
                : string.Empty;
            DrawText(dc, loggedStreakDescription + reclaimedDescription, accentX,
                dotsY + dotSize + 43, contentWidth, 20, Secondary, FontWeights.Normal);
        }
        if (template == StreakShareTemplate.TimeReclaimed && includeStatistics)
        {
            DrawText(dc, "Based on a 190-character-per-minute typing estimate. Editing time is not measured.",
                accentX, cursorY + titleSize * 2.55, contentWidth, 19, Secondary, FontWeights.Normal);
        }

        // Only cards taller than 1.5 times their width, such as Story (1920 > 1620), pin the
        // footer at 84% of the height. Portrait (1350) instead uses height - pad * 1.22.
        double footerY = wallpaper ? height * 0.92 : (height > width * 1.5 ? height * 0.84 : height - pad * 1.22);
        dc.DrawRoundedRectangle(Blue, null, new Rect(accentX, footerY - 2, 7, 30), 3, 3);
        DrawText(dc, "Lorsabex", accentX + 20, footerY - 2, contentWidth - 20, 22, Primary, FontWeights.SemiBold);
    }

    private static void DrawText(DrawingContext dc, string value, double x, double y, double maxWidth, double size, Brush brush, FontWeight weight)
    {
        // Text uses the current culture, like the N1 number formatting in the titles.
        var text = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable, Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, brush, 1d)
        {
            // Text wraps at the column width, up to three lines, and the last line ends with an
            // ellipsis. The Math.Max call keeps the width at least 1, so a non-positive width is
            // never passed to MaxTextWidth.
            MaxTextWidth = Math.Max(1, maxWidth),
            MaxLineCount = 3,
            Trimming = TextTrimming.CharacterEllipsis
        };
        dc.DrawText(text, new Point(x, y));
    }

    /// <summary>
    /// Only the first character is upper-cased, so the value must be non-empty. An empty string
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static string ToPascal(string value) => char.ToUpperInvariant(value[0]) + value[1..];

    private static SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
