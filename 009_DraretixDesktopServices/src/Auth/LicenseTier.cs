namespace Draretix.Desktop.Services.Auth;

/// <summary>
/// What a license certificate grants: None when there is no valid certificate.
/// </summary>
public enum LicenseTier
{
    None,

    Community,

    Paid
}
