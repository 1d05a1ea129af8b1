namespace Dorravel.Workspace.App.Tuition.Constants;

public static class SubmissionStatuses
{
    public const string Submitted = "Submitted";   // waiting on the tutor
    public const string Returned = "Returned";     // work + feedback delivered
    /// <summary>
    /// The text is the same as BookingStatuses.Refunded and WalletTransactionTypes.Refund.
    /// </summary>
    public const string Refunded = "Refunded";
}
