namespace GalraRix.Maui.Models.ApiEntities;

/// <summary>
/// The website's answer to the IREProfile access check.
/// </summary>
public class APIAccessResponse
{
    public string? Status { get; set; }

    public string? Message { get; set; }
}
