using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.Tuition;

// Student bookings. Booking, which is a lock on the database, is kept apart from paying: a slot is
// taken first and the seat is paid for afterwards, so nobody is ever charged for a lesson they
// cannot have. The slot table is the whole of the "two students, one hour" rule.
public partial class TuitionApp
{
    // The tutor's own booking that this request is about. A booking that is theirs in appearance
    // and not in fact reads exactly like one that never existed.
    private async Task<Dictionary<string, object>> TutorBookingAsync(Guid bookingId, Guid tutorId)
    {
        var booking = await ByIdAsync("HWS_APP_TUITION_BOOKINGS", bookingId);

        if (booking == null || Rec.Id(booking, BookingColumns.Tutor) != tutorId) throw Fail(Errors.BOOKING_NOT_FOUND);

        return booking;
    }

    private static DateTime StartOf(Dictionary<string, object> booking)
        => Rec.Date(booking, BookingColumns.StartUtc) ?? throw new InvalidOperationException("Booking has no start time");

    private static DateTime EndOf(Dictionary<string, object> booking)
        => Rec.Date(booking, BookingColumns.EndUtc) ?? throw new InvalidOperationException("Booking has no end time");

    // Stops at the first slot that is taken. Returns false on a double booking, which is the race
    // this is here for; any other failure is a problem with the table, not with the race.
    private async Task<bool> TryInsertSlotsAsync(Guid bookingId, Guid tutorId, IEnumerable<DateTime> slots)
    {
        foreach (var startUtc in slots)
        {
            var result = await InsertAsync("HWS_APP_TUITION_BOOKING_SLOTS", new Dictionary<string, object>
            {
                [BookingSlotColumns.Booking] = bookingId,
                [BookingSlotColumns.Tutor] = tutorId,
                [BookingSlotColumns.SlotStartUtc] = startUtc,
                [BookingSlotColumns.SlotKey] = SlotCalculator.SlotKey(tutorId, startUtc)
            });

            if (result.Success) continue;

            // Slots inserted before the clash are left in place. Each caller removes them, either
            // through UndoBookingAsync or through the per-slot delete in a reschedule.
            if (IsUniqueViolation(result)) return false;

            throw new InvalidOperationException($"Writing a booking slot failed: {result.ErrorCode} {result.AdditionalErrorInformation}");
        }

        return true;
    }

    private Task<APIResult> DeleteSlotsAsync(Guid bookingId)
        => DeleteAsync("HWS_APP_TUITION_BOOKING_SLOTS", Eq(BookingSlotColumns.Booking, bookingId));

    // Removes what a booking wrote so far when the rest of it could not be completed.
    private async Task UndoBookingAsync(Guid bookingId)
    {
        try
        {
            // Slots go before the booking row, and they are found by the booking id.
            await DeleteSlotsAsync(bookingId);
            await DeleteAsync("HWS_APP_TUITION_BOOKINGS", Eq(BookingColumns.Id, bookingId));
        }
        catch (Exception exception)
        {
            // Logged and not thrown, so the exception that caused the undo is the one the caller
            // rethrows.
            _logger?.LogError(exception, "TUITION: Booking {Booking} could not be undone", bookingId);
        }
    }

