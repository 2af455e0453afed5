/*
 * Resolves the app's web hosts and classifies request URIs by their authority. The constructor
 * merges the static third-party host set with the listing hosts into _externalInAppUris, and
 * builds the host map for the fixed Production environment. IsInternalUri compares authorities
 * against that map ignoring case. Both external checks use exact, case-sensitive set lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalraRix.Maui.Enumerations;
using GalraRix.Maui.Models;

namespace GalraRix.Maui.Services.Startup;

public class WebHostService
{
    /// <summary>
    /// Static and shared; every host here is also copied into _externalInAppUris, so it passes both
    /// external checks.
    /// </summary>
    private static HashSet<string> _externalThirdPartyUris = new HashSet<string>
    {
        // stripe
        "js.stripe.com",
        "b.stripecdn.com",
        "m.stripe.network",

        // recaptcha
        "www.google.com",
        "newassets.hcaptcha.com",


        // google
        "googleads.g.doubleclick.net",
        "metric.gstatic.com"
    };

    readonly Dictionary<WebHost, Uri> _webHosts;

    readonly HashSet<string> _externalInAppUris;

    /// <summary>
    /// Only Production is handled; any other value would make GetWebHosts throw from the
    /// constructor.
    /// </summary>
    readonly WebEnvironment _webEnvironment = WebEnvironment.Production;

    public WebHostService()
    {

        var externalHosts = new HashSet<string>();

        foreach (var uri in _externalThirdPartyUris)
        {
            externalHosts.Add(uri);
        }

        externalHosts.Add("listings-beta.example");
        externalHosts.Add("beta.listings-portal.example");
        externalHosts.Add("app.listings-portal.example");

        _externalInAppUris = externalHosts;

        _webHosts = GetWebHosts(_webEnvironment);
    }

    public Uri GetGalraRixUri()
    {
        return _webHosts[WebHost.GalraRix];
    }

    public Uri GetSingleSignOnUri()
    {
        return _webHosts[WebHost.SingleSignOn];
    }

    public bool IsInternalUri(ParsedUri requestUri)
    {
        return _webHosts.Any(wh => wh.Value.Authority.Equals(requestUri.Uri.Authority, StringComparison.InvariantCultureIgnoreCase));

    }

    public bool IsExternalInAppUri(ParsedUri requestUri)
    {

        return _externalInAppUris.Contains(requestUri.Uri.Authority);
    }

    public bool IsExternalThirdPartyInAppUri(ParsedUri requestUri)
    {

        return _externalThirdPartyUris.Contains(requestUri.Uri.Authority);
    }

    private Dictionary<WebHost, Uri> GetWebHosts(WebEnvironment webEnvironment)
    {
        if (webEnvironment == WebEnvironment.Production)
        {
            return GetProdWebHosts();
        }

        throw new ArgumentOutOfRangeException(nameof(webEnvironment));

    }

    private Dictionary<WebHost, Uri> GetProdWebHosts()
    {
        return new Dictionary<WebHost, Uri>
        {
            { WebHost.GalraRix, new Uri(Environment.GetEnvironmentVariable("GALRARIX_WEB_URI") ?? "https://www.rental-portal.example/") },
            { WebHost.SingleSignOn, new Uri("https://login.identity-portal.example/") }
        };
    }
}
