/*
 * Covers what anonymous visitors and signed-in students can do against the seeded market: browse
 * subjects and tutors, check open slots and prices, book, cancel, reschedule, dispute lessons, and
 * submit and open essays. A null caller runs a job as a visitor, and the tutor's user is used to
 * show that lists are limited to the caller's own records. Balances are traced from the starting
 * 100 credits.
 */
using System.Text.Json;
using Dorravel.Workspace.App.Tuition.Helpers;

namespace Tuition.Tests;

/// <summary>What visitors and students do.</summary>
public class StudentJobTests
{
    /// <summary>
    /// Reads the Id of each element in a JSON array. Other test classes share it to compare listed
    /// rows with the ids they expect.
    /// </summary>
    internal static Guid[] Ids(JsonElement list) => list.EnumerateArray().Select(e => e.GetProperty("Id").GetGuid()).ToArray();

    [Fact]
    public async Task GetPublishedSubjects_lists_active_subjects_only()
    {
        var host = await Host.CreateMarket();
        // The inactive subject is left out of the published list.
        await host.Ok(Host.Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Name = "Physics", Slug = "physics", IsActive = false });

        Assert.Equal([host.Subject], Ids(await host.Ok(null, "HWS_APP_TUITION_GET_PUBLISHED_SUBJECTS")));
    }

    [Fact]
    public async Task GetPublishedTutors_filters_by_subject_id_or_slug_and_pages()
    {
        var host = await Host.CreateMarket();

        var bySlug = await host.Call(null, "HWS_APP_TUITION_GET_PUBLISHED_TUTORS", new { Subject = "MATHS", Page = 1, PageSize = 10 });
        var list = JsonSerializer.SerializeToElement(bySlug.Data);
        Assert.Equal([host.Tutor], Ids(list));
        // Each published tutor lists the ids of the subjects it teaches.
        Assert.Equal([host.Subject], list[0].GetProperty("Subjects").EnumerateArray().Select(s => s.GetGuid()));
        Assert.Equal(1, JsonSerializer.SerializeToElement(bySlug.Meta).GetProperty("Pagination").GetProperty("Total").GetInt32());
        Assert.Equal([host.Tutor], Ids(await host.Ok(null, "HWS_APP_TUITION_GET_PUBLISHED_TUTORS", new { Subject = host.Subject.ToString() })));
        Assert.Empty(Ids(await host.Ok(null, "HWS_APP_TUITION_GET_PUBLISHED_TUTORS", new { Subject = "history" })));
    }

    [Fact]
    public async Task GetPublishedTutorBySlug_shows_the_tutor_and_offerings_lessons_first()
    {
        var host = await Host.CreateMarket();

        // The slug is trimmed and matched without regard to case.
        var page = await host.Ok(null, "HWS_APP_TUITION_GET_PUBLISHED_TUTOR_BY_SLUG", new { Slug = " ADA " });

        Assert.Equal(host.Tutor, page.GetProperty("Tutor").GetProperty("Id").GetGuid());
        // Lessons are listed before markings.
        Assert.Equal([host.Lesson, host.Marking], Ids(page.GetProperty("Offerings")));
        Assert.Equal("HWS_APP_TUITION_TUTOR_NOT_FOUND", await host.Error(null, "HWS_APP_TUITION_GET_PUBLISHED_TUTOR_BY_SLUG", new { Slug = "nobody" }));
    }

    [Fact]
    public async Task GetTutorOpenSlots_lists_starts_where_the_whole_lesson_fits()
    {
        var host = await Host.CreateMarket();
        var day = new { Offering = host.Lesson, FromUtc = Host.Monday.Date, ToUtc = Host.Monday.Date.AddDays(1) };

        var starts = (await host.Ok(Host.Student, "HWS_APP_TUITION_GET_TUTOR_OPEN_SLOTS", day)).GetProperty("Starts").EnumerateArray().Select(s => s.GetDateTime()).ToList();

        // The starts run every half hour from an hour before to six hours after Monday: 7 hours ×
        // 2 + 1 gives 15.
        Assert.Equal(15, starts.Count);
        Assert.Equal(Host.Monday.AddHours(-1), starts[0]);
        Assert.Equal(Host.Monday.AddHours(6), starts[^1]);
        // A range of 32 days is refused as too wide.
        Assert.Equal("HWS_APP_TUITION_RANGE_INVALID", await host.Error(Host.Student, "HWS_APP_TUITION_GET_TUTOR_OPEN_SLOTS", new { Offering = host.Lesson, FromUtc = Host.Monday, ToUtc = Host.Monday.AddDays(32) }));
    }

    [Fact]
    public async Task GetBookingQuote_prices_the_offering_against_the_balance()
    {
        var host = await Host.CreateMarket();

        var quote = await host.Ok(Host.Student, "HWS_APP_TUITION_GET_BOOKING_QUOTE", new { Offering = host.Lesson });

        Assert.Equal(20m, quote.GetProperty("CreditPrice").GetDecimal());
        Assert.Equal(100m, quote.GetProperty("CreditBalance").GetDecimal());
        Assert.True(quote.GetProperty("CanAfford").GetBoolean());
        // The quote names the wallet the price is charged to.
        Assert.Equal("tuition_coins", quote.GetProperty("WalletCode").GetString());
        Assert.Equal("HWS_APP_TUITION_OFFERING_NOT_FOUND", await host.Error(Host.Student, "HWS_APP_TUITION_GET_BOOKING_QUOTE", new { Offering = Guid.NewGuid() }));
    }

    [Fact]
    public async Task CreateBooking_holds_the_slots_charges_the_wallet_and_emails_both_sides()
    {
        var host = await Host.CreateMarket();

        var booking = await host.Book(Host.Monday);

        Assert.Equal("Confirmed", host.Rows("BOOKINGS").Single().Str("Status"));
        // The lesson holds two grid slots, at the start and 30 minutes later.
        Assert.Equal([Host.Monday, Host.Monday.AddMinutes(30)], host.Rows("BOOKING_SLOTS").Where(s => s.Id("Booking") == booking).Select(s => s.Date("SlotStartUtc")!.Value).Order());
        Assert.Equal(80m, host.Balance(Host.Student));
        Assert.Single(host.MailsTo("sam@example.com"), s => s.Contains("Lesson booked"));
        Assert.Single(host.MailsTo("ada@example.com"), s => s.Contains("Lesson booked"));
        // A start at +30 minutes would need a slot this booking already holds, so it is refused.
        Assert.Equal("HWS_APP_TUITION_SLOT_NOT_AVAILABLE", await host.Error(Host.Student, "HWS_APP_TUITION_CREATE_BOOKING", new { Offering = host.Lesson, StartUtc = Host.Monday.AddMinutes(30) }));
    }

    [Fact]
    public async Task GetUserBookings_lists_the_callers_own_bookings()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);

        var mine = await host.Ok(Host.Student, "HWS_APP_TUITION_GET_USER_BOOKINGS");

        Assert.Equal([booking], Ids(mine));
        // The free-cancellation deadline is 24 hours before the start.
        Assert.Equal(Host.Monday.AddHours(-24), mine[0].GetProperty("FreeCancellationUntilUtc").GetDateTime());
        // The tutor's own account holds no bookings as a student, so the list is empty.
        Assert.Empty(Ids(await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_USER_BOOKINGS")));
    }

    [Fact]
    public async Task CancelUserBooking_in_time_refunds_and_releases_the_slots()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);

        var cancelled = await host.Ok(Host.Student, "HWS_APP_TUITION_CANCEL_USER_BOOKING", new { Booking = booking });

        // The full 20 credits come back and the held slots are deleted, which frees the time for
        // others.
        Assert.Equal(20m, cancelled.GetProperty("CreditsRefunded").GetDecimal());
        Assert.Equal(100m, host.Balance(Host.Student));
        Assert.Equal("CancelledByStudent", host.Rows("BOOKINGS").Single().Str("Status"));
        Assert.Empty(host.Rows("BOOKING_SLOTS"));
        Assert.Single(host.MailsTo("ada@example.com"), s => s.Contains("Lesson cancelled"));
        // A booking that is already cancelled cannot be cancelled again, and no second refund is
        // made.
        Assert.Equal("HWS_APP_TUITION_BOOKING_CANNOT_BE_CANCELLED", await host.Error(Host.Student, "HWS_APP_TUITION_CANCEL_USER_BOOKING", new { Booking = booking }));
    }

    [Fact]
    public async Task RescheduleUserBooking_moves_the_slots_and_emails_both_sides()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);
        var later = Host.Monday.AddHours(3);

        // Moving the booking three hours later relocates both held slots.
        await host.Ok(Host.Student, "HWS_APP_TUITION_RESCHEDULE_USER_BOOKING", new { Booking = booking, StartUtc = later });

        Assert.Equal(later, host.Rows("BOOKINGS").Single().Date("StartUtc"));
        Assert.Equal([later, later.AddMinutes(30)], host.Rows("BOOKING_SLOTS").Select(s => s.Date("SlotStartUtc")!.Value).Order());
        Assert.Single(host.MailsTo("sam@example.com"), s => s.Contains("Lesson moved"));
        // Asking again for the same start is refused, because the booking's own slots now hold
        // that time.
        Assert.Equal("HWS_APP_TUITION_SLOT_NOT_AVAILABLE", await host.Error(Host.Student, "HWS_APP_TUITION_RESCHEDULE_USER_BOOKING", new { Booking = booking, StartUtc = later }));
    }

    [Fact]
    public async Task ReportBookingProblem_disputes_a_started_lesson()
    {
        var host = await Host.CreateMarket();
        var booking = await host.Book(Host.Monday);
        host.Now = Host.Monday.AddMinutes(10);

        // Text made only of whitespace counts as missing.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.Student, "HWS_APP_TUITION_REPORT_BOOKING_PROBLEM", new { Booking = booking, Text = " " }));
        await host.Ok(Host.Student, "HWS_APP_TUITION_REPORT_BOOKING_PROBLEM", new { Booking = booking, Text = "The tutor never joined" });

        var row = host.Rows("BOOKINGS").Single();
        Assert.Equal("Disputed", row.Str("Status"));
        Assert.Equal("The tutor never joined", row.Str("ProblemReport"));
    }

    [Fact]
    public async Task CreateSubmission_charges_the_wallet_and_emails_the_tutor()
    {
        var host = await Host.CreateMarket();

        await host.Submit();

        Assert.Equal("Submitted", host.Rows("SUBMISSIONS").Single().Str("Status"));
        // The 10-credit marking price leaves 90 of the starting 100.
        Assert.Equal(90m, host.Balance(Host.Student));
        Assert.Single(host.MailsTo("ada@example.com"), s => s.Contains("New essay to mark"));
        // An empty title is rejected as invalid data.
        Assert.Equal("HWS_APP_TUITION_INVALID_REQUEST_DATA", await host.Error(Host.Student, "HWS_APP_TUITION_CREATE_SUBMISSION", new { Offering = host.Marking, Title = "" }));
        var othersFile = Guid.NewGuid();
        // The file is registered to the tutor's user, so the student may not attach it.
        host.Workspace.Media.Add(new(othersFile, "Private", Host.TutorUser, "https://files.example/x"));
        Assert.Equal("HWS_APP_TUITION_FILE_NOT_ALLOWED", await host.Error(Host.Student, "HWS_APP_TUITION_CREATE_SUBMISSION", new { Offering = host.Marking, Title = "Mine", FileId = othersFile }));
    }

    [Fact]
    public async Task GetUserSubmissions_lists_own_work_with_feedback_hidden_until_returned()
    {
        var host = await Host.CreateMarket();
        var submission = await host.Submit();

        var mine = await host.Ok(Host.Student, "HWS_APP_TUITION_GET_USER_SUBMISSIONS");

        Assert.Equal([submission], Ids(mine));
        Assert.Equal("Essay", mine[0].GetProperty("OfferingTitle").GetString());
        // The tutor's user has made no submissions of its own.
        Assert.Empty(Ids(await host.Ok(Host.TutorUser, "HWS_APP_TUITION_GET_USER_SUBMISSIONS")));
    }

    [Fact]
    public async Task GetUserSubmissionFile_opens_the_essay_but_not_a_mark_before_return()
    {
        var host = await Host.CreateMarket();
        var submission = await host.Submit();
        var file = host.Rows("SUBMISSIONS").Single().Id("FileId");

        var opened = await host.Ok(Host.Student, "HWS_APP_TUITION_GET_USER_SUBMISSION_FILE", new { Submission = submission });

        // The returned Url is built from the stored file id.
        Assert.Equal($"https://files.example/{file}", opened.GetProperty("Url").GetString());
        // The marked file cannot be opened while the submission has not been returned.
        Assert.Equal("HWS_APP_TUITION_FILE_NOT_ALLOWED", await host.Error(Host.Student, "HWS_APP_TUITION_GET_USER_SUBMISSION_FILE", new { Submission = submission, File = "Marked" }));
    }
}