    public Task<APIResult> CreateBooking(object? obj)
        => Run("Booking a lesson", async () =>
        {
            var student = await RequireUserAsync();
            var request = Request<CreateBookingModel>(obj);

            var (offering, tutor) = await BookableOfferingAsync(request.Offering, OfferingKinds.Lesson);
            var tutorId = Rec.Id(tutor, TutorColumns.Id);

            // The tutor's own account cannot book their offering.
            if (Rec.Id(tutor, TutorColumns.UserId) == student) throw Fail(Errors.CANNOT_BOOK_YOURSELF);

            var start = Rec.Utc(request.StartUtc);
            var slotMinutes = await SettingIntAsync(TuitionSettingKeys.SlotMinutes);
            var duration = Rec.Int(offering, OfferingColumns.DurationMinutes);

            // Only a one-minute window, because the only question is whether this exact instant is
            // bookable. Everything else stays the timetable's decision.
            var available = await OpenStartsAsync(tutor, offering, start, start.AddMinutes(1));
            if (!available.Contains(start)) throw Fail(Errors.SLOT_NOT_AVAILABLE);

            var isTrial = Rec.Bool(offering, OfferingColumns.IsTrial);
            if (isTrial && !await TrialAvailableAsync(student, tutorId)) throw Fail(Errors.TRIAL_LIMIT_REACHED);

            var price = Rec.Dec(offering, OfferingColumns.CreditPrice);

            // The account is the one thing a student cannot supply themselves, so it is read here
            // rather than taken from the request.
            var (studentName, studentEmail) = await CurrentAccountAsync();
            // A time zone that cannot be found falls back to "UTC" rather than failing the
            // booking.
            var timezone = SlotCalculator.FindTimeZone(request.StudentTimezone) != null ? request.StudentTimezone.Trim() : "UTC";
            var note = (request.StudentNote ?? "").Trim();

            var now = UtcNow();
            var reminders = await ReminderHoursAsync();

            // A reminder whose time has already passed is marked as sent from the start, so the
            // sweep ignores it rather than looking at it every time.
            var reference = Guid.NewGuid().ToString("N");

            // Example with reminder hours [24, 1] and a lesson 10 hours away: the day-before flag
            // starts true and the hour-before flag false. With no reminder hours configured, both
            // start true. The note is cut to 4000 characters.
            Ensure(await InsertAsync("HWS_APP_TUITION_BOOKINGS", new Dictionary<string, object>
            {
                [BookingColumns.Reference] = reference,
                [BookingColumns.Tutor] = tutorId,
                [BookingColumns.Student] = student,
                [BookingColumns.Offering] = Rec.Id(offering, OfferingColumns.Id),
                [BookingColumns.StudentName] = studentName,
                [BookingColumns.StudentEmail] = studentEmail,
                [BookingColumns.StartUtc] = start,
                [BookingColumns.EndUtc] = start.AddMinutes(duration),
                [BookingColumns.Status] = BookingStatuses.Confirmed,
                [BookingColumns.CreditsCharged] = price,
                [BookingColumns.CommissionPercent] = Rec.Dec(tutor, TutorColumns.CommissionPercent),
                [BookingColumns.CreditsRefunded] = 0m,
                [BookingColumns.IsTrial] = isTrial,
                [BookingColumns.MeetingUrl] = Rec.Str(tutor, TutorColumns.MeetingUrl),
                [BookingColumns.StudentTimezone] = timezone,
                [BookingColumns.StudentNote] = note.Length > 4000 ? note.Substring(0, 4000) : note,
                [BookingColumns.ReminderDayBeforeSent] = reminders.Count < 1 || start - now <= TimeSpan.FromHours(reminders[0]),
                [BookingColumns.ReminderHourBeforeSent] = reminders.Count < 2 || start - now <= TimeSpan.FromHours(reminders[1])
            }));

            // The row is read back by its fresh reference because the insert does not supply the
            // id, which the slots and the wallet entry need.
            var booking = await RowAsync("HWS_APP_TUITION_BOOKINGS", Eq(BookingColumns.Reference, reference)) ?? throw Fail(Errors.SAVE_FAILED);
            var bookingId = Rec.Id(booking, BookingColumns.Id);
            decimal? balance = null;

            try
            {
                // A slot clash throws SLOT_TAKEN, and a failed debit throws too. Either way the
                // catch below removes the booking row and whatever slots were written, so no
                // confirmed booking is left without its slots or its payment.
                if (!await TryInsertSlotsAsync(bookingId, tutorId, SlotCalculator.SlotsOf(start, slotMinutes, duration))) throw Fail(Errors.SLOT_TAKEN);

                // Only once the lock is safely held - charging first is exactly what would leave a
                // student short
                if (price > 0)
                {
                    var debit = await DeductAsync(student, price, "Lesson_Booking", bookingId, $"booking:{bookingId}");
                    if (!debit.Success) throw WalletFailure(debit);

                    // This stays null for a free lesson, and the response then carries no balance.
                    balance = ReadBalance(debit.Data);
                }
            }
            catch
            {
                await UndoBookingAsync(bookingId);
                throw;
            }

            // This is outside the try, so a failure while emailing does not undo a booking that is
            // already paid for.
            await SendBookingEmailsAsync(TuitionEmailKind.BookingConfirmed, booking, tutor, Rec.Str(offering, OfferingColumns.Title));

            // The names come from the rows already in hand, so the response needs no extra lookup.
            var names = new Names();
            names.Tutors[tutorId] = tutor;
            names.Offerings[Rec.Id(offering, OfferingColumns.Id)] = offering;

            return Successes.BOOKING_CREATED.GetAPIResult(new { Booking = StudentBooking(booking, names, await SettingIntAsync(TuitionSettingKeys.FreeCancellationHours)), CreditBalance = balance });
        });

