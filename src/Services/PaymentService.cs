/*
 * Turns a subscription tier chosen in the web page shown in the app's WebView into a native in-app
 * store purchase, then reports that purchase to the web backend. CanIntercept selects sign-up
 * redirect URLs that carry an appPay value. PurchaseAndUpgradeIreProfile then maps that value to a
 * store product id and confirms the web session by posting to AccessCheck with the auth cookie
 * copied from the WebView. It buys through CreatePurchase and PurchaseProduct, posts the purchase
 * token to the backend, and points the WebView at a success or failure page. page.IsBusy is the
 * shared flag that blocks a second purchase while one runs. OverridePayNowAsync and
 * OverrideCompleteSetupAsync inject scripts that rename paynow query parameters to appPay in page
 * links.
 */
using Microsoft.Extensions.Logging;
using Plugin.InAppBilling;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalraRix.Maui.Enumerations;
using GalraRix.Maui.Models;
using GalraRix.Maui.Models.ApiEntities;
using GalraRix.Maui.Platforms.Android;
using GalraRix.Maui.Services.Startup;
using GalraRix.Maui.Views;

namespace GalraRix.Maui.Services;

public class PaymentService : BaseInterceptService
{
    /// <summary>
    /// Query parameter whose value selects the product, for example appPay=pro; the injected
    /// scripts produce it by renaming paynow.
    /// </summary>
    private const string payNowQueryParameterName = "appPay";
    private const string trackingSourceQueryParameterName = "source";
    private const string trackingMediumQueryParameterName = "medium";
    private const string trackingForQueryParameterName = "for";
    private const string paymentErrorQueryParameters = "?type=subscribed&highlight=free";
    /// <summary>
    /// Cookie read from the WebView and replayed on the backend calls, so those calls run under the
    /// user's signed-in web session.
    /// </summary>
    private const string galraRixWebCookie = "GalraRix-Web-AuthCookie";
    /// <summary>
    /// Path segment under Rentals/IREProfile that receives the purchase token.
    /// </summary>
    private const string paymentSuccessPath = "GoogleCompletePayment";

    readonly WebHostService _webHostService;
    readonly ILogger<PaymentService> _logger;


    public PaymentService(WebHostService webHostService, ILogger<PaymentService> logger)
    {

        _webHostService = webHostService;
        _logger = logger;
    }

    /// <summary>
    /// Only the subscription sign-up redirect path is intercepted, and only when it carries an
    /// "appPay" value.
    /// </summary>
    public override bool CanIntercept(ParsedUri requestUri)
    {

        // string.Contains is ordinal and case-sensitive, and the fragment may appear anywhere in
        // the path.
        if (!requestUri.Uri.AbsolutePath.Contains("IREProfile/SubscriptionSignUpRedirect"))
            return false;

        if (requestUri.QueryParameters[payNowQueryParameterName] == null)
            return false;

        return true;

    }

