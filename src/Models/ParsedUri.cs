using System.Collections.Specialized;
using System.Web;

namespace GalraRix.Maui.Models;

/// <summary>
/// A navigation's url with its query read into name/value pairs.
/// </summary>
public class ParsedUri
{
    public ParsedUri(string url)
    {
        Uri = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
        QueryParameters = HttpUtility.ParseQueryString(Uri?.Query ?? string.Empty);
    }

    /// <summary>
    /// The url, or null where it is no absolute URI.
    /// </summary>
    public Uri? Uri { get; }

    /// <summary>
    /// The query's name/value pairs; a name that isn't there reads null.
    /// </summary>
    public NameValueCollection QueryParameters { get; }
}
