namespace Dorravel.Workspace.App.Tuition;

using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;
using System.Text.Json;

/// <summary>
/// Private tuition booking — a PLATFORM app.
///
/// Each declared collection gets isolation "None". All of this module's data
/// is platform-wide — a booking crosses two organizations by construction — so
/// isolating it would only ever address the wrong rows.
/// </summary>
public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
{
    /// <summary>
    /// Totals of a tutor's own ledger. "Payable" is money owed but not yet
    /// settled; "Paid" is money already settled. A reversed line counts
    /// towards neither — it was never payable, and was never paid.
    ///
    /// Takes a list rather than re-reading per call, because the two list
    /// shapes (admin: every tutor; tutor: their own) want the same totals
    /// of the same loaded set.
    /// </summary>
    private static object Totals(IEnumerable<Dictionary<string, object>> earnings)
    {
        // The rows are materialised once because they are read in four separate passes. This
        // matters for a grouping passed in from the report.
        var rows = earnings.ToList();
        decimal Sum(string status, string field) => rows
            .Where(e => Rec.Str(e, "Status") == status)
            .Sum(e => Rec.Dec(e, field));

        // Payable and Paid count only those two statuses, while Gross and Commission count every
        // line that is not Reversed. The two sets of figures need not reconcile. For example,
        // Payable net 80, Paid net 50 and Reversed net 30 give Payable 80 and Paid 50, and the
        // reversed 30 appears nowhere.
        return new
        {
            PayableGbp = Sum("Payable", "NetGbp"),
            PaidGbp = Sum("Paid", "NetGbp"),
            GrossGbp = rows
                .Where(e => Rec.Str(e, "Status") != "Reversed")
                .Sum(e => Rec.Dec(e, "GrossGbp")),
            CommissionGbp = rows
                .Where(e => Rec.Str(e, "Status") != "Reversed")
                .Sum(e => Rec.Dec(e, "CommissionGbp"))
        };
    }


    // GetTutorOwnEarnings — tutor's own ledger

    /// <summary>
    /// A tutor's own ledger: one line per earned session, plus the money
    /// already paid out. Listing lines is the point — a tutor reconciling
    /// against their own records needs to see what produced the total, not
    /// just the total.
    ///
    /// The query is scoped to the caller's tutor id; the filter below restates
    /// it as defence in depth, because an earnings ledger is the one place a
    /// leaked row is a numeric fact about someone's income rather than a
    /// scheduling detail.
    /// </summary>
    public Task<APIResult> GetTutorOwnEarnings(object? obj) => Run("Reading earnings", async () =>
    {
        var tutor = await RequireOwnTutorAsync();
        var tutorId = Rec.Id(tutor, "Id");

        // In descending order, lines without EarnedOn sort last.
        var earnings = (await RowsAsync("HWS_APP_TUITION_EARNINGS", Eq("Tutor", tutorId)))
            .Where(e => Rec.Id(e, "Tutor") == tutorId)
            .OrderByDescending(e => Rec.Date(e, "EarnedOn"))
            .ToList();

        var totals = Totals(earnings);

        var payouts = await RowsAsync("HWS_APP_TUITION_PAYOUTS", Eq("Tutor", tutorId));
        return Loaded(new
        {
            Totals = totals,
            Earnings = earnings.Select(e => EarningShape(e)).ToList(),
            Payouts = payouts.OrderByDescending(p => Rec.Date(p, "PaidOn"))
                .Select(p => PayoutShape(p))
                .ToList()
        });
    });


    // AdminGetEarningsReport — finance report

    /// <summary>
    /// Earnings across every tutor, optionally narrowed. Totals are over the
    /// matching set, not the page — a "payable vs paid" figure that ignores
    /// the current filter would be actively misleading for finance.
    /// </summary>
    public Task<APIResult> AdminGetEarningsReport(object? obj) => Run("Reading the earnings report", async () =>
    {
        var request = Request<EarningsReportModel>(obj);
        var from = request.From is DateTime f ? Rec.Utc(f) : (DateTime?)null;
        var to = request.To is DateTime t ? Rec.Utc(t) : (DateTime?)null;

        // A null or empty Tutor means every tutor.
        var all = request.Tutor != null && request.Tutor != Guid.Empty
            ? await RowsAsync("HWS_APP_TUITION_EARNINGS", Eq("Tutor", request.Tutor))
            : await RowsAsync("HWS_APP_TUITION_EARNINGS", Array.Empty<DatabaseQuerySearchItem>());

        // From is inclusive and To is exclusive, so From 1 Mar and To 1 Apr cover exactly March.
        // When either bound is set, lines without EarnedOn drop out, because a comparison against
        // a null date is false.
        var earnings = all
            .Where(e => (from is null || Rec.Date(e, "EarnedOn") >= from)
                     && (to is null || Rec.Date(e, "EarnedOn") < to))
            .OrderByDescending(e => Rec.Date(e, "EarnedOn"))
            .ToList();

        // Tutor names are resolved in one pass, not per row — the report can
        // run over many thousands of earnings.
        var tutors = await RowsAsync("HWS_APP_TUITION_TUTORS", Array.Empty<DatabaseQuerySearchItem>());
        // Tutor ids must be unique, because ToDictionary throws on a duplicate key.
        var tutorNames = tutors.ToDictionary(x => Rec.Id(x, "Id"), x => Rec.Str(x, "DisplayName"));

        var totals = Totals(earnings);

        // Per-tutor subtotals, so the report answers "who is owed what" without
        // a breakdown pass on top of it.
        var byTutor = earnings.GroupBy(e => Rec.Id(e, "Tutor"))
            .Select(group => new
            {
                Tutor = group.Key,
                TutorName = tutorNames.GetValueOrDefault(group.Key, ""),
                Totals = Totals(group)
            })
            .OrderBy(row => row.TutorName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return Loaded(new
        {
            Totals = totals,
            ByTutor = byTutor,
            Earnings = earnings.Select(e => EarningShape(
                e, tutorNames.GetValueOrDefault(Rec.Id(e, "Tutor"), ""))).ToList()
        });
    });


    // AdminCreatePayout — record a payout

    /// <summary>
    /// Record a payout to a tutor for everything that is payable up to a date.
    ///
    /// This RECORDS a payout; it does not move money. The platform does not
    /// hold client funds, so there is no balance to "send" a payout from and
    /// no integration to invent — the admin transfers the money out of band
    /// (bank transfer, PayPal, whatever) and then records what was transferred
    /// and when, here. That is stated loudly rather than left looking like a
    /// button that does nothing.
    ///
    /// Both PeriodTo and PaidOn are required. "Not already covered" is
    /// interpreted from the ledger (lines already carrying a payout) rather
    /// than from where the previous period ended: a date comparison alone
    /// would either double-pay lines dated before a later-dated payout, or
    /// skip lines entered after an earlier-dated one.
    /// </summary>
    public Task<APIResult> AdminCreatePayout(object? obj) => Run("Recording a payout", async () =>
    {
        var request = Request<CreatePayoutModel>(obj);

        if (await ByIdAsync("HWS_APP_TUITION_TUTORS", request.Tutor) == null)
            throw Fail(Errors.TUTOR_NOT_FOUND);
        // A default DateTime stands for a missing field. When both are missing, the error names
        // PeriodTo, because it is checked first.
        if (request.PeriodTo == default || request.PaidOn == default)
            throw Fail(Errors.INVALID_REQUEST_DATA, request.PeriodTo == default ? "PeriodTo" : "PaidOn");

        // PeriodTo is inclusive (<= below), unlike the report's exclusive To. A PeriodTo of 31 Mar
        // 00:00 UTC covers lines earned at that instant but not later that day.
        var periodTo = Rec.Utc(request.PeriodTo);
        var paidOn = Rec.Utc(request.PaidOn);

        var earnings = await RowsAsync(
            "HWS_APP_TUITION_EARNINGS",
            Eq("Tutor", request.Tutor),
            Eq("Status", "Payable"));

        // Undated lines map to DateTime.MaxValue, so they are never included in a payout. Status
        // is checked again in memory, and a line already carrying a payout id is skipped even
        // while it still reads Payable.
        var payable = earnings
            .Where(e => Rec.Str(e, "Status") == "Payable"
                     && Rec.Id(e, "Payout") == Guid.Empty
                     && (Rec.Date(e, "EarnedOn") ?? DateTime.MaxValue) <= periodTo)
            .ToList();

        if (payable.Count == 0)
            throw Fail(Errors.NOTHING_TO_PAY);

        // Reference first, so the payout can be addressed after the insert
        // without relying on the store having echoed an Id back.
        var reference = Guid.NewGuid().ToString("N");
        // PeriodFrom is the earliest EarnedOn among the lines selected above. Undated lines are
        // already excluded, so the periodTo fallback does not apply to them.
        Ensure(await InsertAsync("HWS_APP_TUITION_PAYOUTS", new Dictionary<string, object?>
        {
            ["Reference"] = reference,
            ["Tutor"] = request.Tutor,
            ["AmountGbp"] = 0m,                 // set below, against the same rows
            ["PaidOn"] = paidOn,
            ["BankReference"] = (request.BankReference ?? "").Trim(),
            ["Notes"] = request.Notes ?? "",
            ["PeriodFrom"] = payable.Min(e => Rec.Date(e, "EarnedOn") ?? periodTo),
            ["PeriodTo"] = periodTo
        }));

        // The payout is looked up by the generated reference. If the row cannot be found, the
        // request fails before any earnings line is touched.
        var payout = (await RowAsync("HWS_APP_TUITION_PAYOUTS", Eq("Reference", reference)))
            ?? throw Fail(Errors.SAVE_FAILED);
        var payoutId = Rec.Id(payout, "Id");

        // Each line is conditioned on still being payable. If it was reversed
        // (or paid elsewhere) between the read above and this write, it stays
        // put rather than being counted into a payout it was not part of.
        foreach (var e in payable)
        {
            // The update's result is not checked; the re-read below is what decides which lines
            // belong to the payout.
            await UpdateAsync(
                "HWS_APP_TUITION_EARNINGS",
                new Dictionary<string, object?> { ["Status"] = "Paid", ["Payout"] = payoutId },
                Eq("Id", Rec.Id(e, "Id")),
                Eq("Status", "Payable"));
        }

        // The amount is re-read from what actually got attached, so a race
        // cannot leave the payout's stated amount disagreeing with the lines
        // it claims to cover.
        var attached = await RowsAsync("HWS_APP_TUITION_EARNINGS", Eq("Payout", payoutId));
        var amount = attached.Sum(e => Rec.Dec(e, "NetGbp"));

        // This also catches attached lines whose net amounts sum to zero or below, not only the
        // case where every conditional update missed.
        if (amount <= 0)
        {
            // Every line lost the race, or the attached lines net to nothing. The attached lines
            // go back to Payable, and the empty payout is removed rather than left standing as a
            // zero-value obligation that looks settled.
            Ensure(await UpdateAsync(
                "HWS_APP_TUITION_EARNINGS",
                new Dictionary<string, object?> { ["Status"] = "Payable", ["Payout"] = null },
                Eq("Payout", payoutId)));
            await DeleteAsync("HWS_APP_TUITION_PAYOUTS", Eq("Id", payoutId));
            throw Fail(Errors.NOTHING_TO_PAY);
        }

        Ensure(await UpdateAsync(
            "HWS_APP_TUITION_PAYOUTS",
            new Dictionary<string, object?> { ["AmountGbp"] = amount },
            Eq("Id", payoutId)));
        // The row was read back with the placeholder amount of 0, so it is patched before being
        // shaped into the response.
        payout["AmountGbp"] = amount;

        return Successes.PAYOUT_CREATED.GetAPIResult(PayoutShape(payout));
    });


    // AdminGetPayouts — payout register

    /// <summary>
    /// The payouts themselves — what finance booked as sent, and against
    /// which tutor. Paged, optionally narrowed to one tutor.
    /// </summary>
    public Task<APIResult> AdminGetPayouts(object? obj) => Run("Reading payouts", async () =>
    {
        var request = Request<AdminListModel>(obj);
        var conditions = new List<DatabaseQuerySearchItem>();
        // A null or empty Tutor leaves the register unfiltered.
        if (request.Tutor is Guid tutorId && tutorId != Guid.Empty)
            conditions.Add(Eq("Tutor", tutorId));

        var tutors = await RowsAsync("HWS_APP_TUITION_TUTORS", Array.Empty<DatabaseQuerySearchItem>());
        var tutorNames = tutors.ToDictionary(x => Rec.Id(x, "Id"), x => Rec.Str(x, "DisplayName"));

        var rows = (await RowsAsync("HWS_APP_TUITION_PAYOUTS", conditions.ToArray()))
            .OrderByDescending(p => Rec.Date(p, "PaidOn"))
            .Select(p => PayoutShape(p, tutorNames.GetValueOrDefault(Rec.Id(p, "Tutor"), "")))
            .ToList();

        // Ordering happens over the whole matching set before paging, so pages follow PaidOn
        // across the full register.
        return Page<object>(rows, request.Page, request.PageSize);
    });


    // Isolation declaration — startup action

    /// <summary>
    /// Declare this module's relationship to workspace isolation, once, at
    /// startup. Explicit rather than left to the default so the decision is
    /// recorded rather than inherited silently.
    ///
    /// Failure is swallowed and logged. Isolation declaration must not turn a
    /// database outage into an application that will not start.
    /// </summary>
    private static async Task DeclareIsolationAsync(IComponentContext componentContext)
    {
        // Each collection is attempted independently, so one failure does not stop the rest from
        // being declared.
        foreach (var collection in TuitionCollections.InstallOrder)
        {
            try
            {
                var result = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = "HWS_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION",
                    Data = new Dictionary<string, object?>
                    {
                        ["Collection"] = collection,
                        ["Isolation"] = "None",
                        ["IsolationReason"] = IsolationReason
                    }
                });

                if (!result.Success)
                    Console.WriteLine($"[Isolation] {collection}: {result.ErrorCode} {result.AdditionalErrorInformation}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Isolation] {collection}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Register the HWS_APP_TUITION_RUN_SCHEDULED_WORK action with the
    /// scheduler. Best-effort and bounded: the scheduler may activate after
    /// this component, so we retry 20 times (~10 minutes) before giving up.
    /// We NEVER crash startup, and never register a second timer.
    /// </summary>
    private void StartScheduledJobRegistration()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and goes on to
        // start the loop.
        if (Interlocked.Exchange(ref _jobRegistrationStarted, 1) == 1)
            return; // The timer is registered once per process.

        // This is fire-and-forget. Every exception inside the loop is caught, so nothing surfaces
        // on the discarded task.
        _ = Task.Run(async () =>
        {
            for (var attempt = 1; attempt <= JobRegistrationAttempts; attempt++)
            {
                // The first wait is 10 seconds and later waits are 30. If JobRegistrationAttempts
                // is 20, the waits total 10 + 19 × 30 = 580 seconds.
                await Task.Delay(TimeSpan.FromSeconds(attempt == 1 ? 10 : 30));
                try
                {
                    var result = await _componentContext.Actions.RunAction(
                        new DorravelWorkspaceComponentActionRequest
                        {
                            Action = "HWS_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB",
                            Data = new Dorravel.Workspace.Abstractions.Providers.BackgroundJobs.RunReccuringBackgoundJobModel
                            {
                                JobName = ScheduledJobName,
                                Cron = ScheduledJobCron,
                                ActionRequest = new DorravelWorkspaceComponentActionRequest
                                {
                                    Action = ScheduledJobName,
                                    Data = new Dictionary<string, object?>()
                                }
                            }
                        });
                    // A null result counts as a failure. A non-success result is retried without
                    // being logged, and only an exception on the final attempt is written out.
                    if (result?.Success == true)
                    {
                        Console.WriteLine("[Tuition] Scheduled work registered (*/10 * * * *, UTC)");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (attempt == JobRegistrationAttempts)
                        Console.WriteLine($"[Tuition] Scheduled work not registered: {ex.Message}");
                }
            }
        });
    }

    /// <summary>
    /// The recurring entry point. A run that overlaps one still in progress is
    /// skipped. Always returns a success — a failed sweep must not fault the
    /// scheduler.
    /// </summary>
    public async Task<APIResult> RunScheduledWork(object? obj)
    {
        // A zero timeout returns at once instead of queueing behind the running sweep. The skipped
        // run still reports success, flagged Skipped.
        if (!await _scheduledWorkGate.WaitAsync(0))
            return Successes.SCHEDULED_WORK_RUN.GetAPIResult(new { Skipped = true });

        // Release runs only for a run that acquired the gate. A skipped run returns before this
        // try, so it never releases a slot it did not take.
        try
        {
            int reminders = 0, completed = 0;
            // Each step is caught on its own, so a failure in reminders does not stop completion.
            // A failed step reports a count of 0.
            try { reminders = await SendDueRemindersAsync(); }
            catch (Exception ex) { _logger?.LogError(ex, "TUITION: Sending reminders failed"); }
            try { completed = await CompleteFinishedBookingsAsync(); }
            catch (Exception ex) { _logger?.LogError(ex, "TUITION: Completing bookings failed"); }
            return Successes.SCHEDULED_WORK_RUN.GetAPIResult(new { Reminders = reminders, Completed = completed });
        }
        finally { _scheduledWorkGate.Release(); }
    }
}