    /// <summary>
    /// Returns true only when both the store purchase and the backend POST succeed. Checks that
    /// fail before IsBusy is set return false without cancelling the navigation, so the web page
    /// continues its own flow. Later failures load CompletePaymentFailure in the WebView. Any
    /// exception is logged and becomes false.
    /// </summary>
    public async Task<bool> PurchaseAndUpgradeIreProfile(object? sender, WebNavigatingEventArgs e, MainPage page, WebView browser, ParsedUri requestUri)
    {
        try
        {
            // IsBusy is set further down once a purchase starts, so a second tap during a purchase
            // is ignored here.
            if (page.IsBusy)
                return false;

            var payNow = requestUri.QueryParameters[payNowQueryParameterName] ?? string.Empty;
            // For example appPay=Pro gives "ire.galrarix.pro"; an unrecognised value gives an
            // empty id and the check below ends the call.
            var productId = GetProductIdFromPayNow(payNow);

            var webUri = _webHostService.GetGalraRixUri().AbsoluteUri;

            if (productId == string.Empty)
            {
                _logger.LogError("Purchase appeared to have failed - productId null");
                return false;
            }

            if (requestUri.Uri == null)
            {
                _logger.LogError("Purchase appeared to have failed - requestUri null");
                return false;
            }

            StringContent request = null;

            // The cookie is looked up for the URL being navigated to, which comes from the
            // WebView's own cookie store.
            var cookieValue = WebViewCookieHelper.GetCookie(e.Url, galraRixWebCookie);

            if (string.IsNullOrEmpty(cookieValue))
            {
                _logger.LogError("PurchaseAndUpgradeIreProfile - could not find auth cookie");
                return false;
            }

            const string accessCheck = "AccessCheck";

            var redirectRoute = webUri + "Rentals/IREProfile";

            // The body is the JSON string literal "AccessCheck", including its quotes.
            request = new StringContent(JsonSerializer.Serialize(accessCheck), Encoding.UTF8, "application/json");

            var cookieContainer = new CookieContainer();
            // The cookie is scoped to the web host URI, so the handler sends it only to that host;
            // both HttpClients below share this container.
            cookieContainer.Add(new Uri(_webHostService.GetGalraRixUri().AbsoluteUri ?? ""), new Cookie(galraRixWebCookie, cookieValue ?? ""));
            var httpClient = new HttpClient(new HttpClientHandler { CookieContainer = cookieContainer, UseCookies = true });

            var accessCheckResponse = await httpClient.PostAsync(redirectRoute + "/AccessCheck", request);

            var accessCheckResponseJson = await accessCheckResponse.Content.ReadAsStringAsync();

            Guid userId = Guid.Empty;

            // if they are not logged in, we get a peaceful return of HTML.
            if (accessCheckResponseJson.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _logger.LogError("PurchaseAndUpgradeIreProfile - AccessResponse returned redirect page - cookie was incorrect");
                return false;
            }

            // Malformed JSON throws here and is handled by the outer catch, which returns false.
            var accessCheckResponseObj = JsonSerializer.Deserialize<APIAccessResponse>(accessCheckResponseJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (accessCheckResponseObj == null || accessCheckResponseObj.Status != "Success")
            {
                _logger.LogError("PurchaseAndUpgradeIreProfile - AccessResponse returned null or not OK");
                return false;
            }

            _logger.LogInformation("PurchaseAndUpgradeIreProfile - Has Access", accessCheckResponseObj.Message);


            // we can assume that some business rules are done.
            Guid.TryParse(accessCheckResponseObj.Message, out userId);

            // The access response's Message must hold the user's GUID; if TryParse fails, userId
            // stays Guid.Empty and the call stops here.
            if (userId == Guid.Empty)
            {

                _logger.LogError("PurchaseAndUpgradeIreProfile - UserID was not parsed correctly from AccessResponse");
                return false;
            }

            var trackingParameters = GetTrackingParameters(requestUri);

            // For example payNow "pro" with source=app gives "pro&source=app". This string is the
            // payload sent to the backend and is also appended after "?subscriptionType=" in the
            // result URL, where the tracking pairs become query parameters of their own.
            var subscriptionType = payNow + trackingParameters;

            // The navigation is cancelled only after every precondition passes; the success and
            // failure paths below load a result page in its place and clear IsBusy.
            page.IsBusy = true;
            e.Cancel = true;
            // Null covers a failed connection, a product missing from the store, a thrown store
            // error and any state other than Purchased.
            var purchase = await CreatePurchase(productId);

            if (purchase == null)
            {
                _logger.LogError("Purchase appeared to have failed - purchase returned null");

                await SetFailureSource(redirectRoute, browser, page, subscriptionType);
                return false;
            }

            // Null only when the purchase has no token.
            var googlePaymentExchangeRequest = SetupGoogleRequest(purchase, subscriptionType);

            if (googlePaymentExchangeRequest == null)
            {

                _logger.LogError("PurchaseAndUpgradeIreProfile - Request returned null");

                await SetFailureSource(redirectRoute, browser, page, subscriptionType);
                return false;
            }


            request = new StringContent(JsonSerializer.Serialize(googlePaymentExchangeRequest), Encoding.UTF8, "application/json");

            var paymentHttpClient = new HttpClient(new HttpClientHandler { CookieContainer = cookieContainer, UseCookies = true });

            // Posts the token and payload to ".../Rentals/IREProfile/GoogleCompletePayment"; any
            // non-2xx status counts as a rejection.
            var googlePaymentResponse = await paymentHttpClient.PostAsync(redirectRoute + "/" + paymentSuccessPath, request);

            if (!googlePaymentResponse.IsSuccessStatusCode)
            {
                _logger.LogError("Backend rejected payment");

                await SetFailureSource(redirectRoute, browser, page, subscriptionType);
                return false;
            }

            await SetSuccessSource(redirectRoute, browser, page, subscriptionType);

            // purchase is known to be non-null here, so this returns true.
            return (purchase != null);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PurchaseAndUpgradeIreProfile - An error has occured");

            return false;
        }

    }

    /// <summary>
    /// For example "pro&amp;source=app" yields
    /// ".../Rentals/IREProfile/CompletePaymentFailure?subscriptionType=pro&amp;source=app".
    /// </summary>
    private Task SetFailureSource(string redirectRoute, WebView browser, MainPage page, string subscriptionType)
    {
        var redirectUrl = redirectRoute + "/CompletePaymentFailure" + "?subscriptionType=" + subscriptionType;

        return SetResultSource(redirectUrl, browser, page);
    }

    private Task SetSuccessSource(string redirectRoute, WebView browser, MainPage page, string subscriptionType)
    {
        var redirectUrl = redirectRoute + "/CompletePaymentSuccess" + "?subscriptionType=" + subscriptionType;
        return SetResultSource(redirectUrl, browser, page);
    }

    /// <summary>
    /// Assigning Source starts the WebView navigation; the method contains no await, so it finishes
    /// synchronously and clears IsBusy straight away.
    /// </summary>
    private async Task SetResultSource(string redirectUrl, WebView browser, MainPage page)
    {
        browser.Source = new UrlWebViewSource
        {
            Url = redirectUrl
        };


        page.IsBusy = false;
    }

    /// <summary>
    /// Payload carries the tier plus tracking string, so the backend learns what was bought and
    /// where the purchase came from.
    /// </summary>
    private GooglePaymentRequest? SetupGoogleRequest(InAppBillingPurchase purchase, string subscriptionType)
    {
        if (purchase == null || string.IsNullOrEmpty(purchase.PurchaseToken))
        {
            _logger.LogWarning("Google purchase is invalid or missing token.");
            return null;
        }
        return new GooglePaymentRequest
        {
            Token = purchase.PurchaseToken,
            Payload = subscriptionType
        };

    }

    /// <summary>
    /// Appends source, medium and for in that fixed order, each only when present. For example, a
    /// URL with only medium=email gives "&amp;medium=email", and a URL with none of them gives "".
    /// </summary>
    private string GetTrackingParameters(ParsedUri requestUri)
    {
        var builder = new StringBuilder();

        if (requestUri.QueryParameters[trackingSourceQueryParameterName] != null)
            builder.Append($"&{trackingSourceQueryParameterName}={requestUri.QueryParameters[trackingSourceQueryParameterName]}");

        if (requestUri.QueryParameters[trackingMediumQueryParameterName] != null)
            builder.Append($"&{trackingMediumQueryParameterName}={requestUri.QueryParameters[trackingMediumQueryParameterName]}");

        if (requestUri.QueryParameters[trackingForQueryParameterName] != null)
            builder.Append($"&{trackingForQueryParameterName}={requestUri.QueryParameters[trackingForQueryParameterName]}");

        return builder.ToString();
    }
    private string GetProductIdFromPayNow(string payNow)
    {
        // An unmatched value returns this empty string, which the caller treats as failure.
        string productId = string.Empty;

        // Matching ignores case. For example, "Pro" and "PRO" both give "ire.galrarix.pro".
        switch (payNow.ToLower())
        {
            case "rewards":
                productId = "ire.galrarix.rewards";
                break;
            case "plus":
                productId = "ire.galrarix.plus";
                break;
            case "pro":
                productId = "ire.galrarix.pro";
                break;
            case "ultimate":
                productId = "ire.galrarix.ultimate";
                break;
        }

        return productId;

    }


    /// <summary>
    /// Connects to the store, confirms the product exists, buys it through PurchaseProduct and
    /// keeps the result only if it is Purchased. Exceptions thrown inside the try, including the
    /// ones thrown here on purpose, are logged and leave purchase null. The finally block
    /// disconnects on every path.
    /// </summary>
    private async Task<InAppBillingPurchase?> CreatePurchase(string productId)
    {

        if (string.IsNullOrEmpty(productId))
            return null;

        var billing = CrossInAppBilling.Current;


        InAppBillingPurchase? purchase = null;

        try
        {

            var connected = await billing.ConnectAsync(true);

            if (!connected)
            {
                _logger.LogError("Failed to connect to billing");
                throw new ApplicationException("Failed to connect");
            }



            var productIds = new[] { productId };
            // The product is queried as an InAppPurchase item, which matches the item type used by
            // GetPurchasesAsync and PurchaseAsync in PurchaseProduct.
            var products = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);

            if (products == null || products.Count() == 0)
            {
                _logger.LogError("No products were found for this application");
                throw new ApplicationException("No products were found for this application");
            }

            purchase = await PurchaseProduct(productIds);

            if (purchase == null)
            {

                _logger.LogError("purchase was not returned");
                throw new ApplicationException("Purchase was not returned");
            }

            // A purchase in a pending or any other non-Purchased state is dropped, so the caller
            // sees it as a failure.
            if (purchase?.State != PurchaseState.Purchased)
            {
                _logger.LogError("Purchase was not in 'Purchased' state. State: {State}", purchase?.State);
                purchase = null;
            }


        }
        catch (InAppBillingPurchaseException ex)
        {
            _logger.LogError(ex, "Error occured in app billing");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error has occured");
        }
        finally
        {
            await billing.DisconnectAsync();
        }

        return purchase;
    }

