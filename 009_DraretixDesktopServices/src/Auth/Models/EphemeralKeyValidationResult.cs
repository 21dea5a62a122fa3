/*
 * Pairs a validation state with an optional desktop token value.
 */
namespace Draretix.Desktop.Services.Auth.Models;

public record EphemeralKeyValidationResult(EphemeralKeyValidationState State, string? DesktopTokenValue);
