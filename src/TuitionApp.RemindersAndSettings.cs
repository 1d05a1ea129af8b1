/*
 * Runs the tuition app's background booking work, its database-backed settings, and the shaping
 * and file access for homework submissions. Reminders and auto-completion both scan Confirmed
 * bookings: reminders read their schedule from settings and send mail through
 * SendBookingEmailsAsync and SendEmailAsync, and auto-completion reads its grace period from
 * settings. Settings are the defaults overlaid with valid rows from the settings table. They are
 * cached in _settingsCache with a timestamp, and seeding, admin reads and admin writes clear that
 * cache so the next read reloads. Submission rows are projected differently for students, tutors
 * and admins. Media access goes through component actions, both to check ownership and to resolve
 * a file's link.
 */
namespace Dorravel.Workspace.App.Tuition;

using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.Email;
using Dorravel.Workspace.Abstractions.Providers.Media;
using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;
using Microsoft.Extensions.Logging;

/// <summary>The tutoring marketplace: booking reminders and completion, platform settings kept in the
/// database, and homework submissions.</summary>
public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
{
    /// <summary>Sends the reminder emails that are now due, once each, and marks them sent on the booking.</summary>
    private async Task<int> SendDueRemindersAsync()
    {
        // The schedule is largest first with at most two entries: index 0 pairs with
        // ReminderDayBeforeSent and index 1 with ReminderHourBeforeSent. For example, a setting of
        // "1,24" parses to [24, 1].
        var hours = await ReminderHoursAsync();
        string[] flags = ["ReminderDayBeforeSent", "ReminderHourBeforeSent"];
        // An empty or all-invalid ReminderHours setting disables reminders, returning 0 before any
        // booking is read.
        if (hours.Count == 0)
        {
            return 0;
        }

        var now = UtcNow();
        // These maps are per-run lookups, so a tutor or offering shared by many bookings is
        // fetched once. A row that is not found is not stored, so it is looked up again for each
        // booking.
        var tutors = new Dictionary<Guid, Dictionary<string, object?>>();
        var offerings = new Dictionary<Guid, Dictionary<string, object?>>();
        int sent = 0;
        foreach (var booking in await RowsAsync("HWS_APP_TUITION_BOOKINGS", Eq("Status", "Confirmed")))
        {
            var start = Rec.Date(booking, "StartUtc");
            // Skips bookings with no start time or that have already started. Status is checked
            // again on the row itself as well as in the query.
            if (start == null || start <= now || Rec.Str(booking, "Status") != "Confirmed")
            {
                continue;
            }

            // Every unsent reminder whose threshold the booking has reached.
            var due = Enumerable.Range(0, Math.Min(hours.Count, flags.Length))
                .Where(index => !Rec.Bool(booking, flags[index]) && start.Value - now <= TimeSpan.FromHours(hours[index]))
                .Select(index => flags[index])
                .ToList();
            // Worked case with hours [24, 1] and both flags unsent: a start 23 hours away makes
            // only the day-before flag due, because 23 ≤ 24 but 23 > 1. A start 30 minutes away
            // makes both due, which produces one email and sets both flags.
            if (due.Count == 0)
            {
                continue;
            }

            var tutorId = Rec.Id(booking, "Tutor");
            var offeringId = Rec.Id(booking, "Offering");
            if (!tutors.ContainsKey(tutorId) && await ByIdAsync("HWS_APP_TUITION_TUTORS", tutorId) is { } tutorRow)
            {
                tutors[tutorId] = tutorRow;
            }

            if (!offerings.ContainsKey(offeringId) && await ByIdAsync("HWS_APP_TUITION_OFFERINGS", offeringId) is { } offeringRow)
            {
                offerings[offeringId] = offeringRow;
            }

            // The email needs the tutor row. Without it no email is sent, but the due flags below
            // are still written and the booking is counted.
            if (tutors.TryGetValue(tutorId, out var tutor))
            {
                await SendBookingEmailsAsync(TuitionEmailKind.Reminder, booking, tutor, Rec.Str(offerings.GetValueOrDefault(offeringId), "Title"));
            }

            // Writes only the flags that were due, each set to true, so later runs skip those
            // reminders. The count is of bookings handled, not of emails sent.
            await UpdateAsync("HWS_APP_TUITION_BOOKINGS", due.ToDictionary(flag => flag, _ => (object?)true), Eq("Id", Rec.Id(booking, "Id")));
            sent++;
        }

        return sent;
    }

    /// <summary>Marks finished bookings Completed once the grace period has passed, posting the tutor's
    /// earning for each.</summary>
    private async Task<int> CompleteFinishedBookingsAsync()
    {
        var now = UtcNow();
        // With a grace of 2 hours, a booking ending at 13:00 completes on the first run at or
        // after 15:00.
        int grace = await SettingIntAsync("AutoCompleteAfterHours");
        var cutoff = now.AddHours(-grace);
        int completed = 0;
        foreach (var booking in await RowsAsync("HWS_APP_TUITION_BOOKINGS", Eq("Status", "Confirmed")))
        {
            if (Rec.Date(booking, "EndUtc") is not { } end || end > cutoff
                || Rec.Str(booking, "Status") != "Confirmed")
            {
                continue;
            }

            try
            {
                // The earning is written before the status changes. If it throws, the booking
                // stays Confirmed, the error is logged below, and a later run tries it again.
                await WriteBookingEarningAsync(booking);

                // Compare-and-swap: only a booking that is still Confirmed is completed.
                if ((await UpdateAsync("HWS_APP_TUITION_BOOKINGS", new Dictionary<string, object?> { { "Status", "Completed" } }, Eq("Id", Rec.Id(booking, "Id")), Eq("Status", "Confirmed"))).Success)
                {
                    // Counts only bookings whose conditional update reports success.
                    completed++;
                }
            }
            catch (Exception exception)
            {
                _logger?.LogError(exception, "TUITION: Booking {Booking} could not be completed", Rec.Id(booking, "Id"));
            }
        }

        return completed;
    }

    /// <summary>Emails both sides of a booking, the student and the tutor, each in their own timezone.</summary>
    private async Task SendBookingEmailsAsync(TuitionEmailKind kind, Dictionary<string, object?> booking, Dictionary<string, object?> tutor, string? offeringTitle)
    {
        // A booking without a start time gets no emails at all.
        if (Rec.Date(booking, "StartUtc") is not { } start)
        {
            return;
        }

        string meetingUrl = Rec.Str(booking, "MeetingUrl");
        decimal refunded = Rec.Dec(booking, "CreditsRefunded");
        // The student's copy names the tutor as the other party and uses the student's timezone.
        // The tutor's copy swaps the roles and uses the tutor's timezone. Both carry the same
        // meeting link and refunded credits.
        await SendEmailAsync(Rec.Str(booking, "StudentEmail"), TuitionEmailTemplates.Booking(
            kind, forTutor: false, Rec.Str(booking, "StudentName"), Rec.Str(tutor, "DisplayName"), offeringTitle, start, Rec.Str(booking, "StudentTimezone"), meetingUrl, refunded));
        await SendEmailAsync(Rec.Str(tutor, "ContactEmail"), TuitionEmailTemplates.Booking(
            kind, forTutor: true, Rec.Str(tutor, "DisplayName"), Rec.Str(booking, "StudentName"), offeringTitle, start, Rec.Str(tutor, "Timezone"), meetingUrl, refunded));
    }

    /// <summary>
    /// Best-effort delivery: a blank address is skipped, and failures are logged as warnings
    /// instead of thrown, so one bad address does not stop a reminder or completion loop.
    /// </summary>
    private async Task SendEmailAsync(string? to, (string Subject, string Body) message)
    {
        if (string.IsNullOrWhiteSpace(to))
        {
            return;
        }

        try
        {
            // Sends to the single trimmed address as the only receiver.
            var response = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Email().SendEmailAsync,
                Data = new SendEmailAsyncModel { EmailRequest = new EmailRequest { Subject = message.Subject, Body = message.Body, Receivers = [to.Trim()] } }
            });
            if (response?.Success != true)
            {
                _logger?.LogWarning("TUITION: Email \"{Subject}\" was not sent: {Code}", message.Subject, response?.ErrorCode);
            }
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "TUITION: Email \"{Subject}\" was not sent", message.Subject);
        }
    }

    /// <summary>Drops the settings cache, so the next read goes to the database.</summary>
    internal void ClearSettingsCache() => _settingsCache = null;

    /// <summary>Platform settings kept in a database table, so an admin page can change them; reads are cached
    /// briefly.</summary>
    private async Task<Dictionary<string, string>> SettingsAsync()
    {
        // The cache is used while it is younger than SettingsCacheLifetime, measured with
        // DateTime.UtcNow.
        if (_settingsCache != null && DateTime.UtcNow - _settingsCachedAt < SettingsCacheLifetime)
        {
            return _settingsCache;
        }

        // Starts from the defaults with case-insensitive keys. A row with an unknown key or an
        // invalid value is ignored and the default stands; for example, SlotMinutes of 7 fails the
        // 1440 % 7 check.
        var settings = new Dictionary<string, string>(TuitionSettingKeys.Defaults, StringComparer.OrdinalIgnoreCase);
        foreach (var row in await RowsAsync("HWS_APP_TUITION_SETTINGS"))
        {
            string key = Rec.Str(row, "Key");
            string value = Rec.Str(row, "Value");
            if (settings.ContainsKey(key) && IsValidSetting(key, value))
            {
                settings[key] = value.Trim();
            }
        }

        // The cache is replaced as a whole dictionary, together with its timestamp.
        _settingsCache = settings;
        _settingsCachedAt = DateTime.UtcNow;
        return settings;
    }

    /// <summary>
    /// Both helpers index the merged settings, so a key absent from the defaults throws
    /// KeyNotFoundException.
    /// </summary>
    private async Task<int> SettingIntAsync(string key) => int.Parse((await SettingsAsync())[key], CultureInfo.InvariantCulture);
    private async Task<string> SettingAsync(string key) => (await SettingsAsync())[key];

    /// <summary>The reminder hours, largest first.</summary>
    private async Task<List<int>> ReminderHoursAsync() => ParseReminderHours(await SettingAsync("ReminderHours"));

    /// <summary>The reminder schedule the setting describes: comma-separated positive numbers, capped to the
    /// two reminder flags on the booking.</summary>
    internal static List<int> ParseReminderHours(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hours) ? hours : 0)
        .Where(hours => hours > 0)
        .Distinct()
        .OrderByDescending(hours => hours)
        .Take(2)
        .ToList();

    /// <summary>Checks a setting's value: the wallet code must be set, and numbers stay within their bounds.</summary>
    internal static bool IsValidSetting(string key, string value)
    {
        // A null value is treated as empty.
        string text = (value ?? "").Trim();
        // ReminderHours may be empty, which turns reminders off; otherwise each part must be 1 to
        // 336 hours. SlotMinutes must divide a day evenly: 30 passes (1440 / 30 = 48) and 7 fails.
        // Any other key must be a known default holding 0 to 10000.
        return key switch
        {
            "WalletCode" => text.Length > 0 && text.Length <= 100,
            "ReminderHours" => text.Length == 0 || text.Split(',').All(part => int.TryParse(part.Trim(), out int hours) && hours > 0 && hours <= 336),
            "SlotMinutes" => int.TryParse(text, out int slot) && slot is >= 5 and <= 240 && 1440 % slot == 0,
            "MaxBookingAheadDays" => int.TryParse(text, out int days) && days is >= 1 and <= 365,
            _ => TuitionSettingKeys.Defaults.ContainsKey(key) && int.TryParse(text, out int number) && number >= 0 && number <= 10000,
        };
    }

    private async Task SeedSettingsAsync()
    {
        // Existing keys are matched case-insensitively. Only missing defaults are inserted, and
        // stored values are never overwritten.
        var existing = (await RowsAsync("HWS_APP_TUITION_SETTINGS")).Select(row => Rec.Str(row, "Key")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in TuitionSettingKeys.Defaults)
        {
            if (!existing.Contains(key))
            {
                var result = await InsertAsync("HWS_APP_TUITION_SETTINGS", new Dictionary<string, object?> { { "Key", key }, { "Value", value } });

                // Two instances can race on first start: losing that race is fine.
                if (!result.Success && !IsUniqueViolation(result))
                {
                    // Any insert failure other than a unique-key clash stops seeding.
                    throw new InvalidOperationException($"Seeding setting {key} failed: {result.ErrorCode} {result.AdditionalErrorInformation}");
                }
            }
        }

        // Clearing here makes the next read see the seeded rows.
        ClearSettingsCache();
    }

    public Task<APIResult> AdminGetSettings(object? obj) => Run("Reading settings", async () =>
    {
        // The admin view always reads fresh from the database instead of from the cache.
        ClearSettingsCache();
        var settings = await SettingsAsync();
        // Lists every default key in the defaults' order, with its effective value and its
        // default.
        return Loaded(TuitionSettingKeys.Defaults.Select(pair => new { pair.Key, Value = settings[pair.Key], Default = pair.Value }).ToList());
    });

    public Task<APIResult> AdminUpdateSetting(object? obj) => Run("Updating a setting", async () =>
    {
        var request = Request<UpdateSettingModel>(obj);
        // The request key is trimmed and matched case-insensitively, but the canonical spelling
        // from the defaults is what gets stored.
        string? key = TuitionSettingKeys.Defaults.Keys.FirstOrDefault(known => string.Equals(known, request.Key?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw Fail(Errors.SETTING_NOT_FOUND, request.Key ?? "");
        string value = (request.Value ?? "").Trim();
        if (!IsValidSetting(key, value))
        {
            throw Fail(Errors.SETTING_INVALID, key);
        }

        // A missing row reads as its default: update falls back to insert for it.
        if (await RowAsync("HWS_APP_TUITION_SETTINGS", Eq("Key", key)) == null)
        {
            Ensure(await InsertAsync("HWS_APP_TUITION_SETTINGS", new Dictionary<string, object?> { { "Key", key }, { "Value", value } }));
        }
        else
        {
            Ensure(await UpdateAsync("HWS_APP_TUITION_SETTINGS", new Dictionary<string, object?> { { "Value", value } }, Eq("Key", key)));
        }

        // Only this instance's cache is cleared by this call.
        ClearSettingsCache();
        return Successes.SAVED.GetAPIResult(new { Key = key, Value = value });
    });

    /// <summary>A submission as the student sees it: feedback and the marked file stay hidden until it is
    /// returned.</summary>
    private static object StudentSubmission(Dictionary<string, object?> s, Names names) => new
    {
        Id = Rec.Id(s, "Id"), Tutor = Rec.Id(s, "Tutor"), TutorName = names.Tutor(Rec.Id(s, "Tutor")),
        Offering = Rec.Id(s, "Offering"), OfferingTitle = names.Offering(Rec.Id(s, "Offering")),
        Title = Rec.Str(s, "Title"), Instructions = Rec.Str(s, "Instructions"),
        FileId = NullableId(s, "FileId"), Status = Rec.Str(s, "Status"), CreditsCharged = Rec.Dec(s, "CreditsCharged"),
        Feedback = Rec.Str(s, "Status") == "Submitted" ? "" : Rec.Str(s, "Feedback"),
        MarkedFileId = Rec.Str(s, "Status") == "Submitted" ? null : NullableId(s, "MarkedFileId"),
        SubmittedOn = Rec.Date(s, "SubmittedOn"), ReturnedOn = Rec.Date(s, "ReturnedOn"),
    };

    /// <summary>A submission as the tutor sees it.</summary>
    private static object TutorSubmission(Dictionary<string, object?> s, Names names) => new
    {
        Id = Rec.Id(s, "Id"), StudentName = Rec.Str(s, "StudentName"),
        Offering = Rec.Id(s, "Offering"), OfferingTitle = names.Offering(Rec.Id(s, "Offering")),
        Title = Rec.Str(s, "Title"), Instructions = Rec.Str(s, "Instructions"),
        FileId = NullableId(s, "FileId"), Status = Rec.Str(s, "Status"), CreditsCharged = Rec.Dec(s, "CreditsCharged"),
        Feedback = Rec.Str(s, "Feedback"), MarkedFileId = NullableId(s, "MarkedFileId"),
        SubmittedOn = Rec.Date(s, "SubmittedOn"), ReturnedOn = Rec.Date(s, "ReturnedOn"),
    };

    /// <summary>
    /// The admin view adds the student's id and email and the commission percent, but leaves out
    /// instructions, feedback and both files.
    /// </summary>
    private static object AdminSubmission(Dictionary<string, object?> s, Names names) => new
    {
        Id = Rec.Id(s, "Id"),
        Tutor = Rec.Id(s, "Tutor"), TutorName = names.Tutor(Rec.Id(s, "Tutor")),
        Student = Rec.Id(s, "Student"),
        StudentName = Rec.Str(s, "StudentName"), StudentEmail = Rec.Str(s, "StudentEmail"),
        Offering = Rec.Id(s, "Offering"), OfferingTitle = names.Offering(Rec.Id(s, "Offering")),
        Title = Rec.Str(s, "Title"), Status = Rec.Str(s, "Status"),
        CreditsCharged = Rec.Dec(s, "CreditsCharged"), CommissionPercent = Rec.Dec(s, "CommissionPercent"),
        SubmittedOn = Rec.Date(s, "SubmittedOn"), ReturnedOn = Rec.Date(s, "ReturnedOn"),
    };

    /// <summary>Media the caller may attach or open: a private file in someone else's library counts as
    /// absent, so probing ids reveals nothing.</summary>
    private async Task<bool> CallerOwnsMediaAsync(Guid mediaId, Guid caller)
    {
        // An empty id is refused without calling the media provider.
        if (mediaId == Guid.Empty)
        {
            return false;
        }

        try
        {
            var response = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = MediaGetById,
                Data = new Dictionary<string, object?> { { "Id", mediaId } }
            });
            // The provider's data may be a single row or a list; the first row of a list is used.
            var media = response.Success ? Rec.Row(response.Data) ?? Rec.Rows(response.Data).FirstOrDefault() : null;
            if (media == null)
            {
                return false;
            }

            // Media whose visibility is not "Private", including media with no visibility value,
            // is accepted for any caller. Private media is accepted only for the user who created
            // it.
            return !string.Equals(Rec.Str(media, "Visibility"), "Private", StringComparison.OrdinalIgnoreCase) || Rec.Id(media, "CreatedBy") == caller;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "TUITION: Media {Media} could not be checked", mediaId);
            // A failed check counts as not owned.
            return false;
        }
    }

    /// <summary>Opens a submission's own file or the tutor's marked file as a link; where required, the marked
    /// file only once the submission has been returned.</summary>
    private async Task<APIResult> SubmissionFileAsync(Dictionary<string, object?> submission, string? file, bool markedNeedsReturn)
    {
        // Any file value other than "Marked" (case-insensitive), including null, opens the
        // submission's own file.
        bool marked = string.Equals(file, "Marked", StringComparison.OrdinalIgnoreCase);
        // When markedNeedsReturn is true, the marked file stays unavailable while the status is
        // Submitted; passing false skips that check.
        if (marked && markedNeedsReturn && Rec.Str(submission, "Status") == "Submitted")
        {
            throw Fail(Errors.FILE_NOT_ALLOWED, "");
        }

        var mediaId = Rec.Id(submission, marked ? "MarkedFileId" : "FileId");
        if (mediaId == Guid.Empty)
        {
            // Every refusal uses the same error with an empty detail.
            throw Fail(Errors.FILE_NOT_ALLOWED, "");
        }

        var url = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = Actions.Get().Provider().Media().GetMediaUrlById,
            Data = new GetMediaUrlByIdModel { Id = mediaId }
        });
        if (!url.Success)
        {
            throw Fail(Errors.FILE_NOT_ALLOWED, "");
        }

        // Url is the media provider's response data, passed through unchanged.
        return Loaded(new { MediaId = mediaId, Url = url.Data });
    }
}
