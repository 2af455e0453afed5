using GalraRix.Maui.Models;
using GalraRix.Maui.Services.Startup;
using GalraRix.Maui.Views;

namespace GalraRix.Maui.Services;

/// <summary>
/// This interceptor never matches at present, so NavigationService never calls Subscribe.
/// </summary>
public class NotificationService : BaseInterceptService
{
    /// <inheritdoc/>
    public override bool CanIntercept(ParsedUri requestUri)
    {
        return false;
    }

    /// <summary>
    /// This will receive our notification subscription to pass on to security api.
    /// So it can send notifications over websocket.
    /// </summary>
    public Task<bool> Subscribe(object sender, WebNavigatingEventArgs e, MainPage page, WebView browser, ParsedUri requestUri)
    {
        return Task.FromResult(false);
    }
}
