using System;

namespace Dorravel.Workspace.App.Tuition.Helpers;

/// <summary>
/// One gross amount splits into what the platform keeps and what the tutor earns.
/// </summary>
public static class Commission
{
    /// <summary>
    /// The platform share is rounded to two places and the tutor gets the rest, so the shares
    /// always sum to gross. For 10.05 at 15%, that is 1.51 and 8.54.
    /// </summary>
    public static (decimal Gross, decimal PlatformShare, decimal TutorShare) Split(decimal gross, decimal commissionPercent)
    {
        // An out-of-range percent is clamped, so 120 behaves as 100.
        var percent = Math.Clamp(commissionPercent, 0m, 100m);
        var platform = Math.Round(gross * percent / 100m, 2, MidpointRounding.AwayFromZero);
        return (gross, platform, gross - platform);
    }
}
