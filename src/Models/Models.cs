/*
 * Declares the request shapes that callers send to the tuition actions and the shapes of stored
 * rows. A request model for one action often extends a smaller base such as BookingModel,
 * OfferingModel or SubmissionModel, which carries the id of the record the action targets. Guid
 * properties named after an entity, such as Tutor, Offering or Subject, hold that entity's id
 * rather than an object. A few IsActive flags start as true, so a request that never sets them
 * keeps that value.
 */
using System;
using System.Collections.Generic;

namespace Dorravel.Workspace.App.Tuition.Models;

public class IdModel { public Guid Id { get; set; } }
/// <summary>
/// Neither property has an initializer, so both are 0 when a request omits them.
/// </summary>
public class PagedModel { public int Page { get; set; } public int PageSize { get; set; } }
public class GetPublishedTutorsModel : PagedModel { public string? Subject { get; set; } }
public class SlugModel { public string? Slug { get; set; } }
/// <summary>
/// Tutor and Offering are ids, and FromUtc and ToUtc bound the time window searched.
/// </summary>
public class GetOpenSlotsModel { public Guid Tutor { get; set; } public Guid Offering { get; set; } public DateTime FromUtc { get; set; } public DateTime ToUtc { get; set; } }
/// <summary>
/// StudentTimezone travels as free text next to StartUtc and is not checked by this type.
/// </summary>
public class CreateBookingModel { public Guid Offering { get; set; } public DateTime StartUtc { get; set; } public string? StudentTimezone { get; set; } public string? StudentNote { get; set; } }
public class BookingModel { public Guid Booking { get; set; } }
public class RescheduleBookingModel : BookingModel { public DateTime StartUtc { get; set; } }
public class ReportBookingProblemModel : BookingModel { public string? Text { get; set; } }
public class OfferingModel { public Guid Offering { get; set; } }
public class CreateSubmissionModel : OfferingModel { public string? Title { get; set; } public string? Instructions { get; set; } public Guid FileId { get; set; } }
public class SubmissionModel { public Guid Submission { get; set; } }
/// <summary>
/// MarkedFileId is nullable, so a return can leave out a marked file while still carrying Feedback.
/// </summary>
public class ReturnSubmissionModel : SubmissionModel { public string? Feedback { get; set; } public Guid? MarkedFileId { get; set; } }
/// <summary>
/// File is a string here, unlike the Guid FileId and MarkedFileId properties on the other
/// submission models.
/// </summary>
public class GetSubmissionFileModel : SubmissionModel { public string? File { get; set; } }

/// <summary>
/// Holds the profile fields shared by the admin save request and the stored tutor row; every one of
/// them is nullable.
/// </summary>
public class TutorProfileModel
{
	public string? DisplayName { get; set; }
	public string? Headline { get; set; }
	public string? Bio { get; set; }
	public string? Credentials { get; set; }
	public Guid? ProfilePictureId { get; set; }
	public Guid? IntroVideoId { get; set; }
	public string? Timezone { get; set; }
	public string? MeetingUrl { get; set; }
	public string? ContactEmail { get; set; }
}

public class AdminSaveTutorModel : TutorProfileModel
{
	/// <summary>
	/// Id is nullable while UserId is not, so a request can leave Id unset but always carries some
	/// UserId, which is Guid.Empty if omitted.
	/// </summary>
	public Guid? Id { get; set; }
	public Guid UserId { get; set; }
	public string? Slug { get; set; }
	/// <summary>
	/// This is nullable here but non-nullable on the stored tutor row, so an unset percentage can
	/// be expressed only in the request.
	/// </summary>
	public decimal? CommissionPercent { get; set; }
	public bool IsPublished { get; set; }
	/// <summary>
	/// Starts as true, so an IsActive that the request never assigns stays true.
	/// </summary>
	public bool IsActive { get; set; } = true;
}

