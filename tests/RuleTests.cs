/*
 * Tests the pure rules the jobs rest on, such as slot building, commission, row reading and
 * setting parsing, by calling them directly. It then runs end-to-end cases where an exact boundary
 * or ordering matters: paging, the free-cancellation edge, trial limits, refused charges,
 * reminders and payout periods. The end-to-end cases move host.Now between calls to cross each
 * time boundary.
 */
using System.Text.Json;
using Dorravel.Workspace.App.Tuition;
using Dorravel.Workspace.App.Tuition.Helpers;

namespace Tuition.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// The London time zone lets the slot tests cover both a UTC-equal winter offset and the
    /// daylight-saving changes.
    /// </summary>
    private static readonly TimeZoneInfo London = TimeZoneInfo.FindSystemTimeZoneById("Europe/London");
    private static DateTime Utc(int month, int day, int hour, int minute = 0) => new(2030, month, day, hour, minute, 0, DateTimeKind.Utc);

    [Fact]
    public void SlotCalculator_builds_the_grid_from_rules_and_exceptions()
    {
        // Day 0 is the Monday used throughout. London matches UTC in winter. Slots sit on a
        // 30-minute grid, so a 09:10–10:00 window yields only the 09:30 slot, because 09:00 would
        // start before the window.
        var monday = new AvailabilityRule(0, new TimeSpan(9, 10, 0), new TimeSpan(10, 0, 0));
        Assert.Equal([Utc(1, 7, 9, 30)], SlotCalculator.FreeSlots(London, [monday], [], 30, Utc(1, 7, 0), Utc(1, 8, 0)));

        // An extra window of 18:00–20:00 gives four slots. The blocked 18:15–18:45 overlaps both
        // 18:00 and 18:30, so both are removed and 19:00 and 19:30 remain.
        var extra = new AvailabilityException(Utc(1, 7, 18), Utc(1, 7, 20), true);
        var blocked = new AvailabilityException(Utc(1, 7, 18, 15), Utc(1, 7, 18, 45), false);
        Assert.Equal([Utc(1, 7, 19), Utc(1, 7, 19, 30)], SlotCalculator.FreeSlots(London, [], [extra, blocked], 30, Utc(1, 7, 0), Utc(1, 8, 0)));

        // "24:00" is accepted as the end of the day, but "24:30" is not a time. A 23:30–24:00 rule
        // therefore gives the last slot of the day.
        Assert.True(SlotCalculator.TryParseTime("24:00", out var midnight));
        Assert.False(SlotCalculator.TryParseTime("24:30", out _));
        Assert.Equal([Utc(1, 7, 23, 30)], SlotCalculator.FreeSlots(London, [new(0, new TimeSpan(23, 30, 0), midnight)], [], 30, Utc(1, 7, 0), Utc(1, 8, 0)));
    }

    [Fact]
    public void SlotCalculator_handles_the_daylight_saving_gap_and_overlap()
    {
        // 31 March 2030 01:00-02:00 London does not exist: the window starts at the first instant that does.
        var spring = new AvailabilityRule(6, new TimeSpan(1, 0, 0), new TimeSpan(3, 0, 0));
        // In UTC the window runs from 01:00 to 02:00, which gives two slots.
        Assert.Equal([Utc(3, 31, 1), Utc(3, 31, 1, 30)], SlotCalculator.FreeSlots(London, [spring], [], 30, Utc(3, 31, 0), Utc(4, 1, 0)));

        // 27 October 2030 01:00-02:00 London happens twice: the earlier occurrence is taken.
        var autumn = new AvailabilityRule(6, new TimeSpan(1, 0, 0), new TimeSpan(2, 0, 0));
        // Starting at the first 01:00 local, 00:00 UTC, and ending at the later 02:00 local, 02:00
        // UTC, gives four half-hour slots.
        Assert.Equal([Utc(10, 27, 0), Utc(10, 27, 0, 30), Utc(10, 27, 1), Utc(10, 27, 1, 30)], SlotCalculator.FreeSlots(London, [autumn], [], 30, Utc(10, 27, 0), Utc(10, 28, 0)));
    }

    [Fact]
    public void SlotCalculator_offers_only_starts_with_enough_contiguous_free_slots()
    {
        var rule = new AvailabilityRule(0, new TimeSpan(9, 0, 0), new TimeSpan(12, 0, 0));
        // The 10:30 slot is already held by another booking.
        var taken = new HashSet<DateTime> { Utc(1, 7, 10, 30) };

        // A 45-minute lesson on a 30-minute grid needs two contiguous free slots.
        var open = SlotCalculator.OpenStarts(London, [rule], [], taken, 30, 45, Utc(1, 7, 0), Utc(1, 8, 0), Utc(1, 7, 9), Utc(1, 7, 11));

        // The 10:00 start needs 10:30, which is taken, and 10:30 is taken itself, so both are
        // excluded. 11:00 uses 11:00 and 11:30, which still fit before the rule ends at 12:00.
        Assert.Equal([Utc(1, 7, 9), Utc(1, 7, 9, 30), Utc(1, 7, 11)], open);
        Assert.Equal(2, SlotCalculator.SlotsNeeded(30, 45));
    }

    [Fact]
    public void Commission_split_rounds_the_platform_share_and_clamps_the_percent()
    {
        // 15 percent of 10.05 is 1.5075, which rounds to 1.51. The tutor gets the remainder, 8.54,
        // so the two shares always add up to the gross.
        Assert.Equal((10.05m, 1.51m, 8.54m), Commission.Split(10.05m, 15m));
        // A percent above 100 is treated as 100, so the whole gross goes to the platform. A
        // negative percent is treated as 0 in the next assertion.
        Assert.Equal((20m, 20m, 0m), Commission.Split(20m, 120m));
        Assert.Equal((20m, 0m, 20m), Commission.Split(20m, -5m));
    }

    [Fact]
    public void Rec_reads_json_and_plain_rows_alike()
    {
        var id = Guid.NewGuid();
        // The second array element, 7, is not an object. Single() proves that Rec.Rows skips it.
        var json = Rec.Rows(JsonSerializer.SerializeToElement(new object[] { new { Price = "2.50", Count = 2.5, Flag = "true", When = "2030-01-07T10:00:00", Tutor = new { Id = id } }, 7 })).Single();
        // Strings are parsed to numbers and booleans, 2.5 reads as the integer 2, and Id("Tutor")
        // reads a nested object's Id.
        Assert.Equal((2.5m, 2, true, id), (json.Dec("Price"), json.Int("Count"), json.Bool("Flag"), json.Id("Tutor")));
        // A timestamp without an offset is read as UTC and marked with the UTC kind.
        Assert.Equal(Utc(1, 7, 10), json.Date("When"));
        Assert.Equal(DateTimeKind.Utc, json.Date("When")!.Value.Kind);

        // A plain dictionary row goes through the same readers. A decimal is read back as a
        // string, a Guid string as an id, and an unspecified DateTime comes back with the UTC
        // kind.
        var plain = new Dictionary<string, object?> { ["Price"] = 1.5m, ["When"] = new DateTime(2030, 1, 7, 10, 0, 0), ["Id"] = id.ToString() };
        Assert.Equal(("1.5", id, DateTimeKind.Utc), (plain.Str("Price"), plain.Id(), plain.Date("When")!.Value.Kind));
        // A missing key gives the type's default instead of throwing.
        Assert.Equal(("", Guid.Empty, 0m, false, (DateTime?)null), (plain.Str("Missing"), plain.Id("Missing"), plain.Dec("Missing"), plain.Bool("Missing"), plain.Date("Missing")));
        Assert.Empty(Rec.Rows(JsonSerializer.SerializeToElement(new { Not = "a list" })));
    }

    [Fact]
    public void Settings_are_validated_and_reminder_hours_parsed()
    {
        // Duplicates, zero and non-numbers are dropped, and the hours come back largest first.
        // "1,2,3" gives only [3, 2], so at most two hours are kept.
        Assert.Equal([24, 1], TuitionApp.ParseReminderHours("24, 1, 24, 0, x"));
        Assert.Equal([3, 2], TuitionApp.ParseReminderHours("1,2,3"));
        Assert.True(TuitionApp.IsValidSetting("SlotMinutes", "45"));
        Assert.False(TuitionApp.IsValidSetting("SlotMinutes", "50"));
        // An empty value is valid and means no reminders. An empty entry inside a list such as
        // "24,,1" makes the whole value invalid.
        Assert.True(TuitionApp.IsValidSetting("ReminderHours", ""));
        Assert.False(TuitionApp.IsValidSetting("ReminderHours", "24,,1"));
        // 337 hours is outside the accepted range.
        Assert.False(TuitionApp.IsValidSetting("ReminderHours", "337"));
        Assert.False(TuitionApp.IsValidSetting("WalletCode", " "));
        Assert.False(TuitionApp.IsValidSetting("MaxBookingAheadDays", "0"));
        Assert.False(TuitionApp.IsValidSetting("FreeCancellationHours", "-1"));
        Assert.False(TuitionApp.IsValidSetting("Colour", "1"));
    }

    [Fact]
    public async Task Lists_page_after_sorting()
    {
        var host = await Host.CreateMarket();
        // The three bookings start at 0, 2 and 4 hours past Monday.
        foreach (var hours in new[] { 0, 2, 4 }) await host.Book(Host.Monday.AddHours(hours));

        // Call is used rather than Ok so that the pagination meta can be read alongside the data.
        var page = await host.Call(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_BOOKINGS", new { Page = 2, PageSize = 2 });
        // Page 2 of size 2 holds only the Monday booking. The list is therefore sorted latest
        // start first, and the split is made after sorting.
        Assert.Equal([Host.Monday], JsonSerializer.SerializeToElement(page.Data).EnumerateArray().Select(b => b.GetProperty("StartUtc").GetDateTime()));
        var paging = JsonSerializer.SerializeToElement(page.Meta).GetProperty("Pagination");
        Assert.Equal((2, 2, 3), (paging.GetProperty("PageCount").GetInt32(), paging.GetProperty("Page").GetInt32(), paging.GetProperty("Total").GetInt32()));
        // A page size of 0 returns every row, and a page past the end returns an empty list rather
        // than an error.
        Assert.Equal(3, (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_BOOKINGS", new { PageSize = 0 })).GetArrayLength());
        Assert.Equal(0, (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_BOOKINGS", new { Page = 9, PageSize = 2 })).GetArrayLength());
    }

    [Fact]
    public async Task Cancelling_at_exactly_the_free_window_refunds_and_later_pays_the_tutor()
    {
        var host = await Host.CreateMarket();
        var early = await host.Book(Host.Monday);
        var late = await host.Book(Host.Monday.AddHours(2));

        // Cancelling exactly 24 hours before the start still counts as free. After two 20-credit
        // bookings the balance is 60, and the refund brings it to 80.
        host.Now = Host.Monday.AddHours(-24);
        await host.Ok(Host.Student, "HWS_APP_TUITION_CANCEL_USER_BOOKING", new { Booking = early });
        Assert.Equal(80m, host.Balance(Host.Student));

        // One second inside the 24-hour window is too late. The credits are kept and the tutor is
        // owed 17 net, recorded at once as a Payable earning.
        host.Now = Host.Monday.AddHours(2).AddHours(-24).AddSeconds(1);
        var cancelled = await host.Ok(Host.Student, "HWS_APP_TUITION_CANCEL_USER_BOOKING", new { Booking = late });
        Assert.Equal(0m, cancelled.GetProperty("CreditsRefunded").GetDecimal());
        Assert.Equal(80m, host.Balance(Host.Student));
        var earning = host.Rows("EARNINGS").Single();
        Assert.Equal((late, 17m, "Payable"), (earning.Id("Booking"), earning.Dec("NetGbp"), earning.Str("Status")));
    }

    [Fact]
    public async Task A_trial_counts_against_the_limit_unless_cancelled()
    {
        var host = await Host.CreateMarket();
        // Turning the lesson into a free trial makes every booking of it cost nothing and count
        // against the trial limit.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_SAVE_TUTOR_OWN_OFFERING", new { Id = host.Lesson, Subject = host.Subject, Kind = "Lesson", Title = "Trial", DurationMinutes = 30, CreditPrice = 0m, IsTrial = true });
        var first = await host.Book(Host.Monday);

        var second = new { Offering = host.Lesson, StartUtc = Host.Monday.AddHours(2) };
        // A second trial booking is refused while the first is live.
        Assert.Equal("HWS_APP_TUITION_TRIAL_LIMIT_REACHED", await host.Error(Host.Student, "HWS_APP_TUITION_CREATE_BOOKING", second));
        // Cancelling the first trial frees the limit, and the 100 balance is unchanged because
        // trials cost nothing.
        await host.Ok(Host.Student, "HWS_APP_TUITION_CANCEL_USER_BOOKING", new { Booking = first });
        await host.Ok(Host.Student, "HWS_APP_TUITION_CREATE_BOOKING", second);
        Assert.Equal(100m, host.Balance(Host.Student));
    }

    [Fact]
    public async Task A_charge_the_wallet_refuses_leaves_no_rows_behind()
    {
        var host = await Host.CreateMarket();
        // A fresh user has no credits. The file is registered as theirs so that the submission
        // fails on the charge rather than on file ownership.
        var broke = Guid.NewGuid();
        var file = Guid.NewGuid();
        host.Workspace.Media.Add(new(file, "Private", broke, "https://files.example/essay"));

        Assert.Equal("HWS_APP_TUITION_INSUFFICIENT_CREDITS", await host.Error(broke, "HWS_APP_TUITION_CREATE_BOOKING", new { Offering = host.Lesson, StartUtc = Host.Monday }));
        Assert.Equal("HWS_APP_TUITION_INSUFFICIENT_CREDITS", await host.Error(broke, "HWS_APP_TUITION_CREATE_SUBMISSION", new { Offering = host.Marking, Title = "T", FileId = file }));
        // After the wallet refuses the charge no booking, held slot or submission remains, so the
        // writes are not left half done.
        Assert.Empty(host.Rows("BOOKINGS"));
        Assert.Empty(host.Rows("BOOKING_SLOTS"));
        Assert.Empty(host.Rows("SUBMISSIONS"));
    }

    [Fact]
    public async Task Reminders_go_out_once_each_and_lessons_complete_after_the_grace_period()
    {
        var host = await Host.CreateMarket();
        await host.Book(Host.Monday);
        // Moves the clock and runs the scheduled job anonymously, returning how many reminders
        // were sent and lessons completed in that run.
        async Task<(int, int)> Run(DateTime now)
        {
            host.Now = now;
            var run = await host.Ok(null, "HWS_APP_TUITION_RUN_SCHEDULED_WORK");
            return (run.GetProperty("Reminders").GetInt32(), run.GetProperty("Completed").GetInt32());
        }

        // With reminder hours 24 and 1, the run at 25 hours before is too early. The runs at 24
        // and 1 hour before each send one reminder, and the run at 2 hours before sends nothing
        // because the 24-hour reminder was already sent.
        Assert.Equal((0, 0), await Run(Host.Monday.AddHours(-25)));
        Assert.Equal((1, 0), await Run(Host.Monday.AddHours(-24)));
        Assert.Equal((0, 0), await Run(Host.Monday.AddHours(-2)));
        Assert.Equal((1, 0), await Run(Host.Monday.AddHours(-1)));
        Assert.Equal(2, host.MailsTo("sam@example.com").Count(s => s.Contains("Reminder")));
        // The lesson completes on the run at four hours past the start, not one minute earlier.
        Assert.Equal((0, 0), await Run(Host.Monday.AddHours(4).AddMinutes(-1)));
        Assert.Equal((0, 1), await Run(Host.Monday.AddHours(4)));
        Assert.Equal("Completed", host.Rows("BOOKINGS").Single().Str("Status"));
        Assert.Single(host.Rows("EARNINGS"));
    }

    [Fact]
    public async Task A_payout_covers_only_unpaid_payable_lines_up_to_its_date()
    {
        var host = await Host.CreateMarket();
        var submissions = new List<Guid>();
        // Each submission is made and returned on a later day, so the four earnings carry four
        // increasing dates.
        for (var i = 0; i < 4; i++)
        {
            host.Now = host.Now.AddDays(1);
            submissions.Add(await host.Submit());
            await host.Ok(Host.TutorUser, "HWS_APP_TUITION_RETURN_SUBMISSION", new { Submission = submissions[i], Feedback = "Good" });
        }
        // The first payout period ends before Monday and covers only the first earning.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_CREATE_PAYOUT", new { Tutor = host.Tutor, PeriodTo = Host.Monday.AddDays(-5), PaidOn = host.Now });
        // Refunding the second submission reverses its still-payable earning, so the next payout
        // skips it.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_REFUND_SUBMISSION", new { Submission = submissions[1] });

        // The second payout ends a day before now. It picks up the third earning, already-paid and
        // reversed lines are excluded, and the fourth, made today, falls after the period end.
        var payout = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_CREATE_PAYOUT", new { Tutor = host.Tutor, PeriodTo = host.Now.AddDays(-1), PaidOn = host.Now });

        Assert.Equal(8.5m, payout.GetProperty("AmountGbp").GetDecimal());
        var statuses = submissions.Select(s => host.Rows("EARNINGS").Single(e => e.Id("Submission") == s).Str("Status"));
        Assert.Equal(["Paid", "Reversed", "Paid", "Payable"], statuses);
    }
}
