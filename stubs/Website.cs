// Stand-in for the rental website, which is not on this machine: HTTP on 127.0.0.1 on a free port, with
// the site's sign-in, the IREProfile access check and the confirmation of a store payment.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace GalraRix.Stubs;

public sealed class Website : IDisposable
{
    const string AuthCookie = "GalraRix-Web-AuthCookie";

    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, Guid> _users = new();
    readonly ConcurrentQueue<Payment> _payments = new();

    public record Payment(Guid User, string Token, string Payload);

    record PaymentRequest(string? Token, string? Payload);

    public Website()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();

        _listener.Prefixes.Add(Address.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Address { get; }

    /// <summary>
    /// The payments the site has recorded, in order.
    /// </summary>
    public IReadOnlyCollection<Payment> Payments => _payments;

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            await AnswerAsync(context.Request, context.Response);
        }
    }

    async Task AnswerAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        Guid? user = request.Cookies[AuthCookie] is { } cookie && _users.TryGetValue(cookie.Value, out var id) ? id : null;
        var body = string.Empty;

        switch ($"{request.HttpMethod} {request.Url!.AbsolutePath}")
        {
            case "POST /Account/SignIn":
                var session = Guid.NewGuid().ToString("N");
                user = _users[session] = Guid.NewGuid();
                response.AppendHeader("Set-Cookie", $"{AuthCookie}={session}; path=/");
                body = user.ToString()!;
                break;

            case "POST /Rentals/IREProfile/AccessCheck":
                body = user is null
                    ? "<html><body><form method=\"post\" action=\"/Account/SignIn\"><button>Sign in</button></form></body></html>"
                    : JsonSerializer.Serialize(new { status = "Success", message = user.ToString() });
                break;

            case "POST /Rentals/IREProfile/GoogleCompletePayment":
                var payment = await ReadPaymentAsync(request.InputStream);
                if (user is null || string.IsNullOrEmpty(payment?.Token) || string.IsNullOrEmpty(payment.Payload))
                    response.StatusCode = 400;
                else
                    _payments.Enqueue(new Payment(user.Value, payment.Token, payment.Payload));
                break;

            default:
                response.StatusCode = 404;
                break;
        }

        response.Close(Encoding.UTF8.GetBytes(body), false);
    }

    static async Task<PaymentRequest?> ReadPaymentAsync(Stream body)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<PaymentRequest>(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose() => _listener.Close();
}