    /// <summary>
    /// Returns the first owned purchase of the first product id if it is not yet consumed,
    /// otherwise null; only the first match is examined, unlike PurchaseProduct, which scans every
    /// match.
    /// </summary>
    private async Task<InAppBillingPurchase> CheckPendingPurchases(params string[] productIds)
    {
        var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
        var productId = productIds.FirstOrDefault() ?? string.Empty;

        if (purchases != null && purchases.Any(p => p.ProductId == productId))
        {


            var purchase = purchases.FirstOrDefault(p => p.ProductId == productId);

            if (purchase != null && purchase.ConsumptionState == ConsumptionState.NoYetConsumed)
            {
                return purchase;
            }


        }

        return null;
    }

    /// <summary>
    /// Only the first product id is used. It returns an owned unconsumed purchase if one exists,
    /// otherwise the result of a new store purchase, or null after a logged error.
    /// </summary>
    private async Task<InAppBillingPurchase> PurchaseProduct(params string[] productIds)
    {


        var billing = CrossInAppBilling.Current;

        try
        {
            var productId = productIds.FirstOrDefault() ?? "";

            var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);

            // An owned but unconsumed purchase of productId is returned in place of buying again,
            // because the store rejects a second purchase of an unconsumed in-app item.
            if (purchases.Any(p => p.ProductId == productId))
            {

                //check if already purchased.
                foreach (var purchase in purchases.Where(p => p.ProductId == productId))
                {
                    if (purchase != null && purchase.ConsumptionState == ConsumptionState.NoYetConsumed)
                    {
                        _logger.LogWarning("Product already owned: {ProductId}", productId);
                        return purchase;
                    }
                }

            }

            // The returned purchase may be in any state; CreatePurchase checks for Purchased.
            return await billing.PurchaseAsync(productIds.FirstOrDefault(), ItemType.InAppPurchase);

        }
        catch (InAppBillingPurchaseException purchaseEx)
        {
            // PurchaseError records the plugin's error kind for this failure.
            _logger.LogError(purchaseEx, $"InAppBillingPurchaseException - {purchaseEx.PurchaseError}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transaction Exception");
        }

