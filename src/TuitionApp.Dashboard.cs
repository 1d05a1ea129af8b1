/*
 * Builds the admin dashboard for the tuition app and writes and reverses tutor earnings rows.
 * AdminGetDashboard loads whole collections through RowsAsync and does all filtering in memory: a
 * window of whole UTC days ending tonight, a previous window of the same length, a per-day series,
 * a top-tutor table and short queues. Booking earnings go through WriteEarningAsync, which splits
 * the gross with Commission.Split and inserts a Payable row keyed by a unique SourceKey.
 * ReverseEarningAsync marks that row Reversed. Ensure turns a failed APIResult into a thrown
 * error.
 */
using System.Runtime.InteropServices;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Platform;
using Microsoft.AspNetCore.Http;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;
using System.Linq;
using System.Collections.Generic;
using Dorravel.Workspace.Abstractions.Email;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Database;

namespace Dorravel.Workspace.App.Tuition;

public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
{
    // ============================================================
    //   Providers
    // ============================================================

    private Task<APIResult> DeleteAsync(string collection, params DatabaseQuerySearchItem[] conditions)
        => _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel { Collection = collection, Parameters = conditions.ToList() }
        });

    // ---- Responses --------------------------------------------------------

    private static void Ensure(APIResult result, ErrorCode? onUnique = null)
    {
        // A successful result passes through; every other path throws.
        if (result.Success) return;
        // A unique-index violation is reported with the caller's own error
        // rather than as a failed save.
        if (onUnique != null && IsUniqueViolation(result)) throw Fail(onUnique, "");
        // The detail falls back in order: AdditionalErrorInformation, then Message, then
        // ErrorCode, then an empty string.
        throw Fail(Errors.SAVE_FAILED, result.AdditionalErrorInformation ?? result.Message ?? result.ErrorCode ?? "");
    }

    /// <summary>
    /// Matches either the code or the message of the database unique-values error, so a provider
    /// that fills in only one of them is still recognised; a successful result never counts.
    /// </summary>
    internal static bool IsUniqueViolation(APIResult result)
    {
        var code = ErrorCodes.Get().Database().ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES;
        return !result.Success && (result.ErrorCode == code.Code || result.Message == code.Message);
    }

    /// <summary>
    /// Slices an already loaded list in memory and reports the pagination beside it.
    /// </summary>
    private static APIResult Page<T>(List<T> rows, int page, int pageSize)
    {
        // A page size of zero or less returns every row as one page, with PageSize equal to the
        // row count.
        if (pageSize <= 0) return Loaded(rows, new { Pagination = new { Page = 1, PageSize = rows.Count, PageCount = 1, Total = rows.Count } });
        // Page size is capped at 200 and page numbers below 1 become 1. Example: 45 rows, pageSize
        // 20, page 3 skips 40 and takes 5, giving PageCount 3. Page 4 returns an empty list with
        // the same totals.
        pageSize = Math.Min(pageSize, 200);
        page = Math.Max(page, 1);
        return Loaded(rows.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            new { Pagination = new { Page = page, PageSize = pageSize, PageCount = (int)Math.Ceiling(rows.Count / (double)pageSize), Total = rows.Count } });
    }

    // ============================================================
    //   Admin — command centre
    // ============================================================

    public Task<APIResult> AdminGetDashboard(object obj)
        => Run("Reading the dashboard", async () =>
        {
            var request = Request<DashboardModel>(obj);
            // A missing or non-positive Days means 30, and the result is clamped to 7..365, so 3
            // becomes 7 and 500 becomes 365.
            var days = Math.Clamp(request.Days > 0 ? request.Days.Value : 30, 7, 365);
            var now = UtcNow();
            // The window is [from, to) and to is next midnight UTC, so today counts. With days 30
            // it covers today and the 29 days before it.
            var to = now.Date.AddDays(1);
            var from = to.AddDays(-days);
            // The comparison window is the same length and ends exactly where the current one
            // starts, so figures such as PreviousGrossGbp line up like for like.
            var previousFrom = from.AddDays(-days);

            var tutors = await RowsAsync("HWS_APP_TUITION_TUTORS");
            var bookings = await RowsAsync("HWS_APP_TUITION_BOOKINGS");
            var submissions = await RowsAsync("HWS_APP_TUITION_SUBMISSIONS");
            // Reversed earnings are dropped here, so they are left out of every money figure,
            // including PayableGbp and the top-tutor table.
            var earnings = (await RowsAsync("HWS_APP_TUITION_EARNINGS")).Where(e => Rec.Str(e, "Status") != "Reversed").ToList();
            var payouts = await RowsAsync("HWS_APP_TUITION_PAYOUTS");
            var offerings = await RowsAsync("HWS_APP_TUITION_OFFERINGS");
            var subjects = await RowsAsync("HWS_APP_TUITION_SUBJECTS");
            // Each collection's Ids must be unique, as ToDictionary throws on a repeated key.
            var names = new Names
            {
                Tutors = tutors.ToDictionary(t => Rec.Id(t, "Id")),
                Offerings = offerings.ToDictionary(o => Rec.Id(o, "Id"))
            };
            // Used below to flag waiting essays as overdue.
            int turnaroundDays = await SettingIntAsync("MarkingTurnaroundDays");

            // Lessons belong to the period by StartUtc. A row with no StartUtc never matches,
            // because comparing a null date is false.
            var periodLessons = bookings.Where(b => Rec.Date(b, "StartUtc") >= from && Rec.Date(b, "StartUtc") < to).ToList();
            int completed = periodLessons.Count(b => Rec.Str(b, "Status") == "Completed");
            int noShow = periodLessons.Count(b => Rec.Str(b, "Status") == "NoShow");
            // Cancellations are counted by when they happened, not by lesson start, and across all
            // bookings, not only periodLessons.
            int cancelled = bookings.Count(b => Rec.Date(b, "CancelledOn") >= from && Rec.Date(b, "CancelledOn") < to);

            // This uses now, not the window end, so later today is included. Sorting soonest first
            // makes Take(DashboardListSize) below show the next lessons.
            var upcoming = bookings.Where(b => Rec.Str(b, "Status") == "Confirmed" && Rec.Date(b, "StartUtc") >= now).OrderBy(b => Rec.Date(b, "StartUtc")).ToList();
            // Disputes and waiting essays are ordered oldest first, so the queues below show the
            // longest-waiting items.
            var disputed = bookings.Where(b => Rec.Str(b, "Status") == "Disputed").OrderBy(b => Rec.Date(b, "StartUtc")).ToList();
            var submissionsWaiting = submissions.Where(s => Rec.Str(s, "Status") == "Submitted").OrderBy(s => Rec.Date(s, "SubmittedOn")).ToList();
            var markingInPeriod = submissions.Where(s => Rec.Date(s, "ReturnedOn") >= from && Rec.Date(s, "ReturnedOn") < to).ToList();
            // Turnaround counts only essays returned in the window that have both dates. An essay
            // missing either date is left out of the average but still counts in Returned.
            var returnHours = markingInPeriod.Where(s => Rec.Date(s, "SubmittedOn").HasValue && Rec.Date(s, "ReturnedOn").HasValue)
                .Select(s => (Rec.Date(s, "ReturnedOn")!.Value - Rec.Date(s, "SubmittedOn")!.Value).TotalHours).ToList();

            var periodEarnings = earnings.Where(e => Rec.Date(e, "EarnedOn") >= from && Rec.Date(e, "EarnedOn") < to).ToList();
            var previousEarnings = earnings.Where(e => Rec.Date(e, "EarnedOn") >= previousFrom && Rec.Date(e, "EarnedOn") < from).ToList();

            // One entry per day, from the first day of the window up to today. Each day rescans
            // the lists, so the cost grows with days times rows.
            var series = Enumerable.Range(0, days).Select(i =>
            {
                var day = from.AddDays(i);
                // Lesson outcomes come from periodLessons by start date, while LessonsCancelled
                // below scans all bookings by cancellation date.
                var lessons = periodLessons.Where(b => Rec.Date(b, "StartUtc")?.Date == day).ToList();
                var received = submissions.Where(s => Rec.Date(s, "SubmittedOn")?.Date == day).ToList();
                var returned = submissions.Where(s => Rec.Date(s, "ReturnedOn")?.Date == day).ToList();
                return new
                {
                    Date = day,
                    LessonsCompleted = lessons.Count(b => Rec.Str(b, "Status") == "Completed"),
                    LessonsNoShow = lessons.Count(b => Rec.Str(b, "Status") == "NoShow"),
                    LessonsCancelled = bookings.Count(b => Rec.Date(b, "CancelledOn")?.Date == day),
                    SubmissionsReceived = received.Count,
                    SubmissionsReturned = returned.Count,
                    LessonCommissionGbp = periodEarnings.Where(e => Rec.Date(e, "EarnedOn")?.Date == day && Rec.Id(e, "Booking") != Guid.Empty).Sum(e => Rec.Dec(e, "CommissionGbp")),
                    MarkingCommissionGbp = periodEarnings.Where(e => Rec.Date(e, "EarnedOn")?.Date == day && Rec.Id(e, "Submission") != Guid.Empty).Sum(e => Rec.Dec(e, "CommissionGbp"))
                };
            }).ToList();

            // Earnings with a Booking id count as lessons and those with a Submission id as
            // marking. Tutors are ranked by gross, highest first, with ties broken by name
            // ignoring case, and at most five are kept.
            var topTutors = periodEarnings.GroupBy(e => Rec.Id(e, "Tutor"))
                .Select(group => new TutorEarningsRow(
                    group.Key,
                    names.Tutor(group.Key),
                    group.Count(e => Rec.Id(e, "Booking") != Guid.Empty),
                    group.Count(e => Rec.Id(e, "Submission") != Guid.Empty),
                    group.Sum(e => Rec.Dec(e, "GrossGbp")),
                    group.Sum(e => Rec.Dec(e, "CommissionGbp"))))
                .OrderByDescending(row => row.GrossGbp).ThenBy(row => row.TutorName, StringComparer.OrdinalIgnoreCase).Take(5).ToList();

            // Held adds completed and no-show lessons. Overdue means submitted more than
            // turnaroundDays × 24 hours ago, for example over 72 hours when the setting is 3.
            // PayableGbp and PayableTutors cover all time, while PaidOutGbp uses only payouts
            // dated inside the window.
            return Loaded(new
            {
                Days = days, FromUtc = from, ToUtc = to,
                Tutors = new
                {
                    Total = tutors.Count,
                    Active = tutors.Count(t => Rec.Bool(t, "IsActive")),
                    Published = tutors.Count(t => Rec.Bool(t, "IsActive") && Rec.Bool(t, "IsPublished"))
                },
                ActiveSubjects = subjects.Count(s => Rec.Bool(s, "IsActive")),
                ActiveOfferings = offerings.Count(o => Rec.Bool(o, "IsActive")),
                Bookings = new
                {
                    Upcoming = upcoming.Count,
                    Next7Days = upcoming.Count(b => Rec.Date(b, "StartUtc") < now.AddDays(7)),
                    Disputed = disputed.Count,
                    Held = completed + noShow,
                    Completed = completed,
                    NoShows = noShow,
                    Cancelled = cancelled,
                    PreviousHeld = CountHeldLessons(bookings.Where(b => Rec.Date(b, "StartUtc") >= previousFrom && Rec.Date(b, "StartUtc") < from))
                },
                Essays = new
                {
                    Waiting = submissionsWaiting.Count,
                    Overdue = submissionsWaiting.Count(s => Rec.Date(s, "SubmittedOn") < now.AddHours(-turnaroundDays * 24.0)),
                    Submitted = submissions.Count(s => Rec.Date(s, "SubmittedOn") >= from && Rec.Date(s, "SubmittedOn") < to),
                    PreviousSubmitted = submissions.Count(s => Rec.Date(s, "SubmittedOn") >= previousFrom && Rec.Date(s, "SubmittedOn") < from),
                    Returned = markingInPeriod.Count,
                    AverageTurnaroundHours = returnHours.Count == 0 ? (double?)null : Math.Round(returnHours.Average(), 1),
                    TurnaroundDays = turnaroundDays
                },
                Money = new
                {
                    GrossGbp = SumColumn(periodEarnings, "GrossGbp"),
                    CommissionGbp = SumColumn(periodEarnings, "CommissionGbp"),
                    NetGbp = SumColumn(periodEarnings, "NetGbp"),
                    PreviousGrossGbp = SumColumn(previousEarnings, "GrossGbp"),
                    PreviousCommissionGbp = SumColumn(previousEarnings, "CommissionGbp"),
                    PayableGbp = SumColumn(earnings.Where(e => Rec.Str(e, "Status") == "Payable"), "NetGbp"),
                    PayableTutors = earnings.Where(e => Rec.Str(e, "Status") == "Payable").Select(e => Rec.Id(e, "Tutor")).Distinct().Count(),
                    PaidOutGbp = SumColumn(payouts.Where(p => Rec.Date(p, "PaidOn") >= from && Rec.Date(p, "PaidOn") < to), "AmountGbp")
                },
                Series = series,
                TopTutors = topTutors,
                Upcoming = upcoming.Take(DashboardListSize).Select(b => AdminBooking(b, names)).ToList(),
                Disputes = disputed.Take(DashboardListSize).Select(b => AdminBooking(b, names)).ToList(),
                EssayQueue = submissionsWaiting.Take(DashboardListSize).Select(s => AdminSubmission(s, names)).ToList()
            });
        });

    // ============================================================
    //   Tutor earnings
    // ============================================================

    /// <summary>Writes the tutor's earnings row for a booking. "booking:{id}" is
    /// unique, so a repeated write cannot pay twice.</summary>
    private Task WriteBookingEarningAsync(Dictionary<string, object?> booking)
        => WriteEarningAsync(Rec.Id(booking, "Tutor"), $"booking:{Rec.Id(booking, "Id")}",
            Rec.Dec(booking, "CreditsCharged"), Rec.Dec(booking, "CommissionPercent"),
            bookingId: Rec.Id(booking, "Id"), submissionId: null);

    /// <summary>
    /// Stores the split as computed, so gross, commission and net on the row come from the same
    /// Commission.Split call.
    /// </summary>
    private async Task WriteEarningAsync(Guid tutorId, string sourceKey, decimal gross, decimal commissionPercent, Guid? bookingId, Guid? submissionId)
    {
        // A zero or negative gross writes nothing, so free or uncharged work leaves no earnings
        // row.
        if (gross <= 0) return;
        // The first element of the split is discarded, because the gross passed in is stored as it
        // is.
        var (_, commission, net) = Commission.Split(gross, commissionPercent);
        var data = new Dictionary<string, object?>
        {
            ["Tutor"] = tutorId, ["SourceKey"] = sourceKey, ["GrossGbp"] = gross,
            ["CommissionGbp"] = commission, ["NetGbp"] = net, ["Status"] = "Payable", ["EarnedOn"] = UtcNow()
        };
        // Only the ids given are written. A booking earning leaves Submission unset, which is what
        // makes EarningShape report it as a Lesson.
        if (bookingId.HasValue) data["Booking"] = bookingId.Value;
        if (submissionId.HasValue) data["Submission"] = submissionId.Value;
        var result = await InsertAsync("HWS_APP_TUITION_EARNINGS", data);
        // A unique-index clash on SourceKey means this source already has a row, so it is treated
        // as done and a retry pays nothing twice. Any other failure throws.
        if (!result.Success && !IsUniqueViolation(result))
            throw new InvalidOperationException($"Writing earnings {sourceKey} failed: {result.ErrorCode} {result.AdditionalErrorInformation}");
    }

    /// <summary>
    /// Only rows still Payable are flipped to Reversed, so rows in any other status keep their
    /// status. A failed update throws SAVE_FAILED through Ensure.
    /// </summary>
    private async Task ReverseEarningAsync(string sourceKey)
    {
        Ensure(await UpdateAsync("HWS_APP_TUITION_EARNINGS", new Dictionary<string, object?> { ["Status"] = "Reversed" },
            Eq("SourceKey", sourceKey), Eq("Status", "Payable")));
    }

    // ============================================================
    //   Shapes and helpers
    // ============================================================

    private static object EarningShape(Dictionary<string, object?> e, string tutorName = "") =>
        new
        {
            Id = Rec.Id(e, "Id"), Tutor = Rec.Id(e, "Tutor"), TutorName = tutorName,
            Booking = NullableId(e, "Booking"), Submission = NullableId(e, "Submission"),
            Kind = Rec.Id(e, "Submission") != Guid.Empty ? "Marking" : "Lesson",
            GrossGbp = Rec.Dec(e, "GrossGbp"), CommissionGbp = Rec.Dec(e, "CommissionGbp"), NetGbp = Rec.Dec(e, "NetGbp"),
            Status = Rec.Str(e, "Status"), Payout = NullableId(e, "Payout"), EarnedOn = Rec.Date(e, "EarnedOn")
        };

    /// <summary>
    /// TutorName defaults to empty when the caller has no name lookup. Dates come from Rec.Date and
    /// may be null.
    /// </summary>
    private static object PayoutShape(Dictionary<string, object?> p, string tutorName = "") =>
        new
        {
            Id = Rec.Id(p, "Id"), Tutor = Rec.Id(p, "Tutor"), TutorName = tutorName,
            AmountGbp = Rec.Dec(p, "AmountGbp"), PaidOn = Rec.Date(p, "PaidOn"),
            BankReference = Rec.Str(p, "BankReference"), Notes = Rec.Str(p, "Notes"),
            PeriodFrom = Rec.Date(p, "PeriodFrom"), PeriodTo = Rec.Date(p, "PeriodTo")
        };
}
