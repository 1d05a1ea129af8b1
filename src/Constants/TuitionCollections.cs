/*
 * Names the module's storage collections as fixed strings, each prefixed HWS_APP_TUITION_.
 * InstallOrder lists all eleven constants in the order they are declared, so a collection added
 * here has to be added to that array too, or it is left out of install setup. Because the values
 * are constants, callers compile them in, so changing one means rebuilding those callers as well.
 */
namespace Dorravel.Workspace.App.Tuition.Constants;

public static class TuitionCollections
{
    public const string Tutors = "HWS_APP_TUITION_TUTORS";
    public const string Subjects = "HWS_APP_TUITION_SUBJECTS";
    public const string Offerings = "HWS_APP_TUITION_OFFERINGS";
    public const string AvailabilityRules = "HWS_APP_TUITION_AVAILABILITY_RULES";
    public const string AvailabilityExceptions = "HWS_APP_TUITION_AVAILABILITY_EXCEPTIONS";
    public const string Bookings = "HWS_APP_TUITION_BOOKINGS";
    public const string BookingSlots = "HWS_APP_TUITION_BOOKING_SLOTS";
    public const string Submissions = "HWS_APP_TUITION_SUBMISSIONS";
    public const string Payouts = "HWS_APP_TUITION_PAYOUTS";
    public const string Earnings = "HWS_APP_TUITION_EARNINGS";
    public const string Settings = "HWS_APP_TUITION_SETTINGS";

    /// <summary>The collections in the order they are set up at install.</summary>
    public static readonly string[] InstallOrder =
    {
        Tutors, Subjects, Offerings, AvailabilityRules, AvailabilityExceptions,
        Bookings, BookingSlots, Submissions, Payouts, Earnings, Settings
    };
}
