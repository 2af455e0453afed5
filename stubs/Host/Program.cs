// The host program: starts the stand-in website and the app on the stand-in phone, then runs the steps
// given on the command line: a url or a path on the site, signin, locate, refresh or back.
using GalraRix.Maui;
using GalraRix.Stubs;

using var website = new Website();
Environment.SetEnvironmentVariable("GALRARIX_WEB_URI", website.Address.AbsoluteUri);

var phone = new Phone(line => Console.WriteLine("  " + line));
phone.Open(MauiProgram.CreateMauiApp());

var recorded = 0;
foreach (var step in args)
{
    Console.WriteLine($"> {step}");
    switch (step)
    {
        case "signin": phone.SignIn(website.Address); break;
        case "locate": phone.Locate(); break;
        case "refresh": phone.Refresh(); break;
        case "back": phone.Back(); break;
        default: phone.Go(new Uri(website.Address, step).AbsoluteUri); break;
    }

    foreach (var payment in website.Payments.Skip(recorded))
        Console.WriteLine($"  site recorded payment {payment.Payload} for user {payment.User}");
    recorded = website.Payments.Count;
}
