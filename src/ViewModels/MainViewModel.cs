using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using GalraRix.Maui.Services.Startup;

namespace GalraRix.Maui.ViewModels;

/// <summary>
/// ViewModel for the Main web page
/// </summary>
public class MainViewModel : BaseViewModel
{
    readonly ILogger<MainViewModel> _logger;
    readonly WebHostService _webHostService;

    public CookieContainer CookieContainer { get; set; }

    private string? _url;
    public string Url
    {
        get
        {
            // The tenant URI is resolved lazily on first read and cached; a later set replaces it.
            if (_url is null)
            {
                _url = _webHostService.GetGalraRixUri().AbsoluteUri;
            }
            return _url;
        }
        set
        {
            SetProperty(ref _url, value);
        }
    }
    private bool _refreshing;

    public bool IsRefreshing
    {
        get
        {
            return _refreshing;
        }
        set
        {
            SetProperty(ref _refreshing, value);
        }
    }

    public Command RefreshCommand { get; }

    /// <summary>
    /// Constructor for MainViewModel
    /// </summary>
    /// <param name="webHostService"></param>
    /// <param name="logger"></param>
    public MainViewModel(WebHostService webHostService, ILogger<MainViewModel> logger) : base(logger)
    {
        RefreshCommand = new Command(ExecuteRefreshCommand);

        _webHostService = webHostService;
        _logger = logger;

        //Set this to prevent duplicate cookie entries
        CookieContainer = new CookieContainer();
    }

    void ExecuteRefreshCommand(object obj)
    {
        try
        {
            // A null parameter does nothing, but IsRefreshing is still cleared in finally so the
            // spinner stops.
            if (obj is null)
            {
                return;
            }
            // Any non-WebView parameter throws here and is only logged.
            WebView web = (WebView)obj;
            web.Reload();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ExecuteRefreshCommand));
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Get all cookies from the CookieContainer, for manual authentication
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Cookie> GetAllCookies()
    {
        List<Cookie> cookieCollection = [];
        // CookieContainer exposes no way to list every cookie, so this reads its private fields by
        // reflection. If the runtime renames m_domainTable or m_list, these lookups return null
        // and the method fails.
        FieldInfo? fieldInfo = CookieContainer.GetType().GetField("m_domainTable", BindingFlags.Instance | BindingFlags.NonPublic);
        Debug.Assert(fieldInfo is not null);
        // The field holds the dictionary keyed by domain.
        IDictionary dictionary = (IDictionary)fieldInfo.GetValue(CookieContainer);
        // Each value holds, for one domain, a list of CookieCollections keyed by path; all are
        // flattened into one list, so an empty container returns an empty list.
        foreach (object value in dictionary.Values)
        {
            FieldInfo listFieldInfo = value.GetType().GetField("m_list", BindingFlags.Instance | BindingFlags.NonPublic);
            IDictionary? cookies = listFieldInfo.GetValue(value) as IDictionary;
            Debug.Assert(cookies is not null);
            cookieCollection.AddRange(cookies.Values.Cast<CookieCollection>().SelectMany(collection => collection));
        }
        return cookieCollection;
    }
}