        return null;
    }

    /// <summary>
    /// Runs only on pages whose path contains /Rentals/IREProfile. It rewrites every anchor whose
    /// href contains "paynow=" so that it points at the host's Rentals/IREProfile with paynow
    /// renamed to appPay and other parameters kept. For example "...?paynow=pro&amp;source=app"
    /// becomes "{host}Rentals/IREProfile?source=app&amp;appPay=pro", because appPay is added as the
    /// last key.
    /// </summary>
    public async Task OverridePayNowAsync(Uri uri, WebView browser)
    {

        if (!uri.AbsolutePath.Contains("/Rentals/IREProfile"))
            return;

        var galraRixUri = _webHostService.GetGalraRixUri().AbsoluteUri;

        // In this $$ raw string, {{galraRixUri}} is the C# interpolation hole, while single braces
        // stay literal JavaScript.
        var script = $$"""

                (function() {
                    try {
                            
                        document.querySelectorAll('a[href*="paynow="]').forEach(function(anchor) {
                            var url = new URL(anchor.href);
                            var queryParams = new URLSearchParams(url.search);
                            var payNowParams = {};

                            queryParams.forEach((value, key) => {
                                payNowParams[key] = value;
                            });

                            if ("paynow" in payNowParams) {
                                payNowParams["appPay"] = payNowParams["paynow"];
                                delete payNowParams["paynow"];
                            }
                            var newQuery = new URLSearchParams(payNowParams).toString();

                            console.log('[APP] Rewriting link:', anchor.href);
                            anchor.href = '{{galraRixUri}}Rentals/IREProfile?' + newQuery;
                        });
                    } catch (e) {
                        console.log('[APP] Error rewriting links:', e);
                    }
                })();
            """;


        if (string.IsNullOrEmpty(script))
        {
            _logger.LogError("PaymentService - JS was not Serialized");
            return;
        }

        // The script works on the document as it is when it runs, so anchors added to the page
        // afterwards are not rewritten.
        await browser.EvaluateJavaScriptAsync(script);
    }
    public async Task OverrideCompleteSetupAsync(Uri uri, WebView browser)
    {

        if (!uri.AbsolutePath.Contains("/Rentals/Register/SetupPreferences"))
            return;

        var galraRixUri = _webHostService.GetGalraRixUri().AbsoluteUri;

        // If "('" is absent, indexOf returns -1, so start becomes 1, and the start < 2 test skips
        // that anchor.
        var script = $$"""

                (function() {
                    try {
                        document.querySelectorAll('a[onclick*="IREProfile.SelectSetupTier"]').forEach(function(anchor) {
                            const onclickAttr = anchor.getAttribute('onclick');

                            // Extract the URL inside the function call
                            const start = onclickAttr.indexOf('(\'') + 2;
                            const end = onclickAttr.lastIndexOf('\')');

                            if (start < 2 || end < start) 
                                return;

                            const originalUrl = onclickAttr.substring(start, end);
                            const url = new URL(originalUrl, '{{galraRixUri}}');
                            const queryParams = new URLSearchParams(url.search);
                            const newParams = {};

                            queryParams.forEach((value, key) => {
                                if (key === 'paynow') {
                                    newParams['appPay'] = value;
                                } else {
                                    newParams[key] = value;
                                }
                            });

                            const newUrl = url.origin + url.pathname + '?' + new URLSearchParams(newParams).toString();
                            const newOnclick = `IREProfile.SelectSetupTier('${newUrl}')`;

                            console.log('[APP] Rewriting onclick:', onclickAttr, '=>', newOnclick);
                            anchor.setAttribute('onclick', newOnclick);
                        });
                    } catch (e) {
                        console.log('[APP] Error rewriting onclick:', e);
                    }
                })();
            """;


        if (string.IsNullOrEmpty(script))
        {
            _logger.LogError("PaymentService - JS was not Serialized");
            return;
        }

        await browser.EvaluateJavaScriptAsync(script);
    }

}
