/*
 * Wraps a view-model trend badge in a user control that collapses itself whenever Badge is null
 * and shows itself when a badge is assigned.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorsabex.App.Windows.Controls;

public partial class KpiTrendBadge : UserControl
{
    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(
            nameof(Badge),
            typeof(ViewModels.KpiTrendBadge),
            typeof(KpiTrendBadge),
            new PropertyMetadata(null, OnBadgeChanged));

    public KpiTrendBadge()
    {
        InitializeComponent();
    }

    public ViewModels.KpiTrendBadge? Badge
    {
        get => (ViewModels.KpiTrendBadge?)GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    /// <summary>
    /// This runs only when Badge changes, so before any assignment the visibility comes from the
    /// control's own default or markup.
    /// </summary>
    private static void OnBadgeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        ((KpiTrendBadge)dependencyObject).Visibility =
            args.NewValue is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
