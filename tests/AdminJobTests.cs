/*
 * Drives each administrator action through the test host and checks both the returned JSON and the
 * stored rows. Every test starts from a fresh host. Most start from the seeded market from
 * Host.CreateMarket, with its tutor, subject, lesson and marking offerings and a student holding
 * 100 credits. The settings tests use the bare Host.Create instead. The Returned helper takes a
 * marking submission through to the state that creates an earning, so the refund, report and
 * payout tests all start from one payable line.
 */
using System.Text.Json;
using Dorravel.Workspace.App.Tuition.Helpers;

namespace Tuition.Tests;

/// <summary>What administrators do with catalogues, disputes, money and settings.</summary>
public class AdminJobTests
{
    /// <summary>
    /// A fixed user id, so that the listing test can assert the exact order of user ids and the
    /// duplicate-user check can reuse the same account.
    /// </summary>
    private static readonly Guid OtherUser = Guid.Parse("dddddddd-0000-0000-0000-000000000001");

    /// <summary>
    /// Builds the smallest tutor payload the save job accepts for a new tutor. There is no Id, so
    /// every call creates rather than updates, and the slug is passed through unchanged so that
    /// tests can see how it is normalised.
    /// </summary>
    private static object NewTutor(Guid user, string slug) => new { UserId = user, Slug = slug, DisplayName = "Bo", Timezone = "UTC", CommissionPercent = 10m };

    /// <summary>
    /// Submits an essay as the student and then returns it as the tutor. Returning creates the
    /// single earning row that the refund, dashboard, report and payout tests inspect, so those
    /// tests rely on this order.
    /// </summary>
    private static async Task<Guid> Returned(Host host)
    {
        var submission = await host.Submit();
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_RETURN_SUBMISSION", new { Submission = submission, Feedback = "Good" });
        return submission;
    }

    [Fact]
    public async Task AdminGetTutors_lists_every_tutor_with_the_account_behind_it()
    {
        var host = await Host.CreateMarket();
        // The second tutor is saved inactive, so the listing below proves that the admin view does
        // not filter inactive tutors out.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", new { UserId = OtherUser, Slug = "bo", DisplayName = "Bo", Timezone = "UTC", CommissionPercent = 10m, IsActive = false });

        var tutors = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_TUTORS");

        // The expected order is the seeded tutor first, then the one just added.
        Assert.Equal([Host.TutorUser, OtherUser], tutors.EnumerateArray().Select(t => t.GetProperty("UserId").GetGuid()));
    }