    // A trial counts against the limit unless it was cancelled or refunded.
    private async Task<bool> TrialAvailableAsync(Guid student, Guid tutorId)
    {
        var limit = await SettingIntAsync(TuitionSettingKeys.TrialsPerStudentPerTutor);

        var previous = await RowsAsync("HWS_APP_TUITION_BOOKINGS",
            Eq(BookingColumns.Student, student),
            Eq(BookingColumns.Tutor, tutorId));

        // Example with a limit of 2: one completed trial plus one cancelled trial counts as 1, so
        // another trial is allowed. Two confirmed trials count as 2, so it is not.
        return previous.Count(booking => Rec.Bool(booking, BookingColumns.IsTrial) &&
                                         !BookingStatuses.IsCancelled(Rec.Str(booking, BookingColumns.Status)) &&
                                         Rec.Str(booking, BookingColumns.Status) != BookingStatuses.Refunded) < limit;
    }

    public Task<APIResult> GetBookingQuote(object? obj)
        => Run("Reading a quote", async () =>
        {
            var student = await RequireUserAsync();
            var offeringId = Request<OfferingModel>(obj).Offering;

            var offering = await ByIdAsync("HWS_APP_TUITION_OFFERINGS", offeringId);
            var tutor = offering == null ? null : await ByIdAsync("HWS_APP_TUITION_TUTORS", Rec.Id(offering, OfferingColumns.Tutor));
            // An unknown offering, an inactive one and a tutor who cannot be booked all answer the
            // same way.
            if (offering == null || !Rec.Bool(offering, OfferingColumns.IsActive) || !IsBookable(tutor))
                throw Fail(Errors.OFFERING_NOT_FOUND);

            // What the picker needs: the price, the balance to compare it with, and whether a trial
            // would be allowed - so it does not invite a student to a request that the booking
            // itself would then turn down.
            var price = Rec.Dec(offering, OfferingColumns.CreditPrice);
            var isTrial = Rec.Bool(offering, OfferingColumns.IsTrial);

            // The balance is read only for a paid offering. A null balance compares false against
            // a positive price, so CanAfford is then false.
            var balance = price > 0 ? await BalanceAsync(student) : null;
            var trialAvailable = !isTrial || await TrialAvailableAsync(student, Rec.Id(tutor!, TutorColumns.Id));

            return Loaded(new
            {
                Offering = offeringId,
                Kind = Rec.Str(offering, OfferingColumns.Kind),
                CreditPrice = price,
                WalletCode = await SettingAsync(TuitionSettingKeys.WalletCode),
                CreditBalance = balance,
                CanAfford = price <= 0 || balance >= price,
                IsTrial = isTrial,
                TrialAvailable = trialAvailable,
                IsOwnOffering = Rec.Id(tutor!, TutorColumns.UserId) == student,
                FreeCancellationHours = await SettingIntAsync(TuitionSettingKeys.FreeCancellationHours),
                MarkingTurnaroundDays = await SettingIntAsync(TuitionSettingKeys.MarkingTurnaroundDays)
            });
        });

