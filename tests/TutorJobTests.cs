/*
 * Drives the tutor side of the tuition jobs through a fresh `Host` from `CreateMarket`, sending a
 * job name and an anonymous payload as `TutorUser` (or `Student`, for the refusals). `Ok` returns
 * the JSON reply of a successful job and `Error` returns the error code of a failed one. Most
 * tests then check both that reply and the stored rows read back with `Rows`, plus balances and
 * mail. Each test builds its own host, so no state is shared between tests. Within a test the
 * order matters: a profile must be saved before it is read, and a booking or submission must exist
 * before it is cancelled, marked or returned.
 */
using Dorravel.Workspace.App.Tuition.Helpers;

namespace Tuition.Tests;

/// <summary>What tutors do with their own profile, offerings, availability, bookings, essays and earnings.</summary>
public class TutorJobTests
{
    /// <summary>
    /// Shared payload whose `ContactEmail` is deliberately blank, so a read of the saved profile
    /// has something to fill in.
    /// </summary>
    private static readonly object Profile = new { DisplayName = "Ada L.", Timezone = "Europe/London", ContactEmail = "" };

    [Fact]
    public async Task GetTutorOwnProfile_fills_a_blank_contact_email_from_the_account()
    {
        // Saving the profile first is required; the get then has a stored row whose blank email it
        // can replace.
        var host = await Host.CreateMarket();
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_UPDATE_TUTOR_OWN_PROFILE", Profile);

        var profile = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_OWN_PROFILE");

        Assert.Equal("ada@example.com", profile.GetProperty("ContactEmail").GetString());
        // The filled email is also expected in the `TUTORS` row, so the get writes it back rather
        // than only patching the reply.
        Assert.Equal("ada@example.com", host.Rows("TUTORS").Single().Str("ContactEmail"));
        // The student account has no tutor row, so the same job is refused.
        Assert.Equal("HWS_APP_TUITION_NOT_A_TUTOR", await host.Error(Host.Student, "HWS_APP_TUITION_GET_TUTOR_OWN_PROFILE"));
    }

    [Fact]
    public async Task UpdateTutorOwnProfile_stores_the_profile_and_rejects_an_unknown_timezone()
    {
        var host = await Host.CreateMarket();

        var saved = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_UPDATE_TUTOR_OWN_PROFILE", Profile);

        Assert.Equal("Ada L.", saved.GetProperty("DisplayName").GetString());
        // Besides the display name, the save leaves a `Slug` of "ada" on the tutor row.
        Assert.Equal("ada", host.Rows("TUTORS").Single().Str("Slug"));
        // "Mars/Olympus" is not a known timezone, so the whole save is refused.
        Assert.Equal("HWS_APP_TUITION_TIMEZONE_INVALID", await host.Error(Host.TutorUser, "HWS_APP_TUITION_UPDATE_TUTOR_OWN_PROFILE", new { DisplayName = "Ada", Timezone = "Mars/Olympus" }));
    }

    [Fact]
    public async Task GetTutorOwnOfferings_lists_inactive_offerings_too()
    {
        var host = await Host.CreateMarket();
        // The existing marking offering is switched off here; the tutor's own listing must still
        // return it.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_SAVE_TUTOR_OWN_OFFERING", new { Id = host.Marking, Subject = host.Subject, Kind = "Marking", Title = "Essay", IsActive = false });

        var offerings = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_OWN_OFFERINGS");

        // Order is lesson then marking, and the second entry keeps `IsActive` false.
        Assert.Equal([host.Lesson, host.Marking], StudentJobTests.Ids(offerings));
        Assert.False(offerings[1].GetProperty("IsActive").GetBoolean());
    }

    [Fact]
    public async Task SaveTutorOwnOffering_updates_own_offerings_in_whole_slots()
    {
        var host = await Host.CreateMarket();

        // Updates the existing lesson by `Id`, moving it to 90 minutes and 30 credits.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_SAVE_TUTOR_OWN_OFFERING", new { Id = host.Lesson, Subject = host.Subject, Kind = "Lesson", Title = "Geometry", DurationMinutes = 90, CreditPrice = 30m });

        var lesson = host.Rows("OFFERINGS").Single(o => o.Id() == host.Lesson);
        Assert.Equal(("Geometry", 90, 30m), (lesson.Str("Title"), lesson.Int("DurationMinutes"), lesson.Dec("CreditPrice")));
        // A 45-minute lesson is refused with a generic invalid-data code, which is the whole-slot
        // rule the test name states.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.TutorUser, "HWS_APP_TUITION_SAVE_TUTOR_OWN_OFFERING", new { Subject = host.Subject, Kind = "Lesson", Title = "Odd", DurationMinutes = 45 }));
    }

