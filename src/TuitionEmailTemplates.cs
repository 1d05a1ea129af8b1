/*
 * Builds the subject and HTML body for tuition emails: lesson booked, moved, reminded or
 * cancelled, and essays sent for or returned from marking. Booking formats the start time with
 * When, picks a paragraph by kind, and hands it to Wrap like the essay builders, which adds a
 * greeting, sign-off and subject prefix. Caller text goes through E for HTML encoding before
 * entering markup, and Name swaps blank names for a fallback.
 */
using System.Globalization;
using System.Net;
using Dorravel.Workspace.App.Tuition.Helpers;

namespace Dorravel.Workspace.App.Tuition;

internal static class TuitionEmailTemplates
{
    public const string PlatformName = "Live Tuition";

    public static string When(DateTime startUtc, string timezoneId)
    {
        var zone = SlotCalculator.FindTimeZone(timezoneId);
        // An unrecognised zone leaves the time in UTC and labels it "UTC" rather than the bad id.
        // SpecifyKind marks the value as UTC so the conversion accepts it even if the caller
        // passed another Kind.
        var start = zone != null
            ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc), zone)
            : startUtc;
        // Output is weekday, day without leading zero, full month name, year, then 24-hour time
        // and the zone id in brackets.
        return start.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture)
            + " (" + (zone == null ? "UTC" : timezoneId.Trim()) + ")";
    }

    public static (string Subject, string Body) Booking(
        TuitionEmailKind kind,
        bool forTutor,
        string recipientName,
        string otherName,
        string offeringTitle,
        DateTime startUtc,
        string timezoneId,
        string meetingUrl,
        decimal creditsRefunded)
    {
        var when = When(startUtc, timezoneId);
        var other = forTutor ? "with your student " + Name(otherName, "a student") : "with " + Name(otherName, "your tutor");
        var lesson = string.IsNullOrWhiteSpace(offeringTitle) ? "Your lesson" : "Your lesson \"" + offeringTitle + "\"";
        // The URL is encoded both in the href attribute and in the visible link text.
        var meeting = string.IsNullOrWhiteSpace(meetingUrl)
            ? ""
            : $"<p>Join here: <a href=\"{E(meetingUrl)}\">{E(meetingUrl)}</a></p>";

        switch (kind)
        {
            case TuitionEmailKind.BookingConfirmed:
                return Wrap("Lesson booked: " + when, recipientName,
                    $"<p>{E(lesson)} {E(other)} is booked for <strong>{E(when)}</strong>.</p>{meeting}");

            case TuitionEmailKind.BookingRescheduled:
                return Wrap("Lesson moved: " + when, recipientName,
                    $"<p>{E(lesson)} {E(other)} has been moved. It is now on <strong>{E(when)}</strong>.</p>{meeting}");

            case TuitionEmailKind.Reminder:
                return Wrap("Reminder: lesson on " + when, recipientName,
                    $"<p>{E(lesson)} {E(other)} starts on <strong>{E(when)}</strong>.</p>{meeting}");

            // Any kind other than the three above yields a cancellation email.
            default:
                // Only the student sees a refund line, and only for a positive amount; "0.##"
                // trims zeros, so 2.50 shows as "2.5" and 3.00 as "3".
                var refund = forTutor || creditsRefunded <= 0m
                    ? ""
                    : "<p>" + creditsRefunded.ToString("0.##", CultureInfo.InvariantCulture)
                      + " coins have been returned to your balance.</p>";
                return Wrap("Lesson cancelled: " + when, recipientName,
                    $"<p>{E(lesson)} {E(other)} on <strong>{E(when)}</strong> has been cancelled.</p>{refund}");
        }
    }

    public static (string Subject, string Body) EssayReceived(string tutorName, string studentName, string title)
    {
        return Wrap("New essay to mark", tutorName,
            $"<p>{E(Name(studentName, "A student"))} has sent you an essay for marking: <strong>{E(title)}</strong>.</p>"
            + "<p>You can find it in your essay queue.</p>");
    }

    public static (string Subject, string Body) EssayReturned(string studentName, string tutorName, string title)
    {
        return Wrap("Your essay has been marked", studentName,
            $"<p>{E(Name(tutorName, "Your tutor"))} has returned your essay <strong>{E(title)}</strong> with feedback.</p>"
            + "<p>You can read it under your essays.</p>");
    }

    private static (string Subject, string Body) Wrap(string subject, string recipientName, string body)
    {
        var html = "<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:15px;line-height:1.5;color:#1f2933\">"
            + $"<p>Hello {E(Name(recipientName, "there"))},</p>{body}<p>{E(PlatformName)}</p></div>";
        return ("Live Tuition: " + subject, html);
    }

    private static string Name(string name, string fallback)
    {
        return string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
    }

    private static string E(string text)
    {
        // Null becomes empty text, so a missing value renders as nothing.
        return WebUtility.HtmlEncode(text ?? "");
    }
}