    public Task<APIResult> GetUserBookings(object? obj)
        => Run("Reading bookings", async () =>
        {
            var student = await RequireUserAsync();
            var names = await NamesAsync();
            var freeHours = await SettingIntAsync(TuitionSettingKeys.FreeCancellationHours);

            var bookings = await RowsAsync("HWS_APP_TUITION_BOOKINGS", Eq(BookingColumns.Student, student));

            var list = bookings
                .Where(booking => Rec.Id(booking, BookingColumns.Student) == student)
                .OrderByDescending(booking => Rec.Date(booking, BookingColumns.StartUtc))
                .Select(booking => StudentBooking(booking, names, freeHours))
                .ToList();

            return Loaded(list);
        });

    public Task<APIResult> CancelUserBooking(object? obj)
        => Run("Cancelling a booking", async () =>
        {
            var student = await RequireUserAsync();
            var booking = await OwnBookingAsync(Request<BookingModel>(obj).Booking, student);

            var notice = StartOf(booking) - UtcNow();
            // Example with 24 free-cancellation hours: cancelling 30 hours ahead refunds the
            // student, and 23 hours ahead lets the tutor keep the earning. Exactly 24 hours still
            // refunds.
            var refund = notice >= TimeSpan.FromHours(await SettingIntAsync(TuitionSettingKeys.FreeCancellationHours));

            return await CancelAsync(booking, BookingStatuses.CancelledByStudent, refund);
        });

    // Shared by both ways a booking can be cancelled. What differs between them is whether the
    // student gets the credits back or the tutor keeps the earning.
    private async Task<APIResult> CancelAsync(Dictionary<string, object> booking, string status, bool refund)
    {
        var bookingId = Rec.Id(booking, BookingColumns.Id);
        var now = UtcNow();

        // Only a confirmed booking that has not started can be cancelled, whichever side asks.
        if (Rec.Str(booking, BookingColumns.Status) != BookingStatuses.Confirmed || now >= StartOf(booking))
            throw Fail(Errors.BOOKING_CANNOT_BE_CANCELLED);

        // Settled before the booking is updated
        var refunded = 0m;

        // A wallet failure throws here, before the status changes, so the booking stays confirmed
        // and keeps its slots.
        if (refund) refunded = await RefundBookingAsync(booking);
        else await WriteBookingEarningAsync(booking);

        Ensure(await UpdateAsync("HWS_APP_TUITION_BOOKINGS",
            new Dictionary<string, object> { [BookingColumns.Status] = status, [BookingColumns.CancelledOn] = now, [BookingColumns.CreditsRefunded] = refunded },
            Eq(BookingColumns.Id, bookingId)));

        // Released after the booking is updated, so the slots come open again once the booking
        // no longer holds them.
        Ensure(await DeleteSlotsAsync(bookingId));

        // The in-memory row is brought up to date so the emails describe the cancelled booking.
        booking[BookingColumns.Status] = status;
        booking[BookingColumns.CancelledOn] = now;
        booking[BookingColumns.CreditsRefunded] = refunded;

        var tutor = await ByIdAsync("HWS_APP_TUITION_TUTORS", Rec.Id(booking, BookingColumns.Tutor));
        var offering = await ByIdAsync("HWS_APP_TUITION_OFFERINGS", Rec.Id(booking, BookingColumns.Offering));
        // No email is sent when the tutor row can no longer be found.
        if (tutor != null) await SendBookingEmailsAsync(TuitionEmailKind.BookingCancelled, booking, tutor, Rec.Str(offering, OfferingColumns.Title));

        return Successes.BOOKING_CANCELLED.GetAPIResult(new { Booking = bookingId, Status = status, CreditsRefunded = refunded });
    }

    // Returned as a wallet deposit tied to the booking.
    private async Task<decimal> RefundBookingAsync(Dictionary<string, object> booking)
    {
        var amount = Rec.Dec(booking, BookingColumns.CreditsCharged);
        // Nothing was charged, so nothing is deposited and zero is recorded as refunded. Otherwise
        // the full charged amount goes back.
        if (amount <= 0) return 0m;

        var bookingId = Rec.Id(booking, BookingColumns.Id);
        // This entry's key string ends in ":refund", which keeps it apart from the "booking:{id}"
        // string on the debit.
        var result = await DepositAsync(Rec.Id(booking, BookingColumns.Student), amount, "Refund", bookingId.ToString(), $"booking:{bookingId}:refund");
        if (!result.Success) throw WalletFailure(result);

        return amount;
    }

