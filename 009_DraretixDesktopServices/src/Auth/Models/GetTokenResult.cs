/*
 * Reports whether getting a token succeeded, plus an optional token value.
 */
namespace Draretix.Desktop.Services.Auth.Models;

public record GetTokenResult(
    bool Success,
    string? DesktopTokenValue);
