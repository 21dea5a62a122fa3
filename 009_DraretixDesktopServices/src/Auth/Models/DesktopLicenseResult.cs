/*
 * Carries a desktop license certificate as a Base64-encoded string.
 */
namespace Draretix.Desktop.Services.Auth.Models;

public record DesktopLicenseResult(string Base64Certificate);