    public Task<APIResult> RescheduleUserBooking(object? obj)
        => Run("Rescheduling a booking", async () =>
        {
            var student = await RequireUserAsync();
            var request = Request<RescheduleBookingModel>(obj);
            var booking = await OwnBookingAsync(request.Booking, student);
            var bookingId = Rec.Id(booking, BookingColumns.Id);
            var tutorId = Rec.Id(booking, BookingColumns.Tutor);
            var now = UtcNow();
            var oldStart = StartOf(booking);

            // Moving a lesson needs the same notice that a free cancellation needs. Anything
            // shorter is refused, not charged.
            if (Rec.Str(booking, BookingColumns.Status) != BookingStatuses.Confirmed || oldStart - now < TimeSpan.FromHours(await SettingIntAsync(TuitionSettingKeys.FreeCancellationHours)))
                throw Fail(Errors.BOOKING_CANNOT_BE_RESCHEDULED);

            var tutor = await ByIdAsync("HWS_APP_TUITION_TUTORS", tutorId);
            var offering = await ByIdAsync("HWS_APP_TUITION_OFFERINGS", Rec.Id(booking, BookingColumns.Offering));
            if (!IsBookable(tutor) || offering == null) throw Fail(Errors.BOOKING_CANNOT_BE_RESCHEDULED);

            var newStart = Rec.Utc(request.StartUtc);
            var slotMinutes = await SettingIntAsync(TuitionSettingKeys.SlotMinutes);

            // The length of the lesson is the booked one rather than the offering's current
            // one, in case a tutor has changed the latter since
            var duration = (int)(EndOf(booking) - oldStart).TotalMinutes;
            // This is a copy, so the row that was read is left as it is while the availability
            // check sees the booked length.
            offering = new Dictionary<string, object>(offering) { [OfferingColumns.DurationMinutes] = duration };

            // Moving a booking to the time it already has is not a move
            if (newStart == oldStart) throw Fail(Errors.SLOT_NOT_AVAILABLE);

            // The booking's own rows are not in the way of it
            var available = await OpenStartsAsync(tutor, offering, newStart, newStart.AddMinutes(1), bookingId);
            if (!available.Contains(newStart)) throw Fail(Errors.SLOT_NOT_AVAILABLE);

            var oldSlots = SlotCalculator.SlotsOf(oldStart, slotMinutes, duration);
            var newSlots = SlotCalculator.SlotsOf(newStart, slotMinutes, duration);

            // What the new time adds is claimed before anything is let go: slots are unique, so
            // taking them first is what turns the race with someone else booking the hour into a
            // clean error rather than a lesson with holes in it
            var toAdd = newSlots.Except(oldSlots).ToList();

            var held = false;
            try
            {
                held = await TryInsertSlotsAsync(bookingId, tutorId, toAdd);
            }
            finally
            {
                // Each delete is filtered by this booking's id. Only the slots this booking
                // inserted before the clash or the failed write are removed, and the slot that
                // clashed stays with the booking that holds it.
                if (!held)
                    foreach (var slot in toAdd) await DeleteAsync("HWS_APP_TUITION_BOOKING_SLOTS", Eq(BookingSlotColumns.Booking, bookingId), Eq(BookingSlotColumns.SlotKey, SlotCalculator.SlotKey(tutorId, slot)));
            }

            if (!held) throw Fail(Errors.SLOT_TAKEN);

            // Old slots are released only after every new one is held. A failure above leaves the
            // booking on its old time with all its old slots.
            foreach (var slot in oldSlots.Except(newSlots))
                Ensure(await DeleteAsync("HWS_APP_TUITION_BOOKING_SLOTS", Eq(BookingSlotColumns.Booking, bookingId), Eq(BookingSlotColumns.SlotKey, SlotCalculator.SlotKey(tutorId, slot))));

            var reminders = await ReminderHoursAsync();
            // The flags are recomputed from the new start, so moving a lesson further out can set
            // a sent flag back to false and let that reminder go out again.
            Ensure(await UpdateAsync("HWS_APP_TUITION_BOOKINGS",
                new Dictionary<string, object>
                {
                    [BookingColumns.StartUtc] = newStart,
                    [BookingColumns.EndUtc] = newStart.AddMinutes(duration),
                    [BookingColumns.ReminderDayBeforeSent] = reminders.Count < 1 || newStart - now <= TimeSpan.FromHours(reminders[0]),
                    [BookingColumns.ReminderHourBeforeSent] = reminders.Count < 2 || newStart - now <= TimeSpan.FromHours(reminders[1])
                },
                Eq(BookingColumns.Id, bookingId)));

            booking[BookingColumns.StartUtc] = newStart;
            booking[BookingColumns.EndUtc] = newStart.AddMinutes(duration);

            await SendBookingEmailsAsync(TuitionEmailKind.BookingRescheduled, booking, tutor!, Rec.Str(offering, OfferingColumns.Title));

            return Successes.BOOKING_RESCHEDULED.GetAPIResult(new { Booking = bookingId, StartUtc = newStart, EndUtc = newStart.AddMinutes(duration) });
        });

