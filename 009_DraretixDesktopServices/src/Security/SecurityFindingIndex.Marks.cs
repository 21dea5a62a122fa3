/*
 * Comparison of shared mark arrays for SecurityFindingIndex.Share.
 */
using System;

namespace Draretix.Desktop.Services.Security;

public sealed partial class SecurityFindingIndex
{
    /// <summary>True when both sets hold the same marks (check and bits) in the same order.</summary>
    private static bool Same(FindingMark[] existing, ReadOnlySpan<FindingMark> marks)
    {
        if (existing.Length != marks.Length)
            return false;

        for (var i = 0; i < marks.Length; i++)
        {
            if (existing[i].CheckIndex != marks[i].CheckIndex || existing[i].Bits != marks[i].Bits)
                return false;
        }

        return true;
    }
}
