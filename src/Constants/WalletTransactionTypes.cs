namespace Dorravel.Workspace.App.Tuition.Constants;

/// <summary>
/// Transaction types this module stamps onto wallet rows. A plain string column on the wallet side,
/// so there is no enum to import - keep the values here.
/// </summary>
public static class WalletTransactionTypes
{
    /// <summary>
    /// The string value, not the member name, is what lands on the wallet row, underscores
    /// included.
    /// </summary>
    public const string LessonBooking = "Lesson_Booking";
    public const string EssayMarking = "Essay_Marking";
    public const string Refund = "Refund";
    public const string AdminGrant = "Admin_Grant";
}
