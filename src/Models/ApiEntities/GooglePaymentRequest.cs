namespace GalraRix.Maui.Models.ApiEntities;

/// <summary>
/// A store purchase's token and payload, posted to the website to complete the payment.
/// </summary>
public class GooglePaymentRequest
{
    public string? Token { get; set; }

    public string? Payload { get; set; }
}
