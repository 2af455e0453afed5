using Microsoft.Extensions.Logging;

namespace GalraRix.Maui.Services.NavigationIntercepts;

/// <summary>
/// Raises loading-overlay events in the page of a WebView. The page only reacts if it listens for
/// these event names on document.
/// </summary>
public class LoadingScreenService
{
    private readonly ILogger<LoadingScreenService> _logger;

    public LoadingScreenService(ILogger<LoadingScreenService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Show the loading screen for a WebView using javascript
    /// </summary>
    /// <param name="view">The WebView that needs to show the loading screen</param>
    /// <returns>Task containing the string result of the JS event</returns>
    public async Task<string> ShowLoadingScreen(WebView view)
    {
        try
        {
            const string showLoadingScript = @"
                    let pageLoadEventShow = new Event('ShowPageLoading');
                    document.dispatchEvent(pageLoadEventShow);
                ";
            
            // The page handles the 'ShowPageLoading' event dispatched on document. Renaming it
            // here breaks the overlay without any error.
            return await view.EvaluateJavaScriptAsync(showLoadingScript);
        } 
        catch (Exception e)
        {
            _logger.LogError(e, "javascript ShowPageLoading failure");
            // Failures are logged and swallowed, so callers never get an exception. An empty
            // string can mean failure or an empty script result.
            return "";
        }
    }
    
    /// <summary>
    /// Hide the loading screen for a WebView using Javascript
    /// </summary>
    /// <param name="view">The WebView that needs to hide the loading screen</param>
    /// <returns>Task containing the string result of the JS event</returns>
    public async Task<string> HideLoadingScreen(WebView view)
    {
        try
        {
            const string hideLoadingScript = @"
                    let pageLoadEventHide = new Event('HidePageLoading');
                    document.dispatchEvent(pageLoadEventHide);
                ";

            return await view.EvaluateJavaScriptAsync(hideLoadingScript);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "javascript HidePageLoading failure");
            return "";
        }
    }
}
