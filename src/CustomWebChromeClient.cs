/*
 * Connects a web page's geolocation request in an Android MAUI WebView to the app's location
 * permission flow. When the page asks for location, the prompt handler checks or requests the
 * when-in-use permission and answers the WebView callback with the result. Errors are logged with
 * a logger from the handler's services, or from a fresh factory when no context exists.
 */
using Android.Webkit;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Devices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;

public class CustomWebChromeClient : MauiWebChromeClient
{
    private readonly IWebViewHandler _handler;

    public CustomWebChromeClient(IWebViewHandler handler) : base(handler)
    {
        _handler = handler;
    }


    public async Task<PermissionStatus> CheckAndRequestLocationPermission()
    {
        try
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
                return status;

            // Only a Denied status shows the explanatory alert, and choosing Deny returns Denied
            // without a system request; any other non-granted status goes straight to the request.
            if (status == PermissionStatus.Denied && !await Application.Current.MainPage.DisplayAlert("Location Permission", "GalraRix uses location data to determine the suburb closest to you to allow us to show properties in your area.", "Accept", "Deny"))
                return status;

            Permissions.ShouldShowRationale<Permissions.LocationWhenInUse>();

            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

            return status;
        }
        catch (Exception ex)
        {
            this.GetLogger().LogError(ex, "Failed to get permission from user");

            // Any exception counts as Denied, so callers always receive a status.
            return PermissionStatus.Denied;
        }
    }

    /// <summary>
    /// Being async void, this returns to the WebView before the permission flow finishes, so the
    /// callback runs later and exceptions must be caught here.
    /// </summary>
    public override async void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback)
    {
        try
        {
            PermissionStatus status = await CheckAndRequestLocationPermission();

            base.OnGeolocationPermissionsShowPrompt(origin, callback);

            if (callback is null)
                throw new ArgumentNullException(nameof(callback));

            // Passing false for retain keeps the WebView from remembering the answer, so later
            // requests prompt this flow again.
            callback.Invoke(origin, status == PermissionStatus.Granted, false);
        }
        catch (Exception ex)
        {
            this.GetLogger().LogError(ex, "Failed to invoke geolocation permission");
        }
    }

    ILogger<WebChromeClient> GetLogger()
    {
        var mauiContext = _handler.MauiContext;

        if (mauiContext is not null)
        {
            return mauiContext.Services.GetRequiredService<ILogger<WebChromeClient>>();
        }
        else
        {
            // No providers are added, so this fallback logger has no output.
            var loggerFactory = LoggerFactory.Create(builder =>
            {

            });

            return loggerFactory.CreateLogger<WebChromeClient>();
        }
    }
}
