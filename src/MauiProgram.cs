/*
 * Builds the app's host. It registers App as the MAUI application, along with the toolkit and
 * debug logging. The services, the view model and MainPage are each a singleton, so every consumer
 * shares one instance, and App's constructor receives that MainPage. It also appends a step to
 * every WebView handler's mapping that installs the app's chrome client on Android web views.
 */
using CommunityToolkit.Maui;
using GalraRix.Maui.Services;
using GalraRix.Maui.Services.NavigationIntercepts;
using GalraRix.Maui.Services.Startup;
using GalraRix.Maui.ViewModels;
using GalraRix.Maui.Views;
using Microsoft.Maui.Handlers;

namespace GalraRix.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        builder.Logging.AddDebug();

        builder.Services.AddSingleton<WebHostService>();
        builder.Services.AddSingleton<PaymentService>();
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<NavigationService>();
        builder.Services.AddSingleton<LoadingScreenService>();
        builder.Services.AddSingleton<TrackingService>();
        builder.Services.AddSingleton<MainViewModel>();
        // As a singleton, the page built here is the same one App puts in its window.
        builder.Services.AddSingleton<MainPage>();

        // The page's geolocation requests are answered by the app's own chrome client.
        WebViewHandler.Mapper.AppendToMapping(nameof(CustomWebChromeClient), (handler, view) =>
        {
            // A handler whose platform view is not an Android web view keeps its own chrome
            // client.
            if (handler.PlatformView is Android.Webkit.WebView webView)
                webView.SetWebChromeClient(new CustomWebChromeClient(handler));
        });

        return builder.Build();
    }
}
