/*
 * Window that, when closed, disposes its data context if it is disposable, then clears it before
 * the base close handling runs.
 */
using System;
using System.Windows;
using System.Windows.Automation;

namespace Lorsabex.App.Windows;

public partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is IDisposable disposable)
        {
            disposable.Dispose();
        }

        DataContext = null;
        base.OnClosed(e);
    }
}
