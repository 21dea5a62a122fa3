/*
 * Decides until when a license suppresses the free-edition marker, and whether the marker applies
 * at a given UTC instant.
 */
namespace Draretix.Desktop.Services.Auth;

public static class CommunityHeaderPolicy
{
    public const int CommunityHeaderFreeMonths = 3;

    /// <summary>
    /// Community ends three months after NotBefore, capped at NotAfter: a one-year certificate gets
    /// three months and a one-month certificate gets its whole month. Paid ends at NotAfter, and
    /// any other tier gets null.
    /// </summary>
    public static DateTime? GetHeaderFreeUntilUtc(LicenseTier tier, DateTime notBeforeUtc, DateTime notAfterUtc)
    {
        switch (tier)
        {
            case LicenseTier.Community:
            {
                var freeUntil = notBeforeUtc.AddMonths(CommunityHeaderFreeMonths);
                return freeUntil < notAfterUtc ? freeUntil : notAfterUtc;
            }
            case LicenseTier.Paid:
                return notAfterUtc;
            default:
                return null;
        }
    }

    /// <summary>
    /// The marker applies when there is no tier or no end, and from the end instant onward.
    /// </summary>
    public static bool ShouldAddHeader(LicenseTier tier, DateTime? headerFreeUntilUtc, DateTime utcNow)
    {
        if (tier == LicenseTier.None || headerFreeUntilUtc is null)
        {
            return true;
        }

        return utcNow >= headerFreeUntilUtc.Value;
    }
}
