/*
 * MainPage shows the view model's Url in the Browser web view and steers its navigation.
 * Navigating sorts each request: it cancels the one right after a link is opened externally, sends
 * profile or setup-preferences URLs with "appPay" to the payment service, opens redirects
 * externally when NavigationService says to, or lets NavigationService intercept. Navigated
 * reloads the setup-preferences page once, calls the payment service's override methods on profile
 * and setup-preferences pages, then hides the loading screen that Navigating showed. Two boolean
 * flags carry state between the two handlers.
 */
using System.Net.Http.Headers;
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Extensions.Logging;
using GalraRix.Maui.Enumerations;
using GalraRix.Maui.Models;
using GalraRix.Maui.Services;
using GalraRix.Maui.Services.NavigationIntercepts;
using GalraRix.Maui.Services.Startup;
using GalraRix.Maui.ViewModels;

namespace GalraRix.Maui.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Set once Launcher has opened a redirect; the next Navigating event is then cancelled and the
    /// flag cleared.
    /// </summary>
    bool _isExternalNavigation = false;
    bool _hasRefreshedTargetUrlForPrefSetup = false; // Tracks whether the SetupPreferences page has been reloaded once
    
    public readonly string HostUrl;

    private readonly LoadingScreenService _loadingScreenService;
    private readonly NavigationService _navigationService;
    private readonly PaymentService _paymentService;
    
    private readonly ILogger<WebHostService> _logger;
    
    private readonly WebHostService _webHostService;

    public MainPage(MainViewModel viewModel, LoadingScreenService loadingScreenService,
        NavigationService navigationService, PaymentService paymentService,
        ILogger<WebHostService> logger,
        WebHostService webHostService)
    {
        InitializeComponent();

        BindingContext = viewModel;

        // Read once here, so later changes to the view model's Url do not update HostUrl.
        HostUrl = viewModel.Url;

        _loadingScreenService = loadingScreenService;
        _navigationService = navigationService;
        _paymentService = paymentService;
        
        _logger = logger;

        _webHostService = webHostService;
    }
    
    public void UpdateUrl(string url)
    {
        Browser.Source = url;
    }

    /// <summary>
    /// Steps back through the web view's history first and leaves the page only when there is none.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (Browser.CanGoBack)
        {
            Browser.GoBack();
            return true;
        }

        return base.OnBackButtonPressed();
    }

    async void Browser_Navigated(object sender, WebNavigatedEventArgs e)
    {
        try
        {
            var isProfilePage = IsProfilePage(e.Url);
            var isSetupPreferencesPage = IsSetupPreferencesPage(e.Url);

            // On the first arrival at setup preferences the same URL is loaded again and the
            // handler returns early. The overrides and the hiding of the loading screen then run
            // only on the reloaded page, when this flag is already true.
            if (!_hasRefreshedTargetUrlForPrefSetup && isSetupPreferencesPage)
            {
                _hasRefreshedTargetUrlForPrefSetup = true;

                Browser.Source = e.Url;
                return;
            }

            if (isProfilePage || isSetupPreferencesPage)
            {
                if (isProfilePage)
                {
                    await _paymentService.OverridePayNowAsync(new Uri(e.Url), Browser);
                }
                else if (isSetupPreferencesPage)
                {
                    await _paymentService.OverrideCompleteSetupAsync(new Uri(e.Url), Browser);
                }
            }

            await _loadingScreenService.HideLoadingScreen(Browser);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to inject form interception JS");
        }
    }

    async void Browser_Navigating(object sender, WebNavigatingEventArgs e)
    {
        if (_isExternalNavigation)
        {
            e.Cancel = true;
            _isExternalNavigation = false; // Reset the flag
            return;
        }

        var uri = new ParsedUri(e.Url);

        var isExternalNavigationInApp = _webHostService.IsExternalThirdPartyInAppUri(uri);

        // Navigations to setup preferences, external in-app URIs and about:blank keep the flag
        // set, so the reload does not repeat. Any other page clears it, so the next visit to setup
        // preferences reloads once again.
        if (_hasRefreshedTargetUrlForPrefSetup && !IsSetupPreferencesPage(e.Url) &&
            !isExternalNavigationInApp && e.Url !=
            "about:blank")
        {
            _hasRefreshedTargetUrlForPrefSetup = false;
        }

        // This is a plain substring test on the query, so "?appPay=1" matches. HandlePaymentAsync
        // hides the loading screen in its finally block.
        if ((IsProfilePage(e.Url) || IsSetupPreferencesPage(e.Url)) && new Uri(e.Url).Query.Contains("appPay"))
        {
            await _loadingScreenService.ShowLoadingScreen(Browser);

            await HandlePaymentAsync(sender, e);
            return;
        }

        if (!isExternalNavigationInApp)
        {
            await _loadingScreenService.ShowLoadingScreen(Browser);
        }
        
        
        var redirectIntercepted = false;
        // Once the redirect is opened outside the app, the flag makes the next Navigating event in
        // this web view get cancelled.
        if (await _navigationService.ShouldCancelRedirect(sender, e, this, Browser))
        {
            e.Cancel = true;
            _isExternalNavigation = true; // Set the flag to indicate external navigation
            
            await Launcher.OpenAsync(e.Url);
            redirectIntercepted = true;
        }

        if (!redirectIntercepted)
        {
            switch (await _navigationService.TryIntercept(sender, e, this, Browser))
            {
                case NavigationEnums.InterceptState.Intercepted:
                    // The navigation is cancelled here, so the loading screen shown above is
                    // hidden directly.
                    e.Cancel = true;
                    await _loadingScreenService.HideLoadingScreen(Browser);
                    break;
                case NavigationEnums.InterceptState.NotIntercepted:
                    break;
                case NavigationEnums.InterceptState.PaymentIntercepted:
                    break;
            }
        }
    }

    async Task HandlePaymentAsync(object sender, WebNavigatingEventArgs e)
    {
        try
        {
            var parsedUri = new ParsedUri(e.Url);
            await _paymentService.PurchaseAndUpgradeIreProfile(sender, e, this, Browser, parsedUri);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandlePaymentAsync - Error has occured");
        }
        finally
        {
            // This runs whether the purchase succeeds or throws, so the loading screen shown
            // before the call is always removed.
            await _loadingScreenService.HideLoadingScreen(Browser);
        }
    }

    /// <summary>
    /// Case-sensitive substring match on the path, so "/Rentals/IREProfile/Edit" also counts. The
    /// Uri constructor throws on a relative or malformed string.
    /// </summary>
    bool IsProfilePage(string url)
    {
        var uri = new Uri(url);
        return uri.AbsolutePath.Contains("/Rentals/IREProfile");
    }

    bool IsSetupPreferencesPage(string url)
    {
        var uri = new Uri(url);
        return uri.AbsolutePath.Contains("/Rentals/Register/SetupPreferences");
    }
}
