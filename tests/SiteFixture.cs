using GalraRix.Stubs;

namespace GalraRix.Maui.Tests;

/// <summary>
/// The stand-in website, started once, with the app's setting pointed at it.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    public SiteFixture()
    {
        Environment.SetEnvironmentVariable("GALRARIX_WEB_URI", Website.Address.AbsoluteUri);
    }

    public Website Website { get; } = new();

    public void Dispose() => Website.Dispose();
}
