// Stand-in for the phone, the app's host here: MAUI's WebView handler on the stand-in Android web view,
// the system browser (Launcher's default), the page's location request, the back button, pull to
// refresh, the phone's log of the app's warnings and errors, and its device info (Android). It says a
// line for each thing it does.
using System.Reflection;
using System.Text.RegularExpressions;
using Acornima;
using Android.Webkit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using WebView = Microsoft.Maui.Controls.WebView;

namespace GalraRix.Stubs;

public sealed class Phone : WebViewHandler, ILauncher, GeolocationPermissions.ICallback, ILoggerProvider, ILogger, IDeviceInfo
{
    readonly PhoneLoop _loop = new();
    readonly Action<string> _print;
    readonly List<string> _history = [];
    (string Url, WebNavigationEvent How)? _next;

    public Phone(Action<string> print) : base(
        new PropertyMapper<IWebView, IWebViewHandler>(Mapper)
        {
            [nameof(IWebView.Source)] = (handler, view) => ((Phone)handler).MapSource(view)
        },
        new CommandMapper<IWebView, IWebViewHandler>(CommandMapper)
        {
            [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, request) => ((Phone)handler).Evaluate((EvaluateJavaScriptAsyncRequest)request!),
            [nameof(IWebView.Reload)] = (handler, _, _) => ((Phone)handler).Reload(),
            [nameof(IWebView.GoBack)] = (handler, _, _) => ((Phone)handler).GoBackInHistory()
        })
    {
        _print = print;
        DispatcherProvider.SetCurrent(_loop);
        typeof(Launcher).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [this]);
        typeof(DeviceInfo).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [this]);
    }

    /// <summary>
    /// Every line the phone has said.
    /// </summary>
    public List<string> Lines { get; } = [];

    /// <summary>
    /// Every script the app has run in the page, whole.
    /// </summary>
    public List<string> Scripts { get; } = [];

    public Page Page { get; private set; } = null!;

    WebView Browser => (WebView)VirtualView;

    protected override object CreatePlatformView() => new Android.Webkit.WebView();

    /// <summary>
    /// Opens the app's window on the phone, with this handler on the page's WebView "Browser", which
    /// then goes to its Source.
    /// </summary>
    public Page Open(MauiApp app)
    {
        app.Services.GetRequiredService<ILoggerFactory>().AddProvider(this);
        var context = new MauiContext(app.Services);
        var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
        Page = window.Page!;
        SetMauiContext(context);
        _loop.Run(() => Page.FindByName<WebView>("Browser").Handler = this);
        GoNext();
        return Page;
    }

    /// <summary>
    /// The user follows a link to the url.
    /// </summary>
    public void Go(string url) => Go(url, WebNavigationEvent.NewPage);

    /// <summary>
    /// The user signs in on the site in the web view, which keeps the session cookie.
    /// </summary>
    public Guid SignIn(Uri site)
    {
        using var client = new HttpClient(new HttpClientHandler { UseCookies = false });
        var answer = client.PostAsync(new Uri(site, "Account/SignIn"), null).Result;
        foreach (var cookie in answer.Headers.GetValues("Set-Cookie"))
            CookieManager.Instance.SetCookie(site.AbsoluteUri, cookie);
        Say("signed in");
        return Guid.Parse(answer.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// The page asks for the location, through the web view's chrome client.
    /// </summary>
    public void Locate()
    {
        var client = ((Android.Webkit.WebView)PlatformView).WebChromeClient!;
        var origin = new Uri(_history[^1]).GetLeftPart(UriPartial.Authority);
        Say($"page asks for the location at {origin}");
        _loop.Run(() => client.OnGeolocationPermissionsShowPrompt(origin, this));
        GoNext();
    }

    /// <summary>
    /// Pull to refresh: the pull sets IsRefreshing, and the RefreshView runs its command with its parameter.
    /// </summary>
    public void Refresh()
    {
        var refreshView = Page.FindByName<RefreshView>("refreshView");
        _loop.Run(() => refreshView.IsRefreshing = true);
        Say(refreshView.IsRefreshing ? "still refreshing" : "refreshing stopped");
        GoNext();
    }

    public void Back()
    {
        var handled = false;
        _loop.Run(() => handled = Page.SendBackButtonPressed());
        Say(handled ? "back handled by the app" : "back not handled: the phone's default");
        GoNext();
    }

    /// <summary>
    /// A new page raises Navigating, as on Android, and loads unless the app's handlers cancelled it;
    /// going back and reloading raise only Navigated.
    /// </summary>
    void Go(string url, WebNavigationEvent how)
    {
        var source = new UrlWebViewSource { Url = url };
        if (how == WebNavigationEvent.NewPage)
        {
            var navigating = new WebNavigatingEventArgs(how, source, url);
            Say($"navigating {url}");
            _loop.Run(() => ((IWebViewController)Browser).SendNavigating(navigating));
            if (navigating.Cancel)
            {
                Say($"cancelled {url}");
                GoNext();
                return;
            }
            _history.Add(url);
        }

        // As MAUI's Android handler does, the web view's cookies for the page are copied to the WebView's Cookies.
        if (Browser.Cookies is { } container && CookieManager.Instance.GetCookie(url) is { } cookies)
            container.SetCookies(new Uri(url), cookies.Replace("; ", ","));

        ((IWebView)Browser).CanGoBack = _history.Count > 1;
        Say($"navigated {url}");
        _loop.Run(() => ((IWebViewController)Browser).SendNavigated(new WebNavigatedEventArgs(how, source, url, WebNavigationResult.Success)));
        GoNext();
    }

    /// <summary>
    /// Goes where the app last sent the web view, once the handlers before are done.
    /// </summary>
    void GoNext()
    {
        if (_next is { } next)
        {
            _next = null;
            Go(next.Url, next.How);
        }
    }

    void MapSource(IWebView view)
    {
        if (view.Source is UrlWebViewSource { Url: { } url })
        {
            Say($"source set to {url}");
            _next = (url, WebNavigationEvent.NewPage);
        }
    }

    void Evaluate(EvaluateJavaScriptAsyncRequest request)
    {
        Scripts.Add(request.Script);
        try
        {
            new Parser().ParseScript(request.Script);
        }
        catch (SyntaxErrorException e)
        {
            // As Android's web view, a script that does not parse does not run, and answers null.
            Say($"script fails: {e.Message}");
            request.SetResult(null!);
            return;
        }
        var raised = Regex.Match(request.Script, @"new Event\('(\w+)");
        Say(raised.Success ? $"script raises {raised.Groups[1].Value}" : $"script {FirstStatement(request.Script)}");
        request.SetResult(null!);
    }

    static string FirstStatement(string script)
    {
        return Regex.Split(script, @"\r|\n")
            .Select(line => line.Trim())
            .First(line => line.Length > 0 && !line.StartsWith("try") && line != "(function() {");
    }

    void Reload()
    {
        Say("reload");
        _next = (_history[^1], WebNavigationEvent.Refresh);
    }

    void GoBackInHistory()
    {
        _history.RemoveAt(_history.Count - 1);
        Say("go back");
        _next = (_history[^1], WebNavigationEvent.Back);
    }

    void Say(string line)
    {
        Lines.Add(line);
        _print(line);
    }

    Task<bool> ILauncher.CanOpenAsync(Uri uri) => Task.FromResult(true);

    Task<bool> ILauncher.OpenAsync(Uri uri)
    {
        Say($"system browser opens {uri.AbsoluteUri}");
        return Task.FromResult(true);
    }

    Task<bool> ILauncher.OpenAsync(OpenFileRequest request) => throw new NotSupportedException("The app opens no file");

    Task<bool> ILauncher.TryOpenAsync(Uri uri) => ((ILauncher)this).OpenAsync(uri);

    void GeolocationPermissions.ICallback.Invoke(string origin, bool allow, bool retain)
    {
        Say($"location {(allow ? "allowed" : "denied")} to {origin}{(retain ? ", retained" : "")}");
    }

    string IDeviceInfo.Model => "stand-in";

    string IDeviceInfo.Manufacturer => "stand-in";

    string IDeviceInfo.Name => "stand-in";

    string IDeviceInfo.VersionString => "14";

    Version IDeviceInfo.Version => new(14, 0);

    DevicePlatform IDeviceInfo.Platform => DevicePlatform.Android;

    DeviceIdiom IDeviceInfo.Idiom => DeviceIdiom.Phone;

    DeviceType IDeviceInfo.DeviceType => DeviceType.Virtual;

    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

    IDisposable? ILogger.BeginScope<TState>(TState state) => null;

    bool ILogger.IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (logLevel >= LogLevel.Warning)
            Say($"app {logLevel}: {formatter(state, exception)}{(exception is null ? "" : $" ({exception.GetType().Name}: {exception.Message})")}");
    }

    void IDisposable.Dispose()
    {
    }
}
