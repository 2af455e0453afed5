/*
 * Sets consent cookies inside a WebView's page by running a script that calls the page's
 * Utilities.SetCookie, with grant and withdraw both routed through one private method that picks
 * the script from a flag, and script errors logged and turned into an empty result.
 */
using Microsoft.Extensions.Logging;
using GalraRix.Maui.Services.Startup;

namespace GalraRix.Maui.Services.NavigationIntercepts;

public class TrackingService
{
    private readonly ILogger<WebHostService> _logger;
    public TrackingService(ILogger<WebHostService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Check's for permission to track data for analytics
    /// </summary>
    public async Task<bool> CheckTrackingPermissionAsync()
    {
        // Always reports permission as granted; nothing is checked.
        return true;
    }

    /// <summary>
    /// Set up the javascript in the webview handler for tracking
    /// </summary>
    public async Task<string> GrantTrackingConsent(WebView view)
    {
        return await SetTrackingConsent(view, true);
    }

    public async Task<string> WithdrawTrackingConsent(WebView view)
    {
        return await SetTrackingConsent(view, false);
    }
    
    private async Task<string> SetTrackingConsent(WebView view, bool grantConsent)
    {
        // Both scripts set the same two cookies and differ only in the final t entry of the items
        // value.
        var script = grantConsent ? "\r\n                    Utilities.SetCookie('.AspNet.Consent', 'yes');\r\n                    Utilities.SetCookie('.AspNet.Consent.Items', 'r=y:f=y:t=y');\r\n                "
            : "\r\n                    Utilities.SetCookie('.AspNet.Consent', 'yes');\r\n                    Utilities.SetCookie('.AspNet.Consent.Items', 'r=y:f=y:t=n');\r\n                ";

        // Each CR and LF becomes a space, so the script runs as one line while its semicolons
        // still separate the statements.
        var singleLineScript = script
         .Replace("\r", " ")
         .Replace("\n", " ");
        
        // On failure callers get an empty string, not an exception.
        try
        {
            return await view.EvaluateJavaScriptAsync(singleLineScript);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "javascript SetTrackingConsent failure");
            return "";
        }
    }
}
