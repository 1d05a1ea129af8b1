using System.Collections.Generic;

namespace Dorravel.Workspace.App.Tuition.Constants;

/// <summary>
/// The small settings table: admin-tunable values with safe defaults, so the module works before
/// an admin has touched anything.
/// </summary>
public static class TuitionSettingKeys
{
    /// <summary>
    /// Each trailing comment shows the default held in Defaults below. Keep the two in step.
    /// </summary>
    public const string WalletCode = "WalletCode";                        // "tuition_coins"
    public const string SlotMinutes = "SlotMinutes";                      // 30 - the booking grid
    public const string MinBookingNoticeHours = "MinBookingNoticeHours";  // 12 - earliest bookable start
    public const string MaxBookingAheadDays = "MaxBookingAheadDays";      // 60 - latest bookable start
    public const string FreeCancellationHours = "FreeCancellationHours";  // 24
    public const string AutoCompleteAfterHours = "AutoCompleteAfterHours";// 3
    public const string TrialsPerStudentPerTutor = "TrialsPerStudentPerTutor"; // 1
    public const string MarkingTurnaroundDays = "MarkingTurnaroundDays";  // 5
    /// <summary>
    /// Comma-separated hours before a lesson, here two reminders.
    /// </summary>
    public const string ReminderHours = "ReminderHours";                  // "24,1"

    /// <summary>
    /// Values are stored as text, so numbers and the reminder list have to be parsed by whoever
    /// reads them.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        [WalletCode] = "tuition_coins",
        [SlotMinutes] = "30",
        [MinBookingNoticeHours] = "12",
        [MaxBookingAheadDays] = "60",
        [FreeCancellationHours] = "24",
        [AutoCompleteAfterHours] = "3",
        [TrialsPerStudentPerTutor] = "1",
        [MarkingTurnaroundDays] = "5",
        [ReminderHours] = "24,1"
    };
}