    public Task<APIResult> ReportBookingProblem(object? obj)
        => Run("Reporting a problem", async () =>
        {
            var student = await RequireUserAsync();
            var request = Request<ReportBookingProblemModel>(obj);
            var booking = await OwnBookingAsync(request.Booking, student);
            var text = (request.Text ?? "").Trim();
            if (text.Length == 0) throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.Text));

            // Only once the lesson has started, and no later than a fortnight after it should
            // have ended
            var status = Rec.Str(booking, BookingColumns.Status);
            var now = UtcNow();

            // Example: a lesson ending at 11:00 can be reported from its start until 11:00
            // fourteen days later. A disputed booking is not in this list, so a second report is
            // refused.
            if (status is not (BookingStatuses.Confirmed or BookingStatuses.Completed or BookingStatuses.NoShow) ||
                now < StartOf(booking) || now > EndOf(booking).AddDays(ProblemReportDays)) throw Fail(Errors.BOOKING_STATE_INVALID);

            Ensure(await UpdateAsync("HWS_APP_TUITION_BOOKINGS",
                new Dictionary<string, object>
                {
                    [BookingColumns.Status] = BookingStatuses.Disputed,
                    // Kept so a review can read it later, when the status may have moved on
                    [BookingColumns.ProblemReport] = text.Length > 4000 ? text.Substring(0, 4000) : text
                },
                Eq(BookingColumns.Id, Rec.Id(booking, BookingColumns.Id))));

            return Successes.BOOKING_UPDATED.GetAPIResult(new { Booking = Rec.Id(booking, BookingColumns.Id), Status = BookingStatuses.Disputed });
        });

    public Task<APIResult> GetTutorOwnBookings(object? obj)
        => Run("Reading bookings", async () =>
        {
            var tutor = await RequireOwnTutorAsync();
            var tutorId = Rec.Id(tutor, TutorColumns.Id);
            var names = await NamesAsync();

            var bookings = await RowsAsync("HWS_APP_TUITION_BOOKINGS", Eq(BookingColumns.Tutor, tutorId));

            var list = bookings
                .Where(booking => Rec.Id(booking, BookingColumns.Tutor) == tutorId)
                .OrderByDescending(booking => Rec.Date(booking, BookingColumns.StartUtc))
                .Select(booking => TutorBooking(booking, names))
                .ToList();

            return Loaded(list);
        });

    // A booking the tutor cancels is always refunded to the student.
    public Task<APIResult> CancelTutorBooking(object? obj)
        => Run("Cancelling a booking", async () =>
        {
            var tutor = await RequireOwnTutorAsync();
            var booking = await TutorBookingAsync(Request<BookingModel>(obj).Booking, Rec.Id(tutor, TutorColumns.Id));

            // True means the student is always refunded, however close to the start.
            return await CancelAsync(booking, BookingStatuses.CancelledByTutor, true);
        });
}
