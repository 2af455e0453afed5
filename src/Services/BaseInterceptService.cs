using GalraRix.Maui.Models;

namespace GalraRix.Maui.Services;

/// <summary>
/// Base class for all interceptor services.
/// </summary>
public abstract class BaseInterceptService
{
    /// <summary>
    /// Determines if the service can intercept the given uri.
    /// </summary>
    /// <param name="requestUri"></param>
    /// <returns></returns>
    public abstract bool CanIntercept(ParsedUri requestUri);
}
