/*
 * Builds the module's success codes the same way as its error codes: SuccessCode objects with Type
 * "Tuition", one readonly field each, and Code and Message both set to the name prefixed
 * HWS_APP_TUITION_.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Tuition.Extensions;

public class TuitionAppSuccessCodes
{
    /// <summary>
    /// The constructor arguments are all null, and the initializer sets the properties instead.
    /// Example: S("SAVED") gives "HWS_APP_TUITION_SAVED" as both Code and Message.
    /// </summary>
    private static SuccessCode S(string name) =>
        new(null, null, null, null) { Code = $"HWS_APP_TUITION_{name}", Message = $"HWS_APP_TUITION_{name}", AdditionalSuccessInformation = null, Type = "Tuition" };

    public readonly SuccessCode LOADED = S("LOADED");
    public readonly SuccessCode SAVED = S("SAVED");
    public readonly SuccessCode DELETED = S("DELETED");

    public readonly SuccessCode BOOKING_CREATED = S("BOOKING_CREATED");
    public readonly SuccessCode BOOKING_CANCELLED = S("BOOKING_CANCELLED");
    public readonly SuccessCode BOOKING_RESCHEDULED = S("BOOKING_RESCHEDULED");
    public readonly SuccessCode BOOKING_UPDATED = S("BOOKING_UPDATED");

    public readonly SuccessCode SUBMISSION_CREATED = S("SUBMISSION_CREATED");
    public readonly SuccessCode SUBMISSION_RETURNED = S("SUBMISSION_RETURNED");
    public readonly SuccessCode SUBMISSION_REFUNDED = S("SUBMISSION_REFUNDED");

    public readonly SuccessCode PAYOUT_CREATED = S("PAYOUT_CREATED");
    public readonly SuccessCode CREDITS_GRANTED = S("CREDITS_GRANTED");
    public readonly SuccessCode SCHEDULED_WORK_RUN = S("SCHEDULED_WORK_RUN");
}