public class SaveSubjectModel { public Guid? Id { get; set; } public string? Name { get; set; } public string? Slug { get; set; } public int SortOrder { get; set; } public bool IsActive { get; set; } = true; }
/// <summary>
/// Kind is free text with no allowed set of values in this type; CreditPrice is decimal and
/// DurationMinutes is a whole number.
/// </summary>
public class SaveOfferingModel { public Guid? Id { get; set; } public Guid Tutor { get; set; } public Guid Subject { get; set; } public string? Kind { get; set; } public string? Title { get; set; } public string? Description { get; set; } public int DurationMinutes { get; set; } public decimal CreditPrice { get; set; } public bool IsTrial { get; set; } public bool IsActive { get; set; } = true; }
/// <summary>
/// Weekday is an int, and StartTime and EndTime are strings; this type checks neither their formats
/// nor their ranges.
/// </summary>
public class AvailabilityRuleModel { public int Weekday { get; set; } public string? StartTime { get; set; } public string? EndTime { get; set; } }
/// <summary>
/// Rules starts as an empty list, so a request without rules gives zero rules rather than null.
/// </summary>
public class SetAvailabilityModel { public List<AvailabilityRuleModel> Rules { get; set; } = new(); }
public class AddExceptionModel { public DateTime StartUtc { get; set; } public DateTime EndUtc { get; set; } public string? Kind { get; set; } public string? Note { get; set; } }
public class AdminListModel : PagedModel { public Guid? Tutor { get; set; } public string? Status { get; set; } }
public class ResolveBookingModel : BookingModel { public string? Outcome { get; set; } }
public class DashboardModel { public int? Days { get; set; } }
public class EarningsReportModel { public Guid? Tutor { get; set; } public DateTime? From { get; set; } public DateTime? To { get; set; } }
/// <summary>
/// PeriodTo closes the period the payout covers, and PaidOn is recorded separately from it.
/// </summary>
public class CreatePayoutModel { public Guid Tutor { get; set; } public DateTime PeriodTo { get; set; } public DateTime PaidOn { get; set; } public string? BankReference { get; set; } public string? Notes { get; set; } }
/// <summary>
/// Amount is decimal, so fractional credit amounts can be expressed.
/// </summary>
public class GrantCreditsModel { public Guid User { get; set; } public decimal Amount { get; set; } public string? Reason { get; set; } }
public class UpdateSettingModel { public string? Key { get; set; } public string? Value { get; set; } }

/// <summary>
/// Stored row shapes; the code names their columns through nameof. A tutor row holds the profile and these.
/// </summary>
public class TuitionTutorDataModel : TutorProfileModel
{
	public Guid Id { get; set; }
	public Guid UserId { get; set; }
	public string? Slug { get; set; }
	/// <summary>
	/// This is non-nullable here, so a stored row with no commission value reads as 0.
	/// </summary>
	public decimal CommissionPercent { get; set; }
	public bool IsPublished { get; set; }
	public bool IsActive { get; set; }
}

public class TuitionOfferingDataModel
{
	public Guid Id { get; set; }
	public Guid Tutor { get; set; }
	public Guid Subject { get; set; }
	public string? Kind { get; set; }
	public string? Title { get; set; }
	public string? Description { get; set; }
	public int DurationMinutes { get; set; }
	public decimal CreditPrice { get; set; }
	public bool IsTrial { get; set; }
	public bool IsActive { get; set; }
}

public class TuitionSubject { public Guid Id { get; set; } public string? Name { get; set; } public string? Slug { get; set; } public int SortOrder { get; set; } public bool IsActive { get; set; } }
/// <summary>
/// Carries only the Tutor column, whose name nameof can take; the dashboard reads other booking
/// columns such as Status and StartUtc by string key.
/// </summary>
public class TuitionBooking { public Guid Tutor { get; set; } }
public class TuitionAvailabilityRule { public Guid Tutor { get; set; } }

/// <summary>One tutor's line in the dashboard's top tutors.</summary>
public record TutorEarningsRow(Guid Tutor, string TutorName, int Lessons, int Essays, decimal GrossGbp, decimal CommissionGbp);
