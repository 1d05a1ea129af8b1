/*
 * Builds the admin dashboard from whole collections of stored rows, read as loosely typed
 * dictionaries and interpreted through the Rec readers. The synchronous wrappers block on the
 * async reads, so each read finishes before the next starts. The rows are then filtered in memory
 * into a period reaching back a number of days from now. The result is counted and summed into
 * totals, a per-day series and a per-tutor breakdown, with tutor names looked up by id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Dorravel.Workspace.App.Tuition.Models;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;

namespace Dorravel.Workspace.App.Tuition;

public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
{
	#region Lookups

	/// <summary>
	/// Both maps are keyed by each row's Id. ToDictionary throws on a repeated key, and that
	/// includes two rows whose Id is missing or unparsable, since both read as Guid.Empty.
	/// </summary>
	private async Task<Names> NamesAsync() => new Names
	{
		Tutors = (await RowsAsync("HWS_APP_TUITION_TUTORS")).ToDictionary(t => Rec.Id(t)),
		Offerings = (await RowsAsync("HWS_APP_TUITION_OFFERINGS")).ToDictionary(o => Rec.Id(o))
	};
	/// <summary>Synchronous reads for the dashboard overload below.</summary>
	private List<Dictionary<string, object?>> Rows(string collection) => RowsAsync(collection).GetAwaiter().GetResult();

	/// <summary>
	/// Settings values are boxed to object so the Rec readers can parse them. Each call reads the
	/// settings again, and the dashboard calls it twice.
	/// </summary>
	private Dictionary<string, object?> Settings() => SettingsAsync().GetAwaiter().GetResult().ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
	#endregion

	#region Dashboards

	public object? AdminGetDashboard(Dictionary<string, object?> data, HttpContext httpContext, ClaimsPrincipal? claims, ILogger? logger)
	{
		var model = Request<DashboardModel>(data);
		// A missing, zero or negative Days falls back to 30.
		var days = model.Days is > 0 ? model.Days.Value : 30;
		var from = DateTime.UtcNow.AddDays(-days);
		var now = DateTime.UtcNow;
		var bookings = Rows("HWS_APP_TUITION_BOOKINGS");
		var earnings = Rows("HWS_APP_TUITION_TUTOR_EARNINGS");
		var submissions = Rows("HWS_APP_TUITION_SUBMISSIONS");
		var tutors = Rows("HWS_APP_TUITION_TUTORS");
		var lessonStatuses = new[] { "Completed", "CompletedByOverride" };
		var cancelStatuses = new[] { "CancelledByStudent", "CancelledByTutor" };
		// Only a lower bound is applied, so rows dated after now, such as future bookings, still
		// fall in the period. A row with no date never does.
		bool InPeriod(DateTime? d) => d is not null && d >= from;
		var periodEarnings = earnings.Where(e => InPeriod(Rec.Date(e, "EarnedOn"))).ToList();
		var periodLessons = bookings.Where(b => InPeriod(Rec.Date(b, "StartUtc"))).ToList();
		// Int rounds the setting, so a missing, unparsable or non-positive value gives the default
		// of 3 days, and so does a value like 0.4.
		var turnaroundDays = Rec.Int(Settings(), "SUBMISSION_TURNAROUND_DAYS"); if (turnaroundDays <= 0) turnaroundDays = 3;
		bool CancelledInPeriod(Dictionary<string, object?> b) => InPeriod(Rec.Date(b, "CancelledOn")) && (Rec.Str(b, "Status") == "CancelledByStudent" || Rec.Str(b, "Status") == "CancelledByTutor");
		bool Upcoming(Dictionary<string, object?> b) => Rec.Str(b, "Status") == "Confirmed" && Rec.Date(b, "StartUtc") > now;
		// A submission without SubmittedOn has no deadline, and comparing null with now is false,
		// so Overdue never counts it.
		DateTime? Deadline(Dictionary<string, object?> s) { var d = Rec.Date(s, "SubmittedOn"); return d?.AddDays(turnaroundDays); }
		bool Overdue(Dictionary<string, object?> s) => Rec.Str(s, "Status") == "Submitted" && Deadline(s) < now;

		var names = NamesAsync().GetAwaiter().GetResult();
		// In TopTutors, earnings rows are grouped by their Tutor id. A row with no Submission id
		// counts as a lesson and any other counts as an essay.
		return new Dictionary<string, object?>
		{
			["Period"] = new Dictionary<string, object?> { ["From"] = from, ["To"] = now, ["Days"] = days },
			["TutorsTotal"] = tutors.Count,
			["TutorsPending"] = tutors.Count(t => Rec.Str(t, "Status") == "PendingApproval"),
			["TutorsLive"] = tutors.Count(t => Rec.Str(t, "Status") == "Approved" && Rec.Bool(t, "IsActive") && Rec.Bool(t, "IsPublished")),
			["LessonsInPeriod"] = periodLessons.Count(b => lessonStatuses.Contains(Rec.Str(b, "Status"))),
			["WithdrawalsInPeriod"] = periodLessons.Count(b => cancelStatuses.Contains(Rec.Str(b, "Status"))),
			["DisputesOpen"] = bookings.Count(CancelledInPeriod),
			["UpcomingLessons"] = bookings.Count(Upcoming),
			["AssignmentsAwaitingMarking"] = submissions.Count(s => Rec.Str(s, "Status") == "Submitted"),
			["AssignmentsOverdue"] = submissions.Count(Overdue),
			["GbpToCreditRate"] = Rec.Dec(Settings(), "GBP_TO_CREDIT_RATE"),
			["GrossGbp"] = SumColumn(periodEarnings, "GrossGbp"),
			["CommissionGbp"] = SumColumn(periodEarnings, "CommissionGbp"),
			["NetGbp"] = SumColumn(periodEarnings, "NetGbp"),
			["CreditsGranted"] = SumColumn(periodEarnings, "CreditsGranted"),
			["DailyStatus"] = Enumerable.Range(0, days + 1).Select(i =>
			{
				// With the default 30 days this yields 31 entries, running from the period start
				// up to now. Each window begins at the period start's time of day rather than at
				// midnight and is labelled by its start date.
				var day = from.AddDays(i);
				bool sameDay(DateTime? value) => value is not null && value.Value >= day && value.Value < day.AddDays(1);
				// Each window covers 24 hours from day, inclusive at the start and exclusive at
				// the end, so a timestamp falls into at most one window.
				var earned = periodEarnings.Where(e => sameDay(Rec.Date(e, "EarnedOn"))).ToList();
				return new
				{
					Date = day.ToString("yyyy-MM-dd"),
					Lessons = CountHeldLessons(periodLessons.Where(b => sameDay(Rec.Date(b, "StartUtc")))),
					Essays = submissions.Count(s => sameDay(Rec.Date(s, "SubmittedOn"))),
					GrossGbp = SumColumn(earned, "GrossGbp"),
					CommissionGbp = SumColumn(earned, "CommissionGbp")
				};
			}),
			["TopTutors"] = periodEarnings.GroupBy(e => Rec.Id(e, "Tutor")).Select(g => new
			{
				Tutor = g.Key,
				TutorName = names.Tutor(g.Key),
				Lessons = g.Count(e => Rec.Id(e, "Submission") == Guid.Empty),
				Essays = g.Count(e => Rec.Id(e, "Submission") != Guid.Empty),
				GrossGbp = SumColumn(g, "GrossGbp"),
				NetGbp = SumColumn(g, "NetGbp")
			})
		};
	}

	#endregion
}
