using Android.Webkit;

namespace GalraRix.Maui.Platforms.Android;

/// <summary>
/// Reads the cookies that the Android web view keeps.
/// </summary>
public static class WebViewCookieHelper
{
    /// <summary>
    /// The value of the named cookie that the web view's CookieManager holds for the url, else null.
    /// </summary>
    public static string? GetCookie(string url, string name)
    {
        var cookies = CookieManager.Instance.GetCookie(url);

        if (string.IsNullOrEmpty(cookies))
            return null;

        foreach (var cookie in cookies.Split(';'))
        {
            var pair = cookie.Split('=', 2);
            if (pair[0].Trim() == name)
                return pair.Length > 1 ? pair[1].Trim() : string.Empty;
        }

        return null;
    }
}
