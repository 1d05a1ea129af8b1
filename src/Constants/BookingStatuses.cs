/*
 * Holds the string values of a booking status, and a check for the two cancellation ones.
 */
namespace Dorravel.Workspace.App.Tuition.Constants;

public static class BookingStatuses
{
    public const string Confirmed = "Confirmed";
    public const string Completed = "Completed";
    public const string CancelledByStudent = "CancelledByStudent";
    public const string CancelledByTutor = "CancelledByTutor";
    public const string NoShow = "NoShow";
    public const string Disputed = "Disputed";
    public const string Refunded = "Refunded";

    /// <summary>
    /// Case-sensitive match on the two constants; null or any other status gives false.
    /// </summary>
    public static bool IsCancelled(string status) => status is CancelledByStudent or CancelledByTutor;
}
