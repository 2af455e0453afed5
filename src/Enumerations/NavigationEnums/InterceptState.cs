/*
 * Three named states; NotIntercepted is zero and so the default.
 */
namespace GalraRix.Maui.Enumerations.NavigationEnums;

public enum InterceptState
{
    NotIntercepted,
    Intercepted,
    PaymentIntercepted
}
