/*
 * Record of optional user and company names plus a paid-license flag.
 */
namespace Draretix.Desktop.Services.Auth.Models;

public record UserInfo(string? FullName, string? CompanyName, bool PaidLicense);
