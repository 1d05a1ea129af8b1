namespace Dorravel.Workspace.App.Tuition.Constants;

// Column names of the stored rows, each the same text as its member name.
public static class BookingColumns
{
    public const string CancelledOn = "CancelledOn";
    public const string CommissionPercent = "CommissionPercent";
    public const string CreditsCharged = "CreditsCharged";
    public const string CreditsRefunded = "CreditsRefunded";
    public const string EndUtc = "EndUtc";
    public const string Id = "Id";
    public const string IsTrial = "IsTrial";
    public const string MeetingUrl = "MeetingUrl";
    public const string Offering = "Offering";
    public const string ProblemReport = "ProblemReport";
    public const string Reference = "Reference";
    public const string ReminderDayBeforeSent = "ReminderDayBeforeSent";
    public const string ReminderHourBeforeSent = "ReminderHourBeforeSent";
    public const string StartUtc = "StartUtc";
    public const string Status = "Status";
    public const string Student = "Student";
    public const string StudentEmail = "StudentEmail";
    public const string StudentName = "StudentName";
    public const string StudentNote = "StudentNote";
    public const string StudentTimezone = "StudentTimezone";
    public const string Tutor = "Tutor";
}

public static class BookingSlotColumns
{
    public const string Booking = "Booking";
    public const string SlotKey = "SlotKey";
    public const string SlotStartUtc = "SlotStartUtc";
    public const string Tutor = "Tutor";
}

public static class TutorColumns
{
    public const string CommissionPercent = "CommissionPercent";
    public const string Id = "Id";
    public const string MeetingUrl = "MeetingUrl";
    public const string UserId = "UserId";
}

public static class OfferingColumns
{
    public const string CreditPrice = "CreditPrice";
    public const string DurationMinutes = "DurationMinutes";
    public const string Id = "Id";
    public const string IsActive = "IsActive";
    public const string IsTrial = "IsTrial";
    public const string Kind = "Kind";
    public const string Title = "Title";
    public const string Tutor = "Tutor";
}
