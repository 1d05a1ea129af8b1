/*
 * Builds the module's error codes as ErrorCode objects with Type "Tuition", one readonly field per
 * code, and Code and Message both set to the name prefixed HWS_APP_TUITION_. The fields are
 * created when an instance is constructed. The ErrorCodes extension keeps a single static
 * instance, so callers that reach the codes through it get the same objects each time.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Tuition.Extensions;

public class TuitionAppErrorCodes
{
    /// <summary>
    /// Passes null for all four constructor arguments and fills Code, Message,
    /// AdditionalErrorInformation and Type by initializer instead. Example: E("SLOT_TAKEN") yields
    /// Code and Message "HWS_APP_TUITION_SLOT_TAKEN".
    /// </summary>
    private static ErrorCode E(string name) =>
        new(null, null, null, null) { Code = $"HWS_APP_TUITION_{name}", Message = $"HWS_APP_TUITION_{name}", AdditionalErrorInformation = null, Type = "Tuition" };

    /// <summary>
    /// Each field's name matches the string passed to E, so the code a caller sees can be read off
    /// the field name; keep the two in step when adding one.
    /// </summary>
    public readonly ErrorCode INVALID_REQUEST_DATA = E("INVALID_REQUEST_DATA");
    public readonly ErrorCode USER_REQUIRED = E("USER_REQUIRED");

    public readonly ErrorCode NOT_A_TUTOR = E("NOT_A_TUTOR");
    public readonly ErrorCode TUTOR_NOT_FOUND = E("TUTOR_NOT_FOUND");
    public readonly ErrorCode SUBJECT_NOT_FOUND = E("SUBJECT_NOT_FOUND");
    public readonly ErrorCode OFFERING_NOT_FOUND = E("OFFERING_NOT_FOUND");
    public readonly ErrorCode BOOKING_NOT_FOUND = E("BOOKING_NOT_FOUND");
    public readonly ErrorCode SUBMISSION_NOT_FOUND = E("SUBMISSION_NOT_FOUND");
    public readonly ErrorCode EXCEPTION_NOT_FOUND = E("EXCEPTION_NOT_FOUND");
    public readonly ErrorCode SETTING_NOT_FOUND = E("SETTING_NOT_FOUND");
    public readonly ErrorCode SETTING_INVALID = E("SETTING_INVALID");
    public readonly ErrorCode SLUG_TAKEN = E("SLUG_TAKEN");
    public readonly ErrorCode USER_ALREADY_TUTOR = E("USER_ALREADY_TUTOR");
    public readonly ErrorCode IN_USE = E("IN_USE");

    public readonly ErrorCode TIMEZONE_INVALID = E("TIMEZONE_INVALID");
    public readonly ErrorCode RANGE_INVALID = E("RANGE_INVALID");

    public readonly ErrorCode SLOT_TAKEN = E("SLOT_TAKEN");
    public readonly ErrorCode SLOT_NOT_AVAILABLE = E("SLOT_NOT_AVAILABLE");
    public readonly ErrorCode TRIAL_LIMIT_REACHED = E("TRIAL_LIMIT_REACHED");
    public readonly ErrorCode CANNOT_BOOK_YOURSELF = E("CANNOT_BOOK_YOURSELF");
    public readonly ErrorCode INSUFFICIENT_CREDITS = E("INSUFFICIENT_CREDITS");
    public readonly ErrorCode WALLET_NOT_AVAILABLE = E("WALLET_NOT_AVAILABLE");
    public readonly ErrorCode BOOKING_CANNOT_BE_CANCELLED = E("BOOKING_CANNOT_BE_CANCELLED");
    public readonly ErrorCode BOOKING_CANNOT_BE_RESCHEDULED = E("BOOKING_CANNOT_BE_RESCHEDULED");
    public readonly ErrorCode BOOKING_NOT_STARTED = E("BOOKING_NOT_STARTED");
    public readonly ErrorCode BOOKING_STATE_INVALID = E("BOOKING_STATE_INVALID");
    public readonly ErrorCode SUBMISSION_STATE_INVALID = E("SUBMISSION_STATE_INVALID");
    public readonly ErrorCode FILE_NOT_ALLOWED = E("FILE_NOT_ALLOWED");
    public readonly ErrorCode NOTHING_TO_PAY = E("NOTHING_TO_PAY");
    public readonly ErrorCode AMOUNT_INVALID = E("AMOUNT_INVALID");
    public readonly ErrorCode SAVE_FAILED = E("SAVE_FAILED");
}
