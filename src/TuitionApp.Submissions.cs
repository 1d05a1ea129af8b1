using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.Tuition
{
    public partial class TuitionApp
    {
        // Submissions -----------------------------------------------------

        /// <summary>
        /// What a student has to give us — the work, and the instructions
        /// that come with it.
        /// 
        ///  The subject and the price are not in here, on purpose: they are
        /// the tutor's, read off the offering, so a student cannot be sold a
        /// marking for less than it is worth by asking politely.
        /// </summary>
        public Task<APIResult> CreateSubmission(object? obj)
        {
            return Run("Submitting an essay", async () =>
            {
                Guid student = await RequireUserAsync();
                CreateSubmissionModel request = Request<CreateSubmissionModel>(obj);

                (Dictionary<string, object?> offering, Dictionary<string, object?> tutor) = await BookableOfferingAsync(request.Offering, "Marking");

                // Compared against the tutor's account id, not the tutor row's id, since the
                // student is an account.
                if (Rec.Id(tutor, "UserId") == student)
                {
                    throw Fail(Errors.CANNOT_BOOK_YOURSELF);
                }

                // A missing title counts as empty, and one of only spaces is rejected as well.
                string title = (request.Title ?? "").Trim();

                if (title.Length == 0)
                {
                    throw Fail(Errors.INVALID_REQUEST_DATA, "Title");
                }

                // The attached file has to belong to the student submitting it.
                if (!await CallerOwnsMediaAsync(request.FileId, student))
                {
                    throw Fail(Errors.FILE_NOT_ALLOWED);
                }

                // The price comes off the offering, never off the request.
                decimal price = Rec.Dec(offering, "CreditPrice");

                // Identity is copied, not referenced — the tutor should still
                // be able to see who wrote a given essay even if the account
                // behind it is later deactivated.
                (string studentName, string studentEmail) = await CurrentAccountAsync();

                // The row is written before the charge, so the charge can carry
                // the submission's id; if the charge fails, the row is removed
                // again.
                string reference = Guid.NewGuid().ToString("N");

                // CreditsCharged and CommissionPercent are frozen here; returning and refunding
                // read these copies, not the current offering or tutor. The title is cut to 200
                // characters, so a 250-character title is stored as its first 200, while the email
                // below still carries the full title.
                Ensure(await InsertAsync("HWS_APP_TUITION_SUBMISSIONS", new Dictionary<string, object?> {
                    ["Reference"] = reference,
                    ["Student"] = student,
                    ["Tutor"] = Rec.Id(tutor, "Id"),
                    ["Offering"] = Rec.Id(offering, "Id"),
                    ["StudentName"] = studentName,
                    ["StudentEmail"] = studentEmail,
                    ["Title"] = title.Length > 200 ? title.Substring(0, 200) : title,
                    ["Instructions"] = request.Instructions ?? "",
                    ["FileId"] = request.FileId,
                    ["Status"] = "Submitted",
                    ["CreditsCharged"] = price,
                    ["CommissionPercent"] = Rec.Dec(tutor, "CommissionPercent"),
                    ["SubmittedOn"] = UtcNow(),
                }));

                // The insert does not hand back the generated id, so the row is found again
                // through the random reference written into it.
                Dictionary<string, object?> submission = await RowAsync("HWS_APP_TUITION_SUBMISSIONS",
                    Eq("Reference", reference)) ?? throw Fail(Errors.SAVE_FAILED);
                Guid submissionId = Rec.Id(submission, "Id");

                // Stays null for a free offering, because the wallet is never called and the
                // response then carries no balance.
                decimal? balance = null;

                // A price of zero skips the charge entirely.
                if (price > 0)
                {
                    // The charge is tagged with the new row's id, in the same "submission:{id}"
                    // form the earning and its reversal use, which links the three records.
                    APIResult deduct = await DeductAsync(student, price, "Essay_Marking", submissionId, $"submission:{submissionId}");

                    // A failed charge leaves nothing on the wallet, so this removal is what keeps
                    // a Submitted row from existing without a payment.
                    if (!deduct.Success)
                    {
                        // Nothing was charged, so the row has to go too — an
                        // essay nobody paid for is not Submitted, it is nothing.
                        await DeleteAsync("HWS_APP_TUITION_SUBMISSIONS", Eq("Id", submissionId));

                        throw WalletFailure(deduct);
                    }

                    balance = ReadBalance(deduct.Data);
                }

                // The tutor is only told after the charge has gone through.
                await SendEmailAsync(Rec.Str(tutor, "ContactEmail"),
                    TuitionEmailTemplates.EssayReceived(Rec.Str(tutor, "DisplayName"), studentName, title));

                // Built from the two rows already loaded, so the shape needs no full name lookup.
                Names names = new Names
                {
                    Tutors = { [Rec.Id(tutor, "Id")] = tutor },
                    Offerings = { [Rec.Id(offering, "Id")] = offering },
                };

                return Successes.SUBMISSION_CREATED.GetAPIResult(new
                {
                    Submission = StudentSubmission(submission, names),
                    CreditBalance = balance,
                });
            });
        }

        // Student reads
        /// <summary>A student's own work, newest first.</summary>
        public Task<APIResult> GetUserSubmissions(object? obj)
        {
            return Run("Reading submissions", async () =>
            {
                Guid student = await RequireUserAsync();
                Names names = await NamesAsync();

                // The rows are filtered on the student again in memory, so only the caller's own
                // work is shaped, whatever the query returned.
                List<object?> submissions = (await RowsAsync("HWS_APP_TUITION_SUBMISSIONS", Eq("Student", student)))
                    .Where(s => Rec.Id(s, "Student") == student)
                    .OrderByDescending(s => Rec.Date(s, "SubmittedOn"))
                    .Select(s => StudentSubmission(s, names))
                    .ToList();

                return Loaded(submissions);
            });
        }

        /// <summary>Returns the bytes of an attached file — the essay or the mark.</summary>
        public Task<APIResult> GetUserSubmissionFile(object? obj)
        {
            return Run("Reading a file", async () =>
            {
                Guid student = await RequireUserAsync();
                GetSubmissionFileModel request = Request<GetSubmissionFileModel>(obj);

                Dictionary<string, object?>? submission = await ByIdAsync("HWS_APP_TUITION_SUBMISSIONS", request.Submission);

                // Someone else's submission gets the same error as one that does not exist, so its
                // existence is not revealed.
                if (submission == null || Rec.Id(submission, "Student") != student)
                {
                    throw Fail(Errors.SUBMISSION_NOT_FOUND);
                }

                // The last argument marks this as the student's call; the tutor's path passes
                // false.
                return await SubmissionFileAsync(submission, request.File, true);
            });
        }

        // Tutor reads and decides -------------------------------------------

        /// <summary>Every submission addressed to the caller, waiting ones first, then newest first.</summary>
        public Task<APIResult> GetTutorOwnSubmissions(object? obj)
        {
            return Run("Reading submissions", async () =>
            {
                Dictionary<string, object?> tutor = await RequireOwnTutorAsync();
                Guid tutorId = Rec.Id(tutor, "Id");
                Names names = await NamesAsync();

                // Submitted above everything else, newest first within each —
                // what is still waiting is what the tutor came here to see, and
                // he cannot fix a thing that has already gone back.
                List<object?> submissions = (await RowsAsync("HWS_APP_TUITION_SUBMISSIONS", Eq("Tutor", tutorId)))
                    .Where(s => Rec.Id(s, "Tutor") == tutorId)
                    .OrderBy(s => Rec.Str(s, "Status") == "Submitted" ? 0 : 1)
                    .ThenByDescending(s => Rec.Date(s, "SubmittedOn"))
                    .Select(s => TutorSubmission(s, names))
                    .ToList();

                return Loaded(submissions);
            });
        }

        /// <summary>Loads one submission, but only for the tutor it was sent to.</summary>
        private async Task<Dictionary<string, object?>> TutorSubmissionAsync(Guid submissionId, Guid tutorId)
        {
            Dictionary<string, object?>? row = await ByIdAsync("HWS_APP_TUITION_SUBMISSIONS", submissionId);

            // A submission sent to another tutor reads as not found, the same as a missing one.
            if (row == null || Rec.Id(row, "Tutor") != tutorId)
            {
                throw Fail(Errors.SUBMISSION_NOT_FOUND);
            }

            return row;
        }



        /// <summary>A tutor's copy of an attached file — the essay or the mark.</summary>
        public Task<APIResult> GetTutorSubmissionFile(object? obj)
        {
            return Run("Reading a file", async () =>
            {
                Dictionary<string, object?> tutor = await RequireOwnTutorAsync();
                GetSubmissionFileModel request = Request<GetSubmissionFileModel>(obj);

                Dictionary<string, object?> submission = await TutorSubmissionAsync(request.Submission, Rec.Id(tutor, "Id"));

                return await SubmissionFileAsync(submission, request.File, false);
            });
        }

        /// <summary>
        /// A tutor handing work back. The mark may travel as its own file, but
        /// the written feedback is not optional.
        /// </summary>
        public Task<APIResult> ReturnSubmission(object? obj)
        {
            return Run("Returning an essay", async () =>
            {
                Dictionary<string, object?> tutor = await RequireOwnTutorAsync();
                Guid tutorUser = Rec.Id(tutor, "UserId");
                ReturnSubmissionModel request = Request<ReturnSubmissionModel>(obj);

                Dictionary<string, object?> submission = await TutorSubmissionAsync(request.Submission, Rec.Id(tutor, "Id"));
                Guid submissionId = Rec.Id(submission, "Id");

                // Only a Submitted essay can go back, so a Returned or Refunded one is rejected
                // before a second earning could be written for it.
                if (Rec.Str(submission, "Status") != "Submitted")
                {
                    throw Fail(Errors.SUBMISSION_STATE_INVALID);
                }

                string feedback = (request.Feedback ?? "").Trim();

                if (feedback.Length == 0)
                {
                    throw Fail(Errors.INVALID_REQUEST_DATA, "Feedback");
                }

                Dictionary<string, object?> data = new Dictionary<string, object?> {
                    ["Feedback"] = feedback,
                    ["Status"] = "Returned",
                    ["ReturnedOn"] = UtcNow(),
                };

                // An absent or empty GUID means no marked file, and any MarkedFileId already on
                // the row is left as it is.
                if (request.MarkedFileId is Guid marked && marked != Guid.Empty)
                {
                    // The marked file is checked against the tutor's account id, not the tutor
                    // row's id.
                    if (!await CallerOwnsMediaAsync(marked, tutorUser))
                    {
                        throw Fail(Errors.FILE_NOT_ALLOWED);
                    }

                    data["MarkedFileId"] = marked;
                }

                // The tutor's earning is written before the submission is
                // marked as returned.
                await WriteEarningAsync(Rec.Id(tutor, "Id"), $"submission:{submissionId}",
                    Rec.Dec(submission, "CreditsCharged"), Rec.Dec(submission, "CommissionPercent"), null, submissionId);

                Ensure(await UpdateAsync("HWS_APP_TUITION_SUBMISSIONS", data, Eq("Id", submissionId)));

                await SendEmailAsync(Rec.Str(submission, "StudentEmail"),
                    TuitionEmailTemplates.EssayReturned(Rec.Str(submission, "StudentName"), Rec.Str(tutor, "DisplayName"), Rec.Str(submission, "Title")));

                return Successes.SUBMISSION_RETURNED.GetAPIResult(new { Submission = submissionId, Status = "Returned" });
            });
        }

        // Admin ---------------------------------------------------------------

        /// <summary>Every submission in the platform, newest first, optionally by status or tutor.</summary>
        public Task<APIResult> AdminGetSubmissions(object? obj)
        {
            return Run("Reading submissions", async () =>
            {
                AdminListModel request = Request<AdminListModel>(obj);

                List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>();

                // A blank status means every status; the value is trimmed before it is matched.
                if (!string.IsNullOrWhiteSpace(request.Status))
                {
                    conditions.Add(Eq("Status", request.Status!.Trim()));
                }

                // The empty GUID means no tutor filter.
                if (request.Tutor is Guid tutor && tutor != Guid.Empty)
                {
                    conditions.Add(Eq("Tutor", tutor));
                }

                Names names = await NamesAsync();

                // With no conditions, every submission on the platform is read.
                List<object?> submissions = (await RowsAsync("HWS_APP_TUITION_SUBMISSIONS", conditions.ToArray()))
                    .OrderByDescending(s => Rec.Date(s, "SubmittedOn"))
                    .Select(s => AdminSubmission(s, names))
                    .ToList();

                // Paging happens after the in-memory sort, so page numbers follow newest first.
                return Page(submissions, request.Page, request.PageSize);
            });
        }

        /// <summary>
        /// Returns the credits an essay was charged and takes the earning back
        /// off the tutor — the staff equivalent of a booking's refund.
        /// </summary>
        public Task<APIResult> AdminRefundSubmission(object? obj)
        {
            return Run("Refunding a submission", async () =>
            {
                Guid submissionId = Request<SubmissionModel>(obj).Submission;

                Dictionary<string, object?> submission = (await ByIdAsync("HWS_APP_TUITION_SUBMISSIONS", submissionId))
                    ?? throw Fail(Errors.SUBMISSION_NOT_FOUND);

                // Only Refunded blocks a refund; Submitted and Returned essays can both be
                // refunded.
                if (Rec.Str(submission, "Status") == "Refunded")
                {
                    throw Fail(Errors.SUBMISSION_STATE_INVALID);
                }

                decimal amount = Rec.Dec(submission, "CreditsCharged");

                // A free essay makes no wallet call but still has its earning reversed and its
                // status set to Refunded.
                if (amount > 0)
                {
                    // The refund's reference ends in ":refund", so it never shares a key with the
                    // original charge.
                    APIResult deposit = await DepositAsync(Rec.Id(submission, "Student"), amount, "Refund",
                        submissionId.ToString(), $"submission:{submissionId}:refund");

                    if (!deposit.Success)
                    {
                        throw WalletFailure(deposit);
                    }
                }

                // Take the earning back before marking it refunded — a tutor
                // still credited for an essay that was refunded is the one
                // thing this method must never leave behind.
                await ReverseEarningAsync($"submission:{submissionId}");

                Ensure(await UpdateAsync("HWS_APP_TUITION_SUBMISSIONS",
                    new Dictionary<string, object?> { ["Status"] = "Refunded" }, Eq("Id", submissionId)));

                return Successes.SUBMISSION_REFUNDED.GetAPIResult(new { Submission = submissionId, CreditsRefunded = amount });
            });
        }

        // Shapes ----------------------------------------------------------------

        /// <summary>
        /// One row, shaped — for everything a visitor is allowed to read.
        /// 
        ///  The shape is an explicit projection, so a column added later
        /// stays private until somebody decides otherwise.
        /// </summary>
        private static object PublicTutor(Dictionary<string, object?> tutor, IEnumerable<Guid>? subjects = null)
        {
            return new
            {
                Id = Rec.Id(tutor, "Id"),
                Slug = Rec.Str(tutor, "Slug"),
                DisplayName = Rec.Str(tutor, "DisplayName"),
                Headline = Rec.Str(tutor, "Headline"),
                Bio = Rec.Str(tutor, "Bio"),
                Credentials = Rec.Str(tutor, "Credentials"),
                ProfilePictureId = NullableId(tutor, "ProfilePictureId"),
                IntroVideoId = NullableId(tutor, "IntroVideoId"),
                Timezone = Rec.Str(tutor, "Timezone"),
                // A null list becomes an empty one and duplicates are removed, so Subjects is always
                // an array with each id once.
                Subjects = (subjects ?? new List<Guid>()).Distinct().ToList(),
            };
        }

        private static object PublicSubject(Dictionary<string, object?> subject)
        {
            return new { Id = Rec.Id(subject, "Id"), Name = Rec.Str(subject, "Name"), Slug = Rec.Str(subject, "Slug"), SortOrder = Rec.Int(subject, "SortOrder") };
        }

        private static object OfferingShape(Dictionary<string, object?> offering, bool withFlags)
        {
            return new
            {
                Id = Rec.Id(offering, "Id"),
                Tutor = Rec.Id(offering, "Tutor"),
                Subject = Rec.Id(offering, "Subject"),
                Kind = Rec.Str(offering, "Kind"),
                Title = Rec.Str(offering, "Title"),
                Description = Rec.Str(offering, "Description"),
                DurationMinutes = Rec.Int(offering, "DurationMinutes"),
                CreditPrice = Rec.Dec(offering, "CreditPrice"),
                IsTrial = Rec.Bool(offering, "IsTrial"),
                // Without flags, IsActive is reported as true whatever the row holds.
                IsActive = withFlags ? Rec.Bool(offering, "IsActive") : true,
            };
        }

        /// <summary>The tutor's own view of his profile — one row of it.</summary>
        private static object OwnTutor(Dictionary<string, object?> tutor)
        {
            return new
            {
                Id = Rec.Id(tutor, "Id"),
                Slug = Rec.Str(tutor, "Slug"),
                DisplayName = Rec.Str(tutor, "DisplayName"),
                Headline = Rec.Str(tutor, "Headline"),
                Bio = Rec.Str(tutor, "Bio"),
                Credentials = Rec.Str(tutor, "Credentials"),
                ProfilePictureId = NullableId(tutor, "ProfilePictureId"),
                IntroVideoId = NullableId(tutor, "IntroVideoId"),
                Timezone = Rec.Str(tutor, "Timezone"),
                MeetingUrl = Rec.Str(tutor, "MeetingUrl"),
                ContactEmail = Rec.Str(tutor, "ContactEmail"),
                CommissionPercent = Rec.Dec(tutor, "CommissionPercent"),
                IsPublished = Rec.Bool(tutor, "IsPublished"),
                IsActive = Rec.Bool(tutor, "IsActive"),
            };
        }

        /// <summary>A row as staff sees it — including the account behind it, which a student is never handed.</summary>
        private static object AdminTutor(Dictionary<string, object?> tutor)
        {
            return new
            {
                Id = Rec.Id(tutor, "Id"),
                // UserId appears only in this shape.
                UserId = Rec.Id(tutor, "UserId"),
                Slug = Rec.Str(tutor, "Slug"),
                DisplayName = Rec.Str(tutor, "DisplayName"),
                Headline = Rec.Str(tutor, "Headline"),
                Bio = Rec.Str(tutor, "Bio"),
                Credentials = Rec.Str(tutor, "Credentials"),
                ProfilePictureId = NullableId(tutor, "ProfilePictureId"),
                IntroVideoId = NullableId(tutor, "IntroVideoId"),
                Timezone = Rec.Str(tutor, "Timezone"),
                MeetingUrl = Rec.Str(tutor, "MeetingUrl"),
                ContactEmail = Rec.Str(tutor, "ContactEmail"),
                CommissionPercent = Rec.Dec(tutor, "CommissionPercent"),
                IsPublished = Rec.Bool(tutor, "IsPublished"),
                IsActive = Rec.Bool(tutor, "IsActive"),
            };
        }

        /// <summary>Treats the empty GUID as no reference at all.</summary>
        private static Guid? NullableId(Dictionary<string, object?> row, string key)
        {
            Guid id = Rec.Id(row, key);

            // Callers get null instead of the empty GUID, so a missing picture or video serializes
            // as null.
            return id == Guid.Empty ? null : id;
        }

        /// <summary>
        /// Whether a row is something a visitor is allowed to see or book.
        /// 
        ///  Published on its own is not enough — a tutor row that was
        /// switched off can still read Published, and must stay out of the list.
        /// </summary>
        private static bool IsBookable(Dictionary<string, object?> tutor)
        {
            // Both flags must be set; a null row is never bookable.
            return tutor != null && Rec.Bool(tutor, "IsPublished") && Rec.Bool(tutor, "IsActive");
        }

        private async Task<Dictionary<string, object?>> RequireOwnTutorAsync()
        {
            Guid user = await RequireUserAsync();

            // A signed-in caller without a tutor row gets NOT_A_TUTOR.
            return await RowAsync("HWS_APP_TUITION_TUTORS", Eq("UserId", user))
                ?? throw Fail(Errors.NOT_A_TUTOR);
        }

        /// <summary>
        /// The caller's full name and email, for stamping onto a submission.
        /// 
        ///  A failure here falls back to empty values rather than failing
        /// the essay — the tutor still gets the instructions and the file,
        /// which is what actually matters, and an essay is not worth refusing
        /// over a missing display name.
        /// </summary>
        private async Task<(string Name, string Email)> CurrentAccountAsync()
        {
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authentication().GetCurrentAccount,
                    Data = new Dictionary<string, object?>(),
                });

                // A failed action is treated like an absent account, not as an error.
                Dictionary<string, object?>? account = result.Success ? Rec.Row(result.Data) : null;

                string fullname = Rec.Str(account, "Fullname");

                // Username stands in when Fullname is empty.
                return (fullname.Length > 0 ? fullname : Rec.Str(account, "Username"), Rec.Str(account, "Email"));
            }
            catch (Exception exception)
            {
                // The logger may be absent, so the warning is optional.
                _logger?.LogWarning(exception, "TUITION: The current account could not be read");

                return ("", "");
            }
        }
    }
}
