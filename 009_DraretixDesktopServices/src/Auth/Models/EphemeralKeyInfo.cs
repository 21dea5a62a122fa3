/*
 * Immutable record of a runtime identifier, a UTC instant and optional raw data.
 */
namespace Draretix.Desktop.Services.Auth.Models;

public record EphemeralKeyInfo(string? RuntimeIdentifier, DateTime InstantUtc, string? RawData);
