/*
 * Declares the tuition feature's whole operation surface as one interface of asynchronous methods,
 * each taking a single untyped object and returning a Task of APIResult. The method names fall
 * into groups: public catalog reads, user booking and submission calls, tutor "Own" self-service
 * calls, "Admin" calls, and one scheduled-work entry point. No order of calls or shared state is
 * fixed here; that rests with the implementation.
 */
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Tuition.Interfaces;

/// <summary>
/// Every member has the same signature, so a caller can dispatch to any method in the same way and
/// receive the same result wrapper.
/// </summary>
public interface ITuitionApp
{
    /// <summary>
    /// The object parameter is not typed, so the compiler checks none of the input's shape. Each
    /// implementation must read and validate its own fields.
    /// </summary>
    Task<APIResult> GetPublishedTutors(object obj);
    Task<APIResult> GetPublishedTutorBySlug(object obj);
    Task<APIResult> GetPublishedSubjects(object obj);
    Task<APIResult> GetTutorOpenSlots(object obj);
    Task<APIResult> CreateBooking(object obj);
    Task<APIResult> CancelUserBooking(object obj);
    Task<APIResult> RescheduleUserBooking(object obj);
    Task<APIResult> GetUserBookings(object obj);
    Task<APIResult> ReportBookingProblem(object obj);
    Task<APIResult> GetBookingQuote(object obj);
    Task<APIResult> CreateSubmission(object obj);
    Task<APIResult> GetUserSubmissions(object obj);
    Task<APIResult> GetUserSubmissionFile(object obj);
    /// <summary>
    /// The members prefixed "TutorOwn" form the tutor self-service group.
    /// </summary>
    Task<APIResult> GetTutorOwnProfile(object obj);
    Task<APIResult> UpdateTutorOwnProfile(object obj);
    Task<APIResult> GetTutorOwnOfferings(object obj);
    Task<APIResult> SaveTutorOwnOffering(object obj);
    Task<APIResult> GetTutorOwnAvailability(object obj);
    Task<APIResult> SetTutorOwnAvailability(object obj);
    Task<APIResult> AddTutorOwnException(object obj);
    Task<APIResult> DeleteTutorOwnException(object obj);
    Task<APIResult> GetTutorOwnBookings(object obj);
    Task<APIResult> CancelTutorBooking(object obj);
    Task<APIResult> MarkBookingNoShow(object obj);
    Task<APIResult> GetTutorOwnSubmissions(object obj);
    Task<APIResult> GetTutorSubmissionFile(object obj);
    Task<APIResult> ReturnSubmission(object obj);
    Task<APIResult> GetTutorOwnEarnings(object obj);
    /// <summary>
    /// The members prefixed "Admin" form the administrative group.
    /// </summary>
    Task<APIResult> AdminGetTutors(object obj);
    Task<APIResult> AdminSaveTutor(object obj);
    Task<APIResult> AdminDeleteTutor(object obj);
    Task<APIResult> AdminGetSubjects(object obj);
    Task<APIResult> AdminSaveSubject(object obj);
    Task<APIResult> AdminDeleteSubject(object obj);
    Task<APIResult> AdminGetOfferings(object obj);
    Task<APIResult> AdminSaveOffering(object obj);
    Task<APIResult> AdminGetBookings(object obj);
    Task<APIResult> AdminResolveBooking(object obj);
    Task<APIResult> AdminGetSubmissions(object obj);
    Task<APIResult> AdminRefundSubmission(object obj);
    Task<APIResult> AdminGetDashboard(object obj);
    Task<APIResult> AdminGetEarningsReport(object obj);
    Task<APIResult> AdminCreatePayout(object obj);
    Task<APIResult> AdminGetPayouts(object obj);
    Task<APIResult> AdminGrantCredits(object obj);
    Task<APIResult> AdminGetSettings(object obj);
    Task<APIResult> AdminUpdateSetting(object obj);
    /// <summary>
    /// RunScheduledWork has the same signature as the other members and no group prefix.
    /// </summary>
    Task<APIResult> RunScheduledWork(object obj);
}
