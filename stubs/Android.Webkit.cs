// Stand-in for the phone's Android web view API (Android.Webkit) and MAUI's Android chrome client:
// the members the app calls. No Android is on this machine; the stand-in phone (Phone.cs) drives them.
using Android.Webkit;
using Microsoft.Maui.Handlers;

namespace Android.Webkit
{
    public class WebView
    {
        public WebChromeClient? WebChromeClient { get; private set; }

        public void SetWebChromeClient(WebChromeClient? client)
        {
            WebChromeClient = client;
        }
    }

    public class WebChromeClient
    {
        public virtual void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback)
        {
        }
    }

    public class GeolocationPermissions
    {
        public interface ICallback
        {
            void Invoke(string origin, bool allow, bool retain);
        }
    }

    /// <summary>
    /// The web view's cookies, kept by host as a browser keeps them (ports and paths aside).
    /// </summary>
    public class CookieManager
    {
        readonly Dictionary<string, Dictionary<string, string>> _byHost = new(StringComparer.OrdinalIgnoreCase);

        public static CookieManager Instance { get; } = new();

        /// <summary>
        /// Keeps the cookie of a Set-Cookie value ("name=value; path=/") for the url's host.
        /// </summary>
        public void SetCookie(string url, string value)
        {
            var pair = value.Split(';')[0].Split('=', 2);
            lock (_byHost)
            {
                var host = new Uri(url).Host;
                if (!_byHost.TryGetValue(host, out var cookies))
                    _byHost[host] = cookies = [];
                cookies[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : string.Empty;
            }
        }

        /// <summary>
        /// The cookies for the url's host, as "a=1; b=2", or null where there are none.
        /// </summary>
        public string? GetCookie(string url)
        {
            lock (_byHost)
            {
                return _byHost.TryGetValue(new Uri(url).Host, out var cookies) && cookies.Count > 0
                    ? string.Join("; ", cookies.Select(c => $"{c.Key}={c.Value}"))
                    : null;
            }
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public class MauiWebChromeClient : WebChromeClient
    {
        public MauiWebChromeClient(IWebViewHandler handler)
        {
        }
    }
}