    [Fact]
    public async Task AdminSaveTutor_creates_and_updates_with_unique_slug_and_user()
    {
        var host = await Host.CreateMarket();

        // Creation normalises the slug to lower case, so "Bo-Smith" is stored as "bo-smith".
        var created = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", NewTutor(OtherUser, "Bo-Smith"));
        Assert.Equal("bo-smith", created.GetProperty("Slug").GetString());
        // "ada" is the seeded tutor's slug, so a new tutor asking for it is refused even though
        // its user is fresh.
        Assert.Equal("HWS_APP_TUITION_SLUG_TAKEN", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", NewTutor(Guid.NewGuid(), "ada")));
        // The slug here is free but the user already owns the tutor created above, so the refusal
        // comes from the one-tutor-per-user rule.
        Assert.Equal("HWS_APP_TUITION_USER_ALREADY_TUTOR", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", NewTutor(OtherUser, "bo-2")));
        // Passing the seeded tutor's Id turns the call into an update. Keeping its own slug "ada"
        // is allowed, because the uniqueness check does not count the tutor being updated.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", new { Id = host.Tutor, Slug = "ada", DisplayName = "Ada", Timezone = "UTC", CommissionPercent = 20m });

        Assert.Equal(20m, host.Rows("TUTORS").Single(t => t.Id() == host.Tutor).Dec("CommissionPercent"));
    }

    [Fact]
    public async Task AdminDeleteTutor_removes_a_tutor_and_setup_unless_in_use()
    {
        var host = await Host.CreateMarket();
        await host.Book(Host.Monday);

        // The booking made above makes the seeded tutor in use, so deletion is refused.
        Assert.Equal("HWS_APP_TUITION_IN_USE", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_DELETE_TUTOR", new { Id = host.Tutor }));
        // A tutor with no bookings but with one offering can be deleted. The two assertions below
        // show that its offerings go with it.
        var other = (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", NewTutor(OtherUser, "bo"))).GetProperty("Id").GetGuid();
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_OFFERING", new { Tutor = other, Subject = host.Subject, Kind = "Marking", Title = "Bo's marking" });
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_DELETE_TUTOR", new { Id = other });

        Assert.DoesNotContain(host.Rows("TUTORS"), t => t.Id() == other);
        Assert.DoesNotContain(host.Rows("OFFERINGS"), o => o.Id("Tutor") == other);
    }

    [Fact]
    public async Task AdminGetSubjects_lists_inactive_subjects_too()
    {
        var host = await Host.CreateMarket();
        // The subject is saved inactive. It must still appear in the admin list, whereas the
        // published list in StudentJobTests hides it.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Name = "Art", Slug = "art", SortOrder = 0, IsActive = false });

        var subjects = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_SUBJECTS");

        // The new subject is listed ahead of the seeded one.
        Assert.Equal(["Art", "Mathematics"], subjects.EnumerateArray().Select(s => s.GetProperty("Name").GetString()));
    }

    [Fact]
    public async Task AdminSaveSubject_checks_the_slug()
    {
        var host = await Host.CreateMarket();

        // A slug that starts with a hyphen fails validation before any uniqueness check runs.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Name = "Bad", Slug = "-bad" }));
        // "maths" belongs to the seeded subject, so a second subject cannot take it.
        Assert.Equal("HWS_APP_TUITION_SLUG_TAKEN", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Name = "Maths again", Slug = "maths" }));
        // Updating the seeded subject by Id while keeping its own slug passes the uniqueness check
        // and only renames it.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Id = host.Subject, Name = "Maths", Slug = "maths" });

        Assert.Equal("Maths", host.Rows("SUBJECTS").Single().Str("Name"));
    }

    [Fact]
    public async Task AdminDeleteSubject_refuses_a_subject_in_use()
    {
        var host = await Host.CreateMarket();
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Name = "Art", Slug = "art" });
        // The new subject's id is read back from the stored rows, because the save result is not
        // captured here.
        var art = host.Rows("SUBJECTS").Single(s => s.Str("Slug") == "art").Id();

        // The seeded subject carries the market's offerings, so it counts as in use.
        Assert.Equal("HWS_APP_TUITION_IN_USE", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_DELETE_SUBJECT", new { Id = host.Subject }));
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_DELETE_SUBJECT", new { Id = art });

        Assert.Equal([host.Subject], host.Rows("SUBJECTS").Select(s => s.Id()));
    }

    [Fact]
    public async Task AdminGetOfferings_narrows_to_one_tutor()
    {
        var host = await Host.CreateMarket();
        var other = (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", NewTutor(OtherUser, "bo"))).GetProperty("Id").GetGuid();

        // With no filter the market's two offerings, lesson and marking, are returned. A tutor
        // that has no offerings gets an empty list rather than an error.
        Assert.Equal(2, (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_OFFERINGS")).GetArrayLength());
        Assert.Equal(0, (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_OFFERINGS", new { Tutor = other })).GetArrayLength());
    }

    [Fact]
    public async Task AdminSaveOffering_edits_any_tutors_offering_and_keeps_its_tutor()
    {
        var host = await Host.CreateMarket();

        // This edits an existing offering while passing a random Tutor id. The assertion below
        // shows that the stored offering keeps its original tutor, so an update cannot move an
        // offering to another tutor.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_OFFERING", new { Id = host.Marking, Tutor = Guid.NewGuid(), Subject = host.Subject, Kind = "Marking", Title = "Essay review", CreditPrice = 12m });

        var marking = host.Rows("OFFERINGS").Single(o => o.Id() == host.Marking);
        Assert.Equal(("Essay review", 12m, host.Tutor), (marking.Str("Title"), marking.Dec("CreditPrice"), marking.Id("Tutor")));
        // An unknown Id is refused rather than treated as a new offering.
        Assert.Equal("HWS_APP_TUITION_OFFERING_NOT_FOUND", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_OFFERING", new { Id = Guid.NewGuid(), Subject = host.Subject, Kind = "Marking", Title = "X" }));
    }

    [Fact]
    public async Task AdminGetBookings_filters_by_status()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);

        // A new booking is stored as Confirmed, so only that status filter finds it.
        Assert.Equal([booking], StudentJobTests.Ids(await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_BOOKINGS", new { Status = "Confirmed" })));
        Assert.Empty(StudentJobTests.Ids(await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_BOOKINGS", new { Status = "Disputed" })));
    }

    [Fact]
    public async Task AdminResolveBooking_refunds_a_dispute()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);
        // A Confirmed booking cannot be resolved. Only a dispute can be.
        Assert.Equal("HWS_APP_TUITION_BOOKING_STATE_INVALID", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_RESOLVE_BOOKING", new { Booking = booking, Outcome = "Refund" }));
        // The clock is moved five minutes past the start because a problem can only be reported
        // once the lesson has begun. The report turns the booking into a dispute.
        host.Now = Host.Monday.AddMinutes(5);
        await host.Ok(Host.Student, "HWS_APP_TUITION_REPORT_BOOKING_PROBLEM", new { Booking = booking, Text = "No tutor" });

        // An Outcome the job does not know is rejected as invalid data, and the dispute stays open
        // for the next call.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_RESOLVE_BOOKING", new { Booking = booking, Outcome = "Maybe" }));
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_RESOLVE_BOOKING", new { Booking = booking, Outcome = "Refund" });

        // The full 20-credit price comes back, so the balance returns from 80 to the starting 100.
        Assert.Equal(("Refunded", 20m), (host.Rows("BOOKINGS").Single().Str("Status"), host.Rows("BOOKINGS").Single().Dec("CreditsRefunded")));
        Assert.Equal(100m, host.Balance(Host.Student));
    }

    [Fact]
    public async Task AdminGetSubmissions_lists_every_submission()
    {
        var host = await Host.CreateMarket();
        var submission = await host.Submit();

        var all = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_SUBMISSIONS", new { Status = "Submitted" });

        Assert.Equal([submission], StudentJobTests.Ids(all));
        // Each listed submission carries the student's email, which comes from the account behind
        // the submission rather than from the submission row.
        Assert.Equal("sam@example.com", all[0].GetProperty("StudentEmail").GetString());
    }

    [Fact]
    public async Task AdminRefundSubmission_returns_the_coins_and_reverses_the_earning()
    {
        var host = await Host.CreateMarket();
        var submission = await Returned(host);

        // This refunds a returned submission. The 10 credits go back, and the payable earning made
        // on return is marked Reversed rather than deleted.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_REFUND_SUBMISSION", new { Submission = submission });

        Assert.Equal(100m, host.Balance(Host.Student));
        Assert.Equal("Reversed", host.Rows("EARNINGS").Single().Str("Status"));
        Assert.Equal("Refunded", host.Rows("SUBMISSIONS").Single().Str("Status"));
        // Once Refunded, the submission is no longer in a refundable state, so a second refund is
        // refused and cannot pay the student twice.
        Assert.Equal("HWS_APP_TUITION_SUBMISSION_STATE_INVALID", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_REFUND_SUBMISSION", new { Submission = submission }));
    }

    [Fact]
    public async Task AdminGetDashboard_sums_the_period()
    {
        var host = await Host.CreateMarket();
        await host.Book(Host.Monday);
        await Returned(host);

        // Days sets both the reporting period and the length of the daily series.
        var dashboard = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_DASHBOARD", new { Days = 7 });

        Assert.Equal(7, dashboard.GetProperty("Series").GetArrayLength());
        Assert.Equal(1, dashboard.GetProperty("Bookings").GetProperty("Upcoming").GetInt32());
        // Only the returned marking has produced an earning by now, because the booked lesson has
        // not completed. The gross is therefore the 10-credit marking price.
        Assert.Equal(10m, dashboard.GetProperty("Money").GetProperty("GrossGbp").GetDecimal());
        Assert.Equal("Ada Tutor", dashboard.GetProperty("TopTutors")[0].GetProperty("TutorName").GetString());
        Assert.Equal("Algebra", dashboard.GetProperty("Upcoming")[0].GetProperty("OfferingTitle").GetString());
    }

    [Fact]
    public async Task AdminGetEarningsReport_totals_by_tutor()
    {
        var host = await Host.CreateMarket();
        await Returned(host);

        // A range that starts at the beginning of today includes the earning made by Returned.
        var report = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_EARNINGS_REPORT", new { From = host.Now.Date });

        Assert.Equal(10m, report.GetProperty("Totals").GetProperty("GrossGbp").GetDecimal());
        Assert.Equal("Ada Tutor", report.GetProperty("ByTutor")[0].GetProperty("TutorName").GetString());
        // A range that ends at the start of today returns no earning lines.
        Assert.Equal(0, (await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_EARNINGS_REPORT", new { To = host.Now.Date })).GetProperty("Earnings").GetArrayLength());
    }

    [Fact]
    public async Task AdminCreatePayout_records_the_payable_lines_as_paid()
    {
        var host = await Host.CreateMarket();
        await Returned(host);
        // The same payload is reused below to show that a second payout over the same period finds
        // nothing left.
        var payout = new { Tutor = host.Tutor, PeriodTo = host.Now, PaidOn = host.Now, BankReference = "TX-1" };

        var paid = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_CREATE_PAYOUT", payout);

        // 8.5 is the net line of the 10 gross marking after the tutor's commission, which fits the
        // 15 percent that RuleTests shows for Commission.Split.
        Assert.Equal(8.5m, paid.GetProperty("AmountGbp").GetDecimal());
        Assert.Equal(("Paid", paid.GetProperty("Id").GetGuid()), (host.Rows("EARNINGS").Single().Str("Status"), host.Rows("EARNINGS").Single().Id("Payout")));
        // The line is already Paid and linked to the payout, so repeating the request finds no
        // payable lines.
        Assert.Equal("HWS_APP_TUITION_NOTHING_TO_PAY", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_CREATE_PAYOUT", payout));
    }

    [Fact]
    public async Task AdminCreatePayout_with_nothing_net_to_pay_leaves_the_lines_payable()
    {
        var host = await Host.CreateMarket();
        // Setting the commission to 100 percent before the marking is returned makes the earning's
        // net share zero.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", new
        {
            Id = host.Tutor, Slug = "ada", DisplayName = "Ada Tutor", Timezone = "Europe/London",
            ContactEmail = "ada@example.com", CommissionPercent = 100m, IsPublished = true, IsActive = true,
        });
        await Returned(host);

        // A zero net total is refused as nothing to pay.
        Assert.Equal("HWS_APP_TUITION_NOTHING_TO_PAY", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_CREATE_PAYOUT", new { Tutor = host.Tutor, PeriodTo = host.Now, PaidOn = host.Now }));
        // The refusal writes nothing. The line stays Payable with no payout link, and no payout
        // row is created.
        Assert.Equal(("Payable", Guid.Empty), (host.Rows("EARNINGS").Single().Str("Status"), host.Rows("EARNINGS").Single().Id("Payout")));
        Assert.Empty(host.Rows("PAYOUTS"));
    }

    [Fact]
    public async Task AdminGetPayouts_lists_the_register()
    {
        var host = await Host.CreateMarket();
        await Returned(host);
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_CREATE_PAYOUT", new { Tutor = host.Tutor, PeriodTo = host.Now, PaidOn = host.Now });

        // The register can be narrowed to one tutor, and each entry carries the tutor's display
        // name alongside the amount.
        var payouts = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_PAYOUTS", new { Tutor = host.Tutor });

        Assert.Equal(("Ada Tutor", 8.5m), (payouts[0].GetProperty("TutorName").GetString(), payouts[0].GetProperty("AmountGbp").GetDecimal()));
    }

    [Fact]
    public async Task AdminGrantCredits_deposits_coins()
    {
        var host = await Host.CreateMarket();

        // The grant returns the new balance directly: the starting 100 plus 12.5 gives 112.5.
        var granted = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GRANT_CREDITS", new { User = Host.Student, Amount = 12.5m, Reason = "Goodwill" });

        Assert.Equal(112.5m, granted.GetProperty("CreditBalance").GetDecimal());
        Assert.Equal(112.5m, host.Balance(Host.Student));
        // An amount with three decimal places is rejected.
        Assert.Equal("HWS_APP_TUITION_AMOUNT_INVALID", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_GRANT_CREDITS", new { User = Host.Student, Amount = 12.345m, Reason = "x" }));
    }

    [Fact]
    public async Task AdminGetSettings_lists_every_setting_with_its_default()
    {
        var host = await Host.Create();

        var settings = await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_GET_SETTINGS");

        // All nine settings are listed on a fresh install, each showing its seeded default.
        Assert.Equal(9, settings.GetArrayLength());
        Assert.Contains(settings.EnumerateArray(), s => s.GetProperty("Key").GetString() == "ReminderHours" && s.GetProperty("Value").GetString() == "24,1");
    }

    [Fact]
    public async Task AdminUpdateSetting_stores_valid_values_only()
    {
        var host = await Host.Create();

        // The key is matched without regard to case. The value is stored under its canonical key,
        // as the lookup on "SlotMinutes" below shows.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_UPDATE_SETTING", new { Key = "slotminutes", Value = "45" });

        Assert.Equal("45", host.Rows("SETTINGS").Single(s => s.Str("Key") == "SlotMinutes").Str("Value"));
        // 50 is not an accepted slot length, while 45 above is.
        Assert.Equal("HWS_APP_TUITION_SETTING_INVALID", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_UPDATE_SETTING", new { Key = "SlotMinutes", Value = "50" }));
        Assert.Equal("HWS_APP_TUITION_SETTING_NOT_FOUND", await host.Error(Host.Admin, "HWS_APP_TUITION_ADMIN_UPDATE_SETTING", new { Key = "Colour", Value = "red" }));
    }
}
