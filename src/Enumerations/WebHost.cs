/*
 * Two named values; GalraRix is zero and so the default.
 */
namespace GalraRix.Maui.Enumerations;

public enum WebHost
{
    GalraRix,
    SingleSignOn
}
