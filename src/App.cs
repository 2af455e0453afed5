/*
 * Opens the app's single window on the MainPage instance that dependency injection passes to the
 * constructor.
 */
using GalraRix.Maui.Views;

namespace GalraRix.Maui;

public class App : Application
{
    readonly MainPage _mainPage;

    public App(MainPage mainPage)
    {
        _mainPage = mainPage;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(_mainPage);
    }
}
