using GalraRix.Maui.Enumerations.NavigationEnums;
using GalraRix.Maui.Models;
using GalraRix.Maui.Services.NavigationIntercepts;
using GalraRix.Maui.Services.Startup;
using GalraRix.Maui.Views;

namespace GalraRix.Maui.Services;

/// <summary>
/// Navigation service for intercepting certain navigation requests.
/// </summary>
public class NavigationService
{
    private readonly PaymentService _paymentService;
    private readonly NotificationService _notificationService;
    private readonly WebHostService _webHostService;
    private readonly LoadingScreenService _loadingScreenService;
    private readonly ILogger<WebHostService> _logger;

    /// <summary>
    /// Constructor for navigation service.
    /// </summary>
    /// <param name="paymentService"></param>
    /// <param name="notificationService"></param>
    /// <param name="webHostService"></param>
    /// <param name="loadingScreenService"></param>
    /// <param name="logger"></param>
    public NavigationService(PaymentService paymentService, NotificationService notificationService, WebHostService webHostService, LoadingScreenService loadingScreenService ,ILogger<WebHostService> logger)
    {
        _paymentService = paymentService;
        _notificationService = notificationService;
        _webHostService = webHostService;
        _loadingScreenService = loadingScreenService;
        _logger = logger;
    }

    /// <summary>
    /// Check if navigation needs to be / can be intercepted.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// <param name="page"></param>
    /// <param name="browser"></param>
    /// <returns>The intercept state of the navigation request.</returns>
    public async Task<InterceptState> TryIntercept(object sender, WebNavigatingEventArgs e, MainPage page, WebView browser)
    {
        try
        {

            ParsedUri requestUri = new(e.Url);

            // Payment is checked before notifications, so a URI both accept is reported as a
            // payment and Subscribe is not called.
            if (_paymentService.CanIntercept(requestUri))
            {
                return InterceptState.PaymentIntercepted;
            }

            if (_notificationService.CanIntercept(requestUri))
            {
                await _notificationService.Subscribe(sender, e, page, browser, requestUri);
                return InterceptState.Intercepted;
            }

            // The loading screen is hidden only when nothing intercepts; intercepted requests
            // leave it as it is.
            await _loadingScreenService.HideLoadingScreen(browser);
            return InterceptState.NotIntercepted;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to intercept request");
            return InterceptState.NotIntercepted;
        }

    }

    /// <summary>
    /// Checks if we should cancel the webview redirect. Cases where we should cancel the redirect.
    /// Example 1: The Uri is an android intent uri.
    /// Example 2: We need to open android specific app which is not in the webview. (Google pay)
    /// Example 3: Open links in another app, instead of opening in the webview.
    /// </summary>
    /// <param name="e"></param>
    /// <returns>True if we should cancel the redirect, false if not.</returns>
    public async Task<bool> ShouldCancelRedirect(object sender, WebNavigatingEventArgs e, MainPage page, WebView browser)
    {
        ParsedUri requestUri = new(e.Url);

        // Only external URIs can be cancelled; internal URIs and URLs that yield no Uri always
        // proceed.
        if (requestUri.Uri is not null && _webHostService.IsInternalUri(requestUri) is false)
        {
            //If we try to navigate to about:blank it triggers this scheme check, so don't cancel it.
            if(requestUri.Uri.ToString() == "about:blank")
            {
                return false;
            }

            // External links allowed in the app are not cancelled, so no other app is started.
            if(_webHostService.IsExternalInAppUri(requestUri))
            {
                //Don't cancel, don't start other app.
                //This opens the link in a custom tab web, which does not count those redirects as navigation requests.
                return false;
            }

            // This is a plain substring match on the whole URI, so it also matches the text
            // anywhere in a path or query.
            if (requestUri.Uri.ToString().Contains("metric.gstatic.com"))
            {
                return false;
            }


            // Every other external URI is cancelled.
            return true;
        }

        return false;
    }

}
