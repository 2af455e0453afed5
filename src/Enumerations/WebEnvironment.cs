/*
 * One named value, Production, which is zero and the default.
 */
namespace GalraRix.Maui.Enumerations;

public enum WebEnvironment
{
    Production
}
