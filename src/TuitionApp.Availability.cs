/*
 * Lists a tutor's open lesson start times and lets tutors edit their own weekly availability and
 * dated exceptions. It also turns booking rows into separate student, tutor and admin views.
 * OpenStartsAsync loads the tutor's rules, exceptions and booked slot starts, plus the
 * booking-window settings, and hands them all to SlotCalculator.OpenStarts. GetTutorOpenSlots
 * checks the requested window and offering before calling it. Each tutor-facing operation first
 * resolves the caller with RequireOwnTutorAsync and only reads or writes rows keyed to that
 * tutor's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Email;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;

namespace Dorravel.Workspace.App.Tuition
{
    public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
    {
        /// <summary>
        /// Longest window, in days, that GetTutorOpenSlots accepts between FromUtc and ToUtc.
        /// Exactly 31 days passes; 31 days and one minute is refused as RANGE_INVALID.
        /// </summary>
        private const int MaxSlotRangeDays = 31;
        private const int ProblemReportDays = 14;

        private readonly IComponentContext   _componentContext;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<TuitionApp> _logger;

        private const int DashboardListSize = 6;
        private const string IsolationReason = "Platform-wide tuition data, not owned by any organization";

        private const string ScheduledJobName  = "HWS_APP_TUITION_RUN_SCHEDULED_WORK";
        /// <summary>
        /// Standard five-field cron expression that fires every ten minutes.
        /// </summary>
        private const string ScheduledJobCron  = "*/10 * * * *";
        private const int JobRegistrationAttempts = 20;
        /// <summary>
        /// Static, so one value is shared by every TuitionApp instance in the process rather than
        /// held per instance.
        /// </summary>
        private static int _jobRegistrationStarted;
        private Dictionary<string, string> _settingsCache;
        private DateTime _settingsCachedAt;

        private const string MediaGetById = "HWS_PROVIDER_MEDIA_GET_MEDIA_BY_ID";

        /// <summary>
        /// Collects everything the slot calculation needs for one tutor and offering, then
        /// delegates to SlotCalculator.OpenStarts for the UTC window fromUtc to toUtc. Settings are
        /// read on each call. The current time comes from the UtcNow property, so a test clock
        /// moves the notice and horizon limits too.
        /// </summary>
        private async Task<List<DateTime>> OpenStartsAsync(Dictionary<string, object> tutor, Dictionary<string, object> offering, DateTime fromUtc, DateTime toUtc, Guid? ignoreBooking = null)
        {
            var tutorId = tutor.Id("Id");
            // A tutor whose Timezone string cannot be resolved fails the whole request with
            // TIMEZONE_INVALID, rather than falling back to UTC.
            var zone = SlotCalculator.FindTimeZone(tutor.Str("Timezone")) ?? throw Fail(Errors.TIMEZONE_INVALID);
            var slotMinutes = await SettingIntAsync("SlotMinutes");
            var now = UtcNow();
            var rules = new List<AvailabilityRule>();
            // A rule row whose StartTime or EndTime does not parse is skipped without error, so a
            // damaged row just removes that period from the week.
            foreach (var row in await RowsAsync("HWS_APP_TUITION_AVAILABILITY_RULES", Eq("Tutor", tutorId)))
                if (SlotCalculator.TryParseTime(row.Str("StartTime"), out var start) && SlotCalculator.TryParseTime(row.Str("EndTime"), out var end))
                    rules.Add(new AvailabilityRule(row.Int("Weekday"), start, end));
            // Exceptions missing either bound are dropped. Only Kind "Extra" sets the flag to
            // true; "Blocked" or any other value gives false.
            var exceptions = (await RowsAsync("HWS_APP_TUITION_AVAILABILITY_EXCEPTIONS", Eq("Tutor", tutorId)))
                .Where(row => row.Date("StartUtc").HasValue && row.Date("EndUtc").HasValue)
                .Select(row => new AvailabilityException(row.Date("StartUtc").Value, row.Date("EndUtc").Value, row.Str("Kind") == "Extra"))
                .ToList();
            // Slots held by the booking passed as ignoreBooking are left out, so they count as
            // free for this check. Rows without a SlotStartUtc are dropped, and the hash set
            // merges duplicate starts.
            var booked = (await RowsAsync("HWS_APP_TUITION_BOOKING_SLOTS", Eq("Tutor", tutorId)))
                .Where(row => !ignoreBooking.HasValue || row.Id("Booking") != ignoreBooking.Value)
                .Select(row => row.Date("SlotStartUtc")).Where(start => start.HasValue).Select(start => start.Value).ToHashSet();
            // The last two arguments are now plus MinBookingNoticeHours and now plus
            // MaxBookingAheadDays. With now at Monday 10:00 UTC, 24 hours' notice and 30 days
            // ahead, they are Tuesday 10:00 and 30 days after Monday 10:00.
            return SlotCalculator.OpenStarts(zone, rules, exceptions, booked, slotMinutes, offering.Int("DurationMinutes"), fromUtc, toUtc,
                now.AddHours(await SettingIntAsync("MinBookingNoticeHours")),
                now.AddDays(await SettingIntAsync("MaxBookingAheadDays")));
        }

        /// <summary>
        /// Missing, inactive, wrong-kind offerings and unbookable tutors all produce the same
        /// OFFERING_NOT_FOUND. A caller therefore cannot tell these cases apart.
        /// </summary>
        private async Task<(Dictionary<string, object> Offering, Dictionary<string, object> Tutor)> BookableOfferingAsync(Guid offeringId, string kind)
        {
            var offering = await ByIdAsync("HWS_APP_TUITION_OFFERINGS", offeringId);
            if (offering == null || !offering.Bool("IsActive") || offering.Str("Kind") != kind) throw Fail(Errors.OFFERING_NOT_FOUND);
            var tutor = await ByIdAsync("HWS_APP_TUITION_TUTORS", offering.Id("Tutor"));
            if (!IsBookable(tutor)) throw Fail(Errors.OFFERING_NOT_FOUND);
            return (offering, tutor);
        }

        public Task<APIResult> GetTutorOpenSlots(object obj) => Run("Reading open slots", async () =>
        {
            var request = Request<GetOpenSlotsModel>(obj);
            var from = request.FromUtc.Utc();
            var to = request.ToUtc.Utc();
            // The window must be non-empty and at most MaxSlotRangeDays long. For example, from
            // equal to to, or to before from, is refused.
            if (to <= from || to - from > TimeSpan.FromDays(MaxSlotRangeDays)) throw Fail(Errors.RANGE_INVALID);
            var (offering, tutor) = await BookableOfferingAsync(request.Offering, "Lesson");
            // Tutor is optional in the request. Guid.Empty skips the check; any other value must
            // match the offering's own tutor.
            if (request.Tutor != Guid.Empty && request.Tutor != tutor.Id("Id")) throw Fail(Errors.OFFERING_NOT_FOUND);
            return Loaded(new
            {
                Tutor = tutor.Id("Id"), Offering = offering.Id("Id"), TutorTimezone = tutor.Str("Timezone"),
                SlotMinutes = await SettingIntAsync("SlotMinutes"), DurationMinutes = offering.Int("DurationMinutes"),
                Starts = await OpenStartsAsync(tutor, offering, from, to)
            });
        });

        public Task<APIResult> GetTutorOwnAvailability(object obj) => Run("Reading availability", async () =>
        {
            var tutor = await RequireOwnTutorAsync();
            var tutorId = tutor.Id("Id");
            // Exceptions that ended more than a day ago are hidden, so recently finished ones
            // still show.
            var cutoff = UtcNow().AddDays(-1);
            var timezone = tutor.Str("Timezone");
            var slotMinutes = await SettingIntAsync("SlotMinutes");
            var ruleRows = await RowsAsync("HWS_APP_TUITION_AVAILABILITY_RULES", Eq("Tutor", tutorId));
            // StartTime is sorted as a string. This matches time order only for zero-padded
            // "HH:mm" values such as those FormatTime writes, e.g. "09:00" before "13:30".
            var rules = ruleRows.OrderBy(r => r.Int("Weekday")).ThenBy(r => r.Str("StartTime"))
                .Select(r => new { Weekday = r.Int("Weekday"), StartTime = r.Str("StartTime"), EndTime = r.Str("EndTime") }).ToList();
            var exceptionRows = await RowsAsync("HWS_APP_TUITION_AVAILABILITY_EXCEPTIONS", Eq("Tutor", tutorId));
            // An exception with no EndUtc is treated as DateTime.MinValue and so always filtered
            // out.
            var exceptions = exceptionRows.Where(e => (e.Date("EndUtc") ?? DateTime.MinValue) >= cutoff)
                .OrderBy(e => e.Date("StartUtc"))
                .Select(e => new { Id = e.Id("Id"), StartUtc = e.Date("StartUtc"), EndUtc = e.Date("EndUtc"), Kind = e.Str("Kind"), Note = e.Str("Note") }).ToList();
            return Loaded(new { Timezone = timezone, SlotMinutes = slotMinutes, Rules = rules, Exceptions = exceptions });
        });

        public Task<APIResult> SetTutorOwnAvailability(object obj) => Run("Saving availability", async () =>
        {
            var tutorId = (await RequireOwnTutorAsync()).Id("Id");
            var rules = Request<SetAvailabilityModel>(obj).Rules ?? new List<AvailabilityRuleModel>();
            // A request with more than 70 rules is refused before any parsing. A null Rules list
            // becomes empty, which clears the tutor's week.
            if (rules.Count > 70) throw Fail(Errors.INVALID_REQUEST_DATA, "Rules");
            var parsed = new List<(int WeekDay, TimeSpan Start, TimeSpan End)>();
            foreach (var rule in rules)
            {
                // Weekday must be 0 to 6, both times must parse, and the end must be strictly
                // after the start. So 09:00-09:00 is refused.
                if (rule.Weekday < 0 || rule.Weekday > 6 || !SlotCalculator.TryParseTime(rule.StartTime, out var start)
                    || !SlotCalculator.TryParseTime(rule.EndTime, out var end) || end <= start)
                    throw Fail(Errors.INVALID_REQUEST_DATA, "Rules");
                // Rules on the same weekday may touch but not overlap. Monday 09:00-12:00 and
                // 11:00-13:00 fail because 11:00 < 12:00 and 13:00 > 09:00, while 12:00-13:00
                // passes because 12:00 < 12:00 is false.
                if (parsed.Any(other => other.WeekDay == rule.Weekday && start < other.End && end > other.Start))
                    throw Fail(Errors.INVALID_REQUEST_DATA, "Rules");
                parsed.Add((rule.Weekday, start, end));
            }
            // Every rule is validated before this delete, so a bad request leaves the stored rules
            // untouched. The whole set is then replaced rather than merged. If an insert fails
            // part-way, rules already inserted remain.
            Ensure(await DeleteAsync("HWS_APP_TUITION_AVAILABILITY_RULES", Eq("Tutor", tutorId)));
            foreach (var (weekDay, start, end) in parsed)
                Ensure(await InsertAsync("HWS_APP_TUITION_AVAILABILITY_RULES", new Dictionary<string, object>
                {
                    ["Tutor"] = tutorId,
                    ["Weekday"] = weekDay,
                    ["StartTime"] = FormatTime(start),
                    ["EndTime"] = FormatTime(end)
                }));
            return Successes.SAVED.GetAPIResult();
        });

        /// <summary>
        /// Hours come from TotalHours, so 9h05m gives "09:05" and a whole day gives "24:00" rather
        /// than wrapping to "00:00".
        /// </summary>
        private static string FormatTime(TimeSpan time) => $"{(int)time.TotalHours:00}:{time.Minutes:00}";

        public Task<APIResult> AddTutorOwnException(object obj) => Run("Adding an exception", async () =>
        {
            var tutor = await RequireOwnTutorAsync();
            var request = Request<AddExceptionModel>(obj);
            var start = request.StartUtc.Utc();
            var end = request.EndUtc.Utc();
            // Only the exact strings "Extra" and "Blocked" are accepted, compared
            // case-sensitively. Anything else maps to empty and is refused as invalid Kind.
            var kind = request.Kind == "Extra" ? "Extra" : request.Kind == "Blocked" ? "Blocked" : "";
            if (kind.Length == 0) throw Fail(Errors.INVALID_REQUEST_DATA, "Kind");
            // The exception must be non-empty, at most 366 days long, and must still end in the
            // future. A window that has already ended is refused.
            if (end <= start || end - start > TimeSpan.FromDays(366) || end <= UtcNow()) throw Fail(Errors.RANGE_INVALID);
            // A null note becomes empty. The note is trimmed, then cut to its first 200 characters
            // when stored.
            var note = (request.Note ?? "").Trim();
            Ensure(await InsertAsync("HWS_APP_TUITION_AVAILABILITY_EXCEPTIONS", new Dictionary<string, object>
            {
                ["Tutor"] = tutor.Id("Id"),
                ["StartUtc"] = start,
                ["EndUtc"] = end,
                ["Kind"] = kind,
                ["Note"] = note.Length > 200 ? note.Substring(0, 200) : note
            }));
            return Successes.SAVED.GetAPIResult();
        });

        public Task<APIResult> DeleteTutorOwnException(object obj) => Run("Deleting an exception", async () =>
        {
            var tutor = await RequireOwnTutorAsync();
            var id = Request<IdModel>(obj).Id;
            var row = await ByIdAsync("HWS_APP_TUITION_AVAILABILITY_EXCEPTIONS", id);
            // A missing row and another tutor's row both give EXCEPTION_NOT_FOUND, so ownership is
            // not revealed.
            if (row == null || row.Id("Tutor") != tutor.Id("Id")) throw Fail(Errors.EXCEPTION_NOT_FOUND);
            // The delete repeats the Tutor condition, so it can only remove a row of this tutor
            // even by Id.
            Ensure(await DeleteAsync("HWS_APP_TUITION_AVAILABILITY_EXCEPTIONS", Eq("Id", id), Eq("Tutor", tutor.Id("Id"))));
            return Successes.DELETED.GetAPIResult();
        });

        /// <summary>
        /// Student view of a booking, including refunds and the free-cancellation deadline. That
        /// deadline is StartUtc minus freeCancellationHours: a 15:00 start with 24 hours gives
        /// 15:00 the day before. A null StartUtc gives a null deadline.
        /// </summary>
        private static object StudentBooking(Dictionary<string, object> b, Names names, int freeCancellationHours) => new
        {
            Id = b.Id("Id"),
            Tutor = b.Id("Tutor"),
            TutorName = names.Tutor(b.Id("Tutor")),
            TutorSlug = names.TutorSlug(b.Id("Tutor")),
            Offering = b.Id("Offering"),
            OfferingTitle = names.Offering(b.Id("Offering")),
            StartUtc = b.Date("StartUtc"),
            EndUtc = b.Date("EndUtc"),
            Status = b.Str("Status"),
            CreditsCharged = b.Dec("CreditsCharged"),
            CreditsRefunded = b.Dec("CreditsRefunded"),
            IsTrial = b.Bool("IsTrial"),
            MeetingUrl = b.Str("MeetingUrl"),
            StudentTimezone = b.Str("StudentTimezone"),
            StudentNote = b.Str("StudentNote"),
            ProblemReport = b.Str("ProblemReport"),
            CancelledOn = b.Date("CancelledOn"),
            FreeCancellationUntilUtc = b.Date("StartUtc")?.AddHours(-freeCancellationHours)
        };

        /// <summary>
        /// Tutor view of a booking. It carries the student's name but not their Id or email, and
        /// leaves out refunds and commission.
        /// </summary>
        private static object TutorBooking(Dictionary<string, object> b, Names names) => new
        {
            Id = b.Id("Id"),
            StudentName = b.Str("StudentName"),
            Offering = b.Id("Offering"),
            OfferingTitle = names.Offering(b.Id("Offering")),
            StartUtc = b.Date("StartUtc"),
            EndUtc = b.Date("EndUtc"),
            Status = b.Str("Status"),
            CreditsCharged = b.Dec("CreditsCharged"),
            IsTrial = b.Bool("IsTrial"),
            MeetingUrl = b.Str("MeetingUrl"),
            StudentTimezone = b.Str("StudentTimezone"),
            StudentNote = b.Str("StudentNote"),
            ProblemReport = b.Str("ProblemReport"),
            CancelledOn = b.Date("CancelledOn")
        };

        /// <summary>
        /// Admin view of a booking. It is the widest of the three, adding student Id and email and
        /// the CommissionPercent stored on the booking.
        /// </summary>
        private static object AdminBooking(Dictionary<string, object> b, Names names) => new
        {
            Id = b.Id("Id"),
            Tutor = b.Id("Tutor"),
            TutorName = names.Tutor(b.Id("Tutor")),
            Student = b.Id("Student"),
            StudentName = b.Str("StudentName"),
            StudentEmail = b.Str("StudentEmail"),
            Offering = b.Id("Offering"),
            OfferingTitle = names.Offering(b.Id("Offering")),
            StartUtc = b.Date("StartUtc"),
            EndUtc = b.Date("EndUtc"),
            Status = b.Str("Status"),
            CreditsCharged = b.Dec("CreditsCharged"),
            CommissionPercent = b.Dec("CommissionPercent"),
            CreditsRefunded = b.Dec("CreditsRefunded"),
            IsTrial = b.Bool("IsTrial"),
            StudentNote = b.Str("StudentNote"),
            ProblemReport = b.Str("ProblemReport"),
            CancelledOn = b.Date("CancelledOn")
        };

        /// <summary>
        /// Loads a booking only when it belongs to the given student. A missing booking and someone
        /// else's booking both raise BOOKING_NOT_FOUND.
        /// </summary>
        private async Task<Dictionary<string, object>> OwnBookingAsync(Guid bookingId, Guid student)
        {
            var b = await ByIdAsync("HWS_APP_TUITION_BOOKINGS", bookingId);
            if (b == null || b.Id("Student") != student) throw Fail(Errors.BOOKING_NOT_FOUND);
            return b;
        }
    }
}
