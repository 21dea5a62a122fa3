/*
 * Immutable record holding an optional license family name.
 */
namespace Draretix.Desktop.Services.Auth.Models;

public record LicenseInfo(string? FamilyName);
