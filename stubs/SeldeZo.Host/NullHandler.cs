// Stand-in for the phone's platform handlers: a handler that draws nothing, set on the window, the
// Shell and each page shown, so that MAUI delivers alerts and navigates as on the phone.
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;

namespace SeldeZo.Host;

internal sealed class NullHandler(IMauiContext context) : IViewHandler
{
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext? MauiContext => context;
    public object? PlatformView => null;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }

    public void SetMauiContext(IMauiContext mauiContext) { }
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() { }
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>
/// The app's services, with the alert delegate added under the key that MAUI's alert manager asks
/// for: the phone's alert dialog.
/// </summary>
internal sealed class HostServices(IServiceProvider app, object alertHandler) : IServiceProvider, IKeyedServiceProvider
{
    private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        AlertKey.Equals(serviceKey) && serviceType.IsInstanceOfType(alertHandler) ? alertHandler : (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} under {serviceKey}.");
}
