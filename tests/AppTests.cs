using CommunityToolkit.Maui.Behaviors;
using GalraRix.Maui.Models;
using GalraRix.Maui.Services;
using GalraRix.Maui.Services.NavigationIntercepts;
using GalraRix.Maui.ViewModels;
using GalraRix.Maui.Views;
using GalraRix.Stubs;
using Plugin.InAppBilling;

namespace GalraRix.Maui.Tests;

/// <summary>
/// The app's jobs, from MauiProgram.CreateMauiApp() on the stand-in phone and website.
/// </summary>
public class AppTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    /// <summary>
    /// The print action discards the lines; tests read them back from Lines.
    /// </summary>
    readonly Phone _phone = new(_ => { });
    /// <summary>
    /// Set only by Start, so a test that resolves services must call Start first.
    /// </summary>
    MauiApp _app = null!;

    string Site => site.Website.Address.AbsoluteUri;

    MainPage Start()
    {
        _app = MauiProgram.CreateMauiApp();
        // Open runs the first navigation to the page's Source before returning, so Lines already
        // holds the home page's load.
        return (MainPage)_phone.Open(_app);
    }

    /// <summary>
    /// The lines the phone says while the action runs.
    /// </summary>
    List<string> Step(Action action)
    {
        // Lines only grows, so slicing from its earlier count gives exactly the action's lines, or
        // an empty list if it said nothing.
        var from = _phone.Lines.Count;
        action();
        return _phone.Lines[from..];
    }

    [Fact]
    public void StartOpensTheSiteHomeInMainPage()
    {
        var page = Start();

        Assert.Contains($"navigated {Site}", _phone.Lines);
        // The mapping appended in CreateMauiApp has replaced the stub web view's chrome client.
        Assert.IsType<CustomWebChromeClient>(((Android.Webkit.WebView)_phone.PlatformView).WebChromeClient);
        Assert.Single(page.Behaviors.OfType<StatusBarBehavior>());
    }

    [Fact]
    public void LoadingOverlayShowsWhileAPageLoadsButNotForThirdPartyHosts()
    {
        Start();

        var page = Step(() => _phone.Go(Site + "Rentals/Search"));
        // page[0] is the navigating line, so the show script must run inside the Navigating
        // handlers, before the load, and the hide script must be the last thing said.
        Assert.Equal("script raises ShowPageLoading", page[1]);
        Assert.Equal("script raises HidePageLoading", page[^1]);

        var thirdParty = Step(() => _phone.Go("https://js.stripe.com/v3"));
        Assert.DoesNotContain("script raises ShowPageLoading", thirdParty);
        Assert.Equal("script raises HidePageLoading", thirdParty[^1]);
    }

    [Fact]
    public void ExternalLinkGoesToTheSystemBrowserAndTheNextNavigationIsSwallowedOnce()
    {
        Start();
        var external = "https://maps.example.org/place";
        var next = Site + "Rentals/Search";

        // The app opens the link in the system browser and cancels it in the web view.
        var lines = Step(() => _phone.Go(external));
        Assert.Contains($"system browser opens {external}", lines);
        Assert.Equal($"cancelled {external}", lines[^1]);
        // The next navigation is cancelled with nothing else said, and only the one after it
        // loads.
        Assert.Equal([$"navigating {next}", $"cancelled {next}"], Step(() => _phone.Go(next)));
        Assert.Contains($"navigated {next}", Step(() => _phone.Go(next)));

        // This host lies outside the site, yet it loads in the web view without the system
        // browser.
        var inApp = Step(() => _phone.Go("https://app.listings-portal.example/listing/1"));
        Assert.Contains("navigated https://app.listings-portal.example/listing/1", inApp);
        Assert.DoesNotContain(inApp, line => line.StartsWith("system browser"));
    }

    [Fact]
    public void PayNowLinksAreRewrittenOnProfileAndSetupPages()
    {
        Start();

        _phone.Go(Site + "Rentals/IREProfile");
        // Scripts[^2] is the script before the last one after the profile load; it must select
        // links whose href contains paynow= and point them at the profile page's query.
        Assert.Contains("a[href*=\"paynow=\"]", _phone.Scripts[^2]);
        Assert.Contains($"anchor.href = '{Site}Rentals/IREProfile?'", _phone.Scripts[^2]);

        var setup = Site + "Rentals/Register/SetupPreferences";
        var lines = Step(() => _phone.Go(setup));
        // The setup page loads twice, and SelectSetupTier runs once, only after the last load.
        Assert.Equal(2, lines.Count(line => line == $"navigated {setup}"));
        Assert.Single(lines, line => line.Contains("IREProfile.SelectSetupTier"));
        Assert.True(lines.FindIndex(line => line.Contains("IREProfile.SelectSetupTier")) > lines.LastIndexOf($"navigated {setup}"));
    }

    [Fact]
    public void PurchaseIsBoughtAndConfirmedWithTheSite()
    {
        Start();
        var user = _phone.SignIn(site.Website.Address);
        // Pays makes the store return a purchased item with a token, and the sign-in gives the
        // session the site records the payment under.
        CrossInAppBilling.Current.Pays = true;

        var lines = Step(() => _phone.Go(Site + "Rentals/IREProfile?appPay=pro&source=mail&medium=app"));

        var payment = site.Website.Payments.Last();
        Assert.Equal(user, payment.User);
        // The payload is the appPay value plus the rest of the query after it:
        // appPay=pro&source=mail&medium=app gives pro&source=mail&medium=app.
        Assert.Equal("pro&source=mail&medium=app", payment.Payload);
        // The final page carries that payload after subscriptionType=.
        Assert.Equal($"navigated {Site}Rentals/IREProfile/CompletePaymentSuccess?subscriptionType=pro&source=mail&medium=app",
            lines.Last(line => line.StartsWith("navigated")));
    }

    [Fact]
    public void PurchaseFailuresBuyNothing()
    {
        Start();
        CrossInAppBilling.Current.Pays = false;
        var payments = site.Website.Payments.Count;
        var profile = Site + "Rentals/IREProfile";

        // This cookie names no session, so the site answers the access check with its HTML sign-in
        // form instead of JSON.
        Android.Webkit.CookieManager.Instance.SetCookie(Site, "GalraRix-Web-AuthCookie=not-a-session");
        var notSignedIn = Step(() => _phone.Go(profile + "?appPay=pro"));
        // The phone only says entries at Warning or above, so the app logged this at least as a
        // warning and still let the page load.
        Assert.Contains(notSignedIn, line => line.Contains("cookie was incorrect"));
        Assert.Contains($"navigated {profile}?appPay=pro", notSignedIn);

        _phone.SignIn(site.Website.Address);
        var unknownTier = Step(() => _phone.Go(profile + "?appPay=gold"));
        // gold matches no product, and the app logs this and lets the page load.
        Assert.Contains(unknownTier, line => line.Contains("productId null"));
        Assert.Contains($"navigated {profile}?appPay=gold", unknownTier);

        // No test buys rewards paid, so the store has none to hand back.
        var unpaid = Step(() => _phone.Go(profile + "?appPay=rewards&source=mail"));
        Assert.Contains($"cancelled {profile}?appPay=rewards&source=mail", unpaid);
        // The pending purchase has no token, so the navigation is cancelled and sent to
        // CompletePaymentFailure with the same query remainder.
        Assert.Contains($"navigated {profile}/CompletePaymentFailure?subscriptionType=rewards&source=mail", unpaid);

        // No payment is recorded in any of the three cases.
        Assert.Equal(payments, site.Website.Payments.Count);
    }

    [Fact]
    public void LocationRequestIsAnswered()
    {
        Start();

        // The permission API is the phone's and is absent here, so the app's own catch answers Denied.
        Assert.Equal($"location denied to {Site.TrimEnd('/')}", Step(_phone.Locate)[^1]);
    }

    [Fact]
    public void PullToRefreshReloadsAndStopsRefreshing()
    {
        Start();

        var lines = Step(_phone.Refresh);

        // The refresh command stops IsRefreshing before the reload's navigation runs, because the
        // phone defers that navigation until the loop is done.
        Assert.Equal(["reload", "refreshing stopped", $"navigated {Site}"], lines[..3]);
    }

    [Fact]
    public void BackGoesBackInTheWebViewElseTheDefault()
    {
        Start();
        _phone.Go(Site + "Rentals/Search");

        var back = Step(_phone.Back);
        // With two pages in history, the app goes back to the root.
        Assert.Contains("back handled by the app", back);
        Assert.Contains($"navigated {Site}", back);

        // With one page left, CanGoBack is false and the app leaves the back press to the phone.
        Assert.Equal("back not handled: the phone's default", Step(_phone.Back)[^1]);
    }

    [Fact]
    public async Task TrackingConsentIsGrantedAndWithdrawn()
    {
        var browser = Start().FindByName<WebView>("Browser");
        var tracking = _app.Services.GetRequiredService<TrackingService>();

        await tracking.GrantTrackingConsent(browser);
        // Both consent scripts must parse, and the withdrawn one differs from the granted one only
        // in its final flag.
        Assert.Contains("r=y:f=y:t=y", _phone.Scripts[^1]);
        Assert.DoesNotContain(_phone.Lines, line => line.StartsWith("script fails"));

        await tracking.WithdrawTrackingConsent(browser);
        Assert.Contains("r=y:f=y:t=n", _phone.Scripts[^1]);
    }

    [Fact]
    public void OnlyTheSignUpRedirectWithAppPayIsThePaymentsToIntercept()
    {
        Start();
        var payment = _app.Services.GetRequiredService<PaymentService>();

        // Not intercepted, the navigation hides the overlay before the page has loaded.
        var lines = Step(() => _phone.Go(Site + "Rentals/Search"));
        // A navigation that is not intercepted hides the overlay before its navigated line.
        Assert.True(lines.IndexOf("script raises HidePageLoading") < lines.IndexOf($"navigated {Site}Rentals/Search"));

        Assert.False(payment.CanIntercept(new ParsedUri(Site + "Rentals/IREProfile/SubscriptionSignUpRedirect")));
        // The redirect path is intercepted only when appPay is in its query.
        Assert.True(payment.CanIntercept(new ParsedUri(Site + "Rentals/IREProfile/SubscriptionSignUpRedirect?appPay=pro")));
    }

    [Fact]
    public void AnOwnedPurchaseIsHandedOnOnlyForItsOwnProduct()
    {
        Start();
        _phone.SignIn(site.Website.Address);
        CrossInAppBilling.Current.Pays = true;

        _phone.Go(Site + "Rentals/IREProfile?appPay=plus");
        _phone.Go(Site + "Rentals/IREProfile?appPay=ultimate");
        _phone.Go(Site + "Rentals/IREProfile?appPay=ultimate");

        var payments = site.Website.Payments.TakeLast(3).ToList();
        Assert.Equal(["plus", "ultimate", "ultimate"], payments.Select(p => p.Payload));
        // The second ultimate visit posts the same token as the first: the store keeps paid
        // purchases owned, and the app reuses the owned ultimate purchase rather than buying
        // again.
        Assert.Equal(payments[1].Token, payments[2].Token);
    }

    [Fact]
    public void GetAllCookiesListsTheWebViewsCookies()
    {
        Start();
        _phone.SignIn(site.Website.Address);
        _phone.Go(Site + "Rentals/Search");

        var cookies = _app.Services.GetRequiredService<MainViewModel>().GetAllCookies();

        // The sign-in cookie reaches the WebView's Cookies when the phone copies the web view's
        // cookies during the navigation, with the site's host as its domain.
        Assert.Contains(cookies, cookie => cookie.Name == "GalraRix-Web-AuthCookie" && cookie.Domain == site.Website.Address.Host);
    }
}