    [Fact]
    public async Task GetTutorOwnAvailability_shows_rules_and_current_exceptions()
    {
        var host = await Host.CreateMarket();
        // Adding one exception first guarantees that `Exceptions` is not empty when read.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_ADD_TUTOR_OWN_EXCEPTION", new { StartUtc = Host.Monday, EndUtc = Host.Monday.AddHours(1), Kind = "Blocked" });

        var availability = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_OWN_AVAILABILITY");

        // The 09:00 rule is never set by this test, so it comes from the market that
        // `CreateMarket` sets up.
        Assert.Equal("09:00", availability.GetProperty("Rules")[0].GetProperty("StartTime").GetString());
        Assert.Equal("Blocked", availability.GetProperty("Exceptions")[0].GetProperty("Kind").GetString());
    }

    [Fact]
    public async Task SetTutorOwnAvailability_replaces_the_rules_and_refuses_overlaps()
    {
        var host = await Host.CreateMarket();

        // Sent as "9:00" but stored as "09:00" (checked below), and "24:00" is accepted as an end
        // time.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_SET_TUTOR_OWN_AVAILABILITY", new { Rules = new[] { new { Weekday = 1, StartTime = "9:00", EndTime = "24:00" } } });
        // Two Tuesday rules that share 11:00–12:00.
        var overlapping = new { Rules = new[] { new { Weekday = 2, StartTime = "09:00", EndTime = "12:00" }, new { Weekday = 2, StartTime = "11:00", EndTime = "13:00" } } };
        // The overlap rejects the whole request.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.TutorUser, "HWS_APP_TUITION_SET_TUTOR_OWN_AVAILABILITY", overlapping));

        // Only the single rule saved above remains, so the earlier save replaced the seeded rules
        // and the failed call wrote nothing.
        var rule = host.Rows("AVAILABILITY_RULES").Single();
        Assert.Equal((1, "09:00", "24:00"), (rule.Int("Weekday"), rule.Str("StartTime"), rule.Str("EndTime")));
    }

    [Fact]
    public async Task AddTutorOwnException_blocks_open_slots()
    {
        var host = await Host.CreateMarket();

        // Blocks exactly one hour starting at `Host.Monday`.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_ADD_TUTOR_OWN_EXCEPTION", new { StartUtc = Host.Monday, EndUtc = Host.Monday.AddHours(1), Kind = "Blocked" });

        var starts = (await host.Ok(Host.Student, "HWS_APP_TUITION_GET_TUTOR_OPEN_SLOTS", new { Offering = host.Lesson, FromUtc = Host.Monday.Date, ToUtc = Host.Monday.Date.AddDays(1) }))
            .GetProperty("Starts").EnumerateArray().Select(s => s.GetDateTime()).ToList();
        // A start 30 minutes before the block still runs into it, so that start is dropped as well
        // as the starts inside the block.
        Assert.DoesNotContain(Host.Monday.AddMinutes(-30), starts);
        Assert.DoesNotContain(Host.Monday.AddMinutes(30), starts);
        // A start exactly at the block's end is still offered, so touching the boundary is not
        // treated as an overlap.
        Assert.Contains(Host.Monday.AddHours(1), starts);
        // `Kind` is case-sensitive: lowercase "blocked" is invalid.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.TutorUser, "HWS_APP_TUITION_ADD_TUTOR_OWN_EXCEPTION", new { StartUtc = Host.Monday, EndUtc = Host.Monday.AddHours(1), Kind = "blocked" }));
    }

    [Fact]
    public async Task DeleteTutorOwnException_removes_only_the_callers_exception()
    {
        var host = await Host.CreateMarket();
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_ADD_TUTOR_OWN_EXCEPTION", new { StartUtc = Host.Monday, EndUtc = Host.Monday.AddHours(1), Kind = "Extra" });
        var exception = host.Rows("AVAILABILITY_EXCEPTIONS").Single().Id();

        // An unknown id reports not found and leaves the stored exception in place.
        Assert.Equal("HWS_APP_TUITION_EXCEPTION_NOT_FOUND", await host.Error(Host.TutorUser, "HWS_APP_TUITION_DELETE_TUTOR_OWN_EXCEPTION", new { Id = Guid.NewGuid() }));
        // Deleting with the real id succeeds and empties the table.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_DELETE_TUTOR_OWN_EXCEPTION", new { Id = exception });

        Assert.Empty(host.Rows("AVAILABILITY_EXCEPTIONS"));
    }

