namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Placeholder account view model.
/// </summary>
public sealed class AccountViewModel
{
    /// <summary>
    /// Constant text, so the view needs no property change notification.
    /// </summary>
    public string Message => "Account management features coming soon.";
}
