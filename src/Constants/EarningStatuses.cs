/*
 * Holds the three string values an earning's status can take.
 */
namespace Dorravel.Workspace.App.Tuition.Constants;

public static class EarningStatuses
{
    public const string Payable = "Payable";
    public const string Paid = "Paid";
    public const string Reversed = "Reversed";
}