    [Fact]
    public async Task GetTutorOwnBookings_lists_the_tutors_bookings_with_student_names()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);

        var bookings = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_OWN_BOOKINGS");

        Assert.Equal([booking], StudentJobTests.Ids(bookings));
        // The student's name is joined into each booking of the tutor's list.
        Assert.Equal("Sam Student", bookings[0].GetProperty("StudentName").GetString());
    }

    [Fact]
    public async Task CancelTutorBooking_always_refunds_the_student()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);
        // Moves the clock to one hour before the lesson, so this is a late cancellation.
        host.Now = Host.Monday.AddHours(-1);

        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_CANCEL_TUTOR_BOOKING", new { Booking = booking });

        // Even this late, the student's balance is back to 100, so the cancellation refunds in
        // full.
        Assert.Equal(100m, host.Balance(Host.Student));
        Assert.Equal("CancelledByTutor", host.Rows("BOOKINGS").Single().Str("Status"));
        // A tutor cancellation records no earning.
        Assert.Empty(host.Rows("EARNINGS"));
        // An already cancelled booking cannot be cancelled again.
        Assert.Equal("HWS_APP_TUITION_BOOKING_CANNOT_BE_CANCELLED", await host.Error(Host.TutorUser, "HWS_APP_TUITION_CANCEL_TUTOR_BOOKING", new { Booking = booking }));
    }

    [Fact]
    public async Task MarkBookingNoShow_after_the_start_pays_the_tutor()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);

        // At the creation clock the lesson has not begun, so a no-show is refused.
        Assert.Equal("HWS_APP_TUITION_BOOKING_NOT_STARTED", await host.Error(Host.TutorUser, "HWS_APP_TUITION_MARK_BOOKING_NO_SHOW", new { Booking = booking }));
        // Fifteen minutes after the start is enough to mark the student absent.
        host.Now = Host.Monday.AddMinutes(15);
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_MARK_BOOKING_NO_SHOW", new { Booking = booking });

        Assert.Equal("NoShow", host.Rows("BOOKINGS").Single().Str("Status"));
        // The earning is keyed by "booking:" plus the booking id, which ties the ledger line to
        // its booking.
        Assert.Equal($"booking:{booking}", host.Rows("EARNINGS").Single().Str("SourceKey"));
    }

    [Fact]
    public async Task GetTutorOwnSubmissions_lists_essays_sent_to_the_tutor()
    {
        var host = await Host.CreateMarket();
        // `Submit` creates one essay submission addressed to this tutor and returns its id.
        var submission = await host.Submit();

        var essays = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_OWN_SUBMISSIONS");

        Assert.Equal([submission], StudentJobTests.Ids(essays));
        Assert.Equal("Sam Student", essays[0].GetProperty("StudentName").GetString());
    }

    [Fact]
    public async Task GetTutorSubmissionFile_opens_the_students_essay()
    {
        var host = await Host.CreateMarket();
        var submission = await host.Submit();

        var opened = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_SUBMISSION_FILE", new { Submission = submission });

        // The returned `MediaId` is the `FileId` stored on the submission row.
        Assert.Equal(host.Rows("SUBMISSIONS").Single().Id("FileId"), opened.GetProperty("MediaId").GetGuid());
        // An unknown submission id is reported as not found.
        Assert.Equal("HWS_APP_TUITION_SUBMISSION_NOT_FOUND", await host.Error(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_SUBMISSION_FILE", new { Submission = Guid.NewGuid() }));
    }

    [Fact]
    public async Task ReturnSubmission_writes_the_earning_and_tells_the_student()
    {
        var host = await Host.CreateMarket();
        var submission = await host.Submit();

        // Empty feedback is refused before any state changes.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.TutorUser, "HWS_APP_TUITION_RETURN_SUBMISSION", new { Submission = submission, Feedback = "" }));
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_RETURN_SUBMISSION", new { Submission = submission, Feedback = "Well argued." });

        Assert.Equal(("Returned", "Well argued."), (host.Rows("SUBMISSIONS").Single().Str("Status"), host.Rows("SUBMISSIONS").Single().Str("Feedback")));
        var earning = host.Rows("EARNINGS").Single();
        // Worked figures: 10 gross minus 1.5 commission gives 8.5 net, linked to the submission.
        Assert.Equal((10m, 1.5m, 8.5m, submission), (earning.Dec("GrossGbp"), earning.Dec("CommissionGbp"), earning.Dec("NetGbp"), earning.Id("Submission")));
        // Exactly one mail reaches the student's address with the marked notice.
        Assert.Single(host.MailsTo("sam@example.com"), s => s.Contains("Your essay has been marked"));
        // Once the submission is returned, a second return is refused as an invalid state.
        Assert.Equal("HWS_APP_TUITION_SUBMISSION_STATE_INVALID", await host.Error(Host.TutorUser, "HWS_APP_TUITION_RETURN_SUBMISSION", new { Submission = submission, Feedback = "Again" }));
    }

    [Fact]
    public async Task GetTutorOwnEarnings_totals_the_tutors_ledger()
    {
        var host = await Host.CreateMarket();
        // Returning one submission creates the single earning that the ledger will total.
        await host.Ok(Host.TutorUser, "HWS_APP_TUITION_RETURN_SUBMISSION", new { Submission = await host.Submit(), Feedback = "Good" });

        var ledger = await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_TUTOR_OWN_EARNINGS");

        // `PayableGbp` equals the 8.5 net of that one marking earning.
        Assert.Equal(8.5m, ledger.GetProperty("Totals").GetProperty("PayableGbp").GetDecimal());
        Assert.Equal("Marking", ledger.GetProperty("Earnings")[0].GetProperty("Kind").GetString());
    }
}
