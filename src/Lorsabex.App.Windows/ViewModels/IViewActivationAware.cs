namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// Optional hooks for view models: asynchronous activation and synchronous deactivation.
/// </summary>
public interface IViewActivationAware
{
    Task ActivateAsync();
}

public interface IViewDeactivationAware
{
    void Deactivate();
}
