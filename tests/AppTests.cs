using CommunityToolkit.Maui.Behaviors;
using GalraRix.Maui;
using GalraRix.Maui.Views;
using GalraRix.Stubs;
using Microsoft.Maui.Dispatching;

namespace GalraRix.Maui.Tests;

public class AppTests
{
    [Fact]
    public void StartOpensTheSiteHomeInMainPage()
    {
        DispatcherProvider.SetCurrent(new PhoneLoop());
        var app = MauiProgram.CreateMauiApp();
        var application = app.Services.GetRequiredService<IApplication>();

        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));

        var page = Assert.IsType<MainPage>(window.Page);
        var browser = page.FindByName<WebView>("Browser");
        Assert.Equal("https://www.rental-portal.example/", Assert.IsType<UrlWebViewSource>(browser.Source).Url);
        Assert.Single(page.Behaviors.OfType<StatusBarBehavior>());
    }
}
