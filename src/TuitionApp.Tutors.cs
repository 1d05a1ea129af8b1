/*
 * Serves tutor and subject data to three audiences: learners browsing the catalogue, a tutor
 * managing their own profile and offerings, and an admin managing tutor records. Each public
 * method passes a label and an async body to Run, reads its input through Request<T>, works on
 * rows as string-keyed dictionaries, and either returns Loaded, Page or a Successes result or
 * throws Fail with an Errors code. The public reads join offerings to active subjects in memory to
 * decide which subjects a tutor shows. ProfileData holds the profile rules that both the tutor's
 * own save and the admin save apply, and SaveOfferingAsync holds the offering rules. The
 * tutor-side methods resolve the tutor through RequireOwnTutorAsync, so no tutor id is taken from
 * the request.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Models;

namespace Dorravel.Workspace.App.Tuition
{
    // The public face.
    public partial class TuitionApp
    {
        /// <summary>
        /// Tutors a learner may book with: published, and active in their own right.
        /// </summary>
        public Task<APIResult> GetPublishedTutors(object obj)
        {
            return Run("Reading tutors", async () =>
            {
                GetPublishedTutorsModel request = Request<GetPublishedTutorsModel>(obj);

                // The query narrows the rows to published and active tutors. IsBookable then
                // applies its own check to each remaining row, the same check the slug lookup
                // uses.
                List<Dictionary<string, object>> tutors = (await RowsAsync(
                    TuitionCollections.Tutors,
                    Eq(nameof(TuitionTutorDataModel.IsPublished), true),
                    Eq(nameof(TuitionTutorDataModel.IsActive), true)))
                        .Where(IsBookable)
                        .ToList();

                // Active subject ids go into a set so that each offering below costs one lookup to
                // test.
                HashSet<Guid> activeSubjects = (await RowsAsync(
                    TuitionCollections.Subjects,
                    Eq(nameof(TuitionSubject.IsActive), true)))
                        .Select(s => s.Id(nameof(TuitionSubject.Id)))
                        .ToHashSet();

                // Maps each tutor id to the subjects of their active offerings, keeping only
                // offerings whose subject is active. Two offerings in one subject give that
                // subject id twice. A tutor with no entry gets an empty sequence from the lookup
                // rather than an error, so the indexing below is safe for every tutor.
                ILookup<Guid, Guid> subjectsByTutor = (await RowsAsync(
                    TuitionCollections.Offerings,
                    Eq(nameof(TuitionOfferingDataModel.IsActive), true)))
                        .Where(o => activeSubjects.Contains(o.Id(nameof(TuitionOfferingDataModel.Subject))))
                        .ToLookup(
                            o => o.Id(nameof(TuitionOfferingDataModel.Tutor)),
                            o => o.Id(nameof(TuitionOfferingDataModel.Subject)));

                // A null or blank subject means no filter, and every bookable tutor is listed.
                string subject = (request.Subject ?? "").Trim();

                if (subject.Length > 0)
                {
                    // Either a subject id or a subject slug.
                    Dictionary<string, object> match = Guid.TryParse(subject, out Guid subjectId)
                        ? await ByIdAsync(TuitionCollections.Subjects, subjectId)
                        : await RowAsync(
                            TuitionCollections.Subjects,
                            Eq(nameof(TuitionSubject.Slug), subject.ToLowerInvariant()));

                    // A subject that is missing or inactive collapses to Guid.Empty instead of
                    // failing.
                    Guid id = match != null && match.Bool(nameof(TuitionSubject.IsActive))
                        ? match.Id(nameof(TuitionSubject.Id))
                        : Guid.Empty;

                    // With Guid.Empty every tutor is dropped, so an unknown or inactive subject
                    // gives an empty page, not the unfiltered list. For example, "Maths " is
                    // trimmed and lowercased to "maths", which resolves to subject X, and only
                    // tutors whose lookup entry contains X are kept.
                    tutors = tutors.Where(t => id != Guid.Empty && subjectsByTutor[t.Id(nameof(TuitionTutorDataModel.Id))].Contains(id)).ToList();
                }

                // Sorting by display name, ignoring case, comes before paging so that page
                // boundaries follow a fixed order. Each tutor is shaped with the subject ids the
                // lookup holds for them.
                return Page(
                    tutors.OrderBy(t => t.Str(nameof(TuitionTutorDataModel.DisplayName)), StringComparer.OrdinalIgnoreCase)
                          .Select(t => PublicTutor(t, subjectsByTutor[t.Id(nameof(TuitionTutorDataModel.Id))]))
                          .ToList(),
                    request.Page,
                    request.PageSize);
            });
        }

        public Task<APIResult> GetPublishedTutorBySlug(object obj)
        {
            return Run("Reading a tutor", async () =>
            {
                SlugModel request = Request<SlugModel>(obj);
                // The slug is lowercased because the admin save stores slugs lowercased, so
                // "Jane-Doe" finds "jane-doe".
                string slug = (request.Slug ?? "").Trim().ToLowerInvariant();

                // A blank slug skips the query and leaves tutor null, which then meets the same
                // not-found path as the other cases.
                Dictionary<string, object> tutor = slug.Length > 0
                    ? await RowAsync(
                        TuitionCollections.Tutors,
                        Eq(nameof(TuitionTutorDataModel.Slug), slug))
                    : null;

                if (!IsBookable(tutor))
                {
                    // One shape whether the slug is unknown, the tutor is unpublished or
                    // the tutor is switched off.
                    throw Fail(Errors.TUTOR_NOT_FOUND);
                }

                // This is the same active-subject filter the listing uses, so the profile and the
                // list agree on which offerings count.
                HashSet<Guid> activeSubjects = (await RowsAsync(
                    TuitionCollections.Subjects,
                    Eq(nameof(TuitionSubject.IsActive), true)))
                        .Select(s => s.Id(nameof(TuitionSubject.Id)))
                        .ToHashSet();

                // Only this tutor's active offerings in active subjects are kept. They are ordered
                // by kind and then by price from cheapest, so lessons come before marking and the
                // cheapest of each kind comes first.
                List<Dictionary<string, object>> offerings = (await RowsAsync(
                    TuitionCollections.Offerings,
                    Eq(nameof(TuitionOfferingDataModel.Tutor), tutor.Id(nameof(TuitionTutorDataModel.Id))),
                    Eq(nameof(TuitionOfferingDataModel.IsActive), true)))
                        .Where(o => activeSubjects.Contains(o.Id(nameof(TuitionOfferingDataModel.Subject))))
                        .OrderBy(o => o.Str(nameof(TuitionOfferingDataModel.Kind)))
                        .ThenBy(o => o.Dec(nameof(TuitionOfferingDataModel.CreditPrice)))
                        .ToList();

                // The tutor's subjects are taken from the offerings kept above, so a subject shows
                // only while the tutor offers something active in it. The three settings are read
                // on every request, one after another.
                return Loaded(new
                {
                    Tutor = PublicTutor(tutor, offerings.Select(o => o.Id(nameof(TuitionOfferingDataModel.Subject)))),
                    Offerings = offerings.Select(o => OfferingShape(o, false)).ToList(),
                    SlotMinutes = await SettingIntAsync("SlotMinutes"),
                    MarkingTurnaroundDays = await SettingIntAsync("MarkingTurnaroundDays"),
                    FreeCancellationHours = await SettingIntAsync("FreeCancellationHours")
                });
            });
        }

        /// <summary>
        /// The whole active catalogue of subjects, by sort order, then by name.
        /// </summary>
        public Task<APIResult> GetPublishedSubjects(object obj)
        {
            return Run("Reading subjects", async () =>
            {
                // The query already filters on IsActive. The in-memory check repeats it on each
                // returned row before the rows are sorted by SortOrder and then by name, ignoring
                // case.
                return Loaded(
                    (await RowsAsync(TuitionCollections.Subjects,
                            Eq(nameof(TuitionSubject.IsActive), true)))
                        .Where(s => s.Bool(nameof(TuitionSubject.IsActive)))
                        .OrderBy(s => s.Int(nameof(TuitionSubject.SortOrder)))
                        .ThenBy(s => s.Str(nameof(TuitionSubject.Name)), StringComparer.OrdinalIgnoreCase)
                        .Select(PublicSubject)
                        .ToList());
            });
        }
    }

    public partial class TuitionApp
    {
        public Task<APIResult> GetTutorOwnProfile(object obj)
        {
            return Run("Reading the tutor profile", async () =>
            {
                // Everything below works on the record this call returns, never on an id from the
                // request.
                Dictionary<string, object> tutor = await RequireOwnTutorAsync();

                // When no contact email is stored, the account's email is written to the record.
                // If the account has no email either, the field stays empty.
                if (tutor.Str(nameof(TuitionTutorDataModel.ContactEmail)).Length == 0)
                {
                    (_, string email) = await CurrentAccountAsync();

                    if (email.Length > 0)
                    {
                        // Falls back to the account's own address and keeps it.
                        await UpdateAsync(TuitionCollections.Tutors,
                            new() { [nameof(TuitionTutorDataModel.ContactEmail)] = email },
                            Eq(nameof(TuitionTutorDataModel.Id), tutor.Id(nameof(TuitionTutorDataModel.Id))));

                        // The in-memory copy is updated as well, so the response shows the saved
                        // value without a second read.
                        tutor[nameof(TuitionTutorDataModel.ContactEmail)] = email;
                    }
                }

                return Loaded(OwnTutor(tutor));
            });
        }

        public Task<APIResult> UpdateTutorOwnProfile(object obj)
        {
            return Run("Updating the tutor profile", async () =>
            {
                // The tutor is resolved before the request is validated. The update is scoped to
                // that tutor's id, so the caller can change only their own record.
                Dictionary<string, object> tutor = await RequireOwnTutorAsync();

                // UserId and the slug are not settable from here.
                Ensure(await UpdateAsync(
                    TuitionCollections.Tutors,
                    ProfileData(Request<TutorProfileModel>(obj)),
                    Eq(nameof(TuitionTutorDataModel.Id), tutor.Id(nameof(TuitionTutorDataModel.Id)))));

                // The record is read again after the save, so the response shows what was stored
                // rather than what was sent.
                return Successes.SAVED.GetAPIResult(OwnTutor(await ByIdAsync(
                    TuitionCollections.Tutors, tutor.Id(nameof(TuitionTutorDataModel.Id)))));
            });
        }

        /// <summary>
        /// Validation shared by the tutor's own save and the admin's save.
        /// </summary>
        private static Dictionary<string, object?> ProfileData(TutorProfileModel request)
        {
            // Display name is the only required text field. It is checked after trimming, so
            // all-whitespace is rejected.
            string displayName = (request.DisplayName ?? "").Trim();

            if (displayName.Length == 0)
            {
                throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.DisplayName));
            }

            string timezone = (request.Timezone ?? "").Trim();

            // The timezone must resolve through SlotCalculator.FindTimeZone. The error carries the
            // rejected value.
            if (SlotCalculator.FindTimeZone(timezone) == null)
            {
                throw Fail(Errors.TIMEZONE_INVALID, timezone);
            }

            string meetingUrl = (request.MeetingUrl ?? "").Trim();

            if (meetingUrl.Length > 0
                && (!Uri.TryCreate(meetingUrl, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps))
            {
                throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.MeetingUrl));
            }

            string contactEmail = (request.ContactEmail ?? "").Trim();

            // Not a full address grammar check; just enough to keep an obviously
            // malformed value out.
            if (contactEmail.Length > 0
                && (!contactEmail.Contains('@') || contactEmail.Any(char.IsWhiteSpace)))
            {
                throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.ContactEmail));
            }

            // Every text field is written on each save, so a field left out of the request is
            // stored as empty. Headline is trimmed, while Bio and Credentials are kept as sent
            // apart from null becoming empty.
            Dictionary<string, object?> data = new()
            {
                [nameof(TuitionTutorDataModel.DisplayName)] = displayName,
                [nameof(TuitionTutorDataModel.Headline)] = (request.Headline ?? "").Trim(),
                [nameof(TuitionTutorDataModel.Bio)] = request.Bio ?? "",
                [nameof(TuitionTutorDataModel.Credentials)] = request.Credentials ?? "",
                [nameof(TuitionTutorDataModel.Timezone)] = timezone,
                [nameof(TuitionTutorDataModel.MeetingUrl)] = meetingUrl,
                [nameof(TuitionTutorDataModel.ContactEmail)] = contactEmail
            };

            // Picture and video ids are added only when they are non-empty, so leaving them null
            // or Guid.Empty keeps the stored ids unchanged.
            if (request.ProfilePictureId is Guid picture && picture != Guid.Empty)
            {
                data[nameof(TuitionTutorDataModel.ProfilePictureId)] = picture;
            }

            if (request.IntroVideoId is Guid video && video != Guid.Empty)
            {
                data[nameof(TuitionTutorDataModel.IntroVideoId)] = video;
            }

            return data;
        }
    }

    public partial class TuitionApp
    {
        /// <summary>All of the tutor's offerings, inactive ones included.</summary>
        public Task<APIResult> GetTutorOwnOfferings(object obj)
        {
            return Run("Reading offerings", async () =>
            {
                Dictionary<string, object> tutor = await RequireOwnTutorAsync();

                // Filtered on tutor only, so inactive offerings and offerings in inactive subjects
                // are listed here even though the public reads hide them.
                return Loaded(
                    (await RowsAsync(TuitionCollections.Offerings,
                            Eq(nameof(TuitionOfferingDataModel.Tutor), tutor.Id(nameof(TuitionTutorDataModel.Id)))))
                        .OrderBy(o => o.Str(nameof(TuitionOfferingDataModel.Title)), StringComparer.OrdinalIgnoreCase)
                        .Select(o => OfferingShape(o, true))
                        .ToList());
            });
        }

        public Task<APIResult> SaveTutorOwnOffering(object obj)
        {
            return Run("Saving an offering", async () =>
            {
                Dictionary<string, object> tutor = await RequireOwnTutorAsync();
                SaveOfferingModel request = Request<SaveOfferingModel>(obj);

                // ownOnly is true, so an offering id that belongs to another tutor is reported as
                // not found rather than overwritten.
                return await SaveOfferingAsync(request, tutor.Id(nameof(TuitionTutorDataModel.Id)), ownOnly: true);
            });
        }

        private async Task<APIResult> SaveOfferingAsync(SaveOfferingModel request, Guid tutorId, bool ownOnly)
        {
            // Kind is matched exactly and case-sensitively. Any other value, such as "lesson",
            // becomes empty and is rejected below.
            string kind = request.Kind == "Marking"
                ? "Marking"
                : request.Kind == "Lesson" ? "Lesson" : "";

            string title = (request.Title ?? "").Trim();

            if (kind.Length == 0 || title.Length == 0)
            {
                // When both Kind and Title are invalid, the error names Kind.
                throw Fail(Errors.INVALID_REQUEST_DATA, kind.Length == 0 ? nameof(request.Kind) : nameof(request.Title));
            }

            // The price must lie between 0 and 100000 inclusive, so free offerings are allowed.
            if (request.CreditPrice < 0 || request.CreditPrice > 100000m)
            {
                throw Fail(Errors.AMOUNT_INVALID, nameof(request.CreditPrice));
            }

            // Marking stores a duration of 0 whatever DurationMinutes the request carries.
            int duration = 0;

            if (kind == "Lesson")
            {
                // The limit is 8 hours, counted in whole slots. With 30-minute slots, 90 and 480
                // pass, while 45 (not a multiple) and 510 (over 480) fail.
                int slot = await SettingIntAsync("SlotMinutes");
                duration = request.DurationMinutes;

                // A lesson has to be a whole number of slots long.
                if (duration <= 0 || duration > 8 * 60 || duration % slot != 0)
                {
                    throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.DurationMinutes));
                }
            }

            // Only existence is checked. An offering in an inactive subject can be saved, but the
            // public reads then hide it.
            Dictionary<string, object> subject = await ByIdAsync(TuitionCollections.Subjects, request.Subject);

            if (subject == null)
            {
                throw Fail(Errors.SUBJECT_NOT_FOUND);
            }

            // IsTrial can be true only for lessons, so a marking offering is never stored as a
            // trial.
            Dictionary<string, object?> data = new()
            {
                [nameof(TuitionOfferingDataModel.Subject)] = request.Subject,
                [nameof(TuitionOfferingDataModel.Kind)] = kind,
                [nameof(TuitionOfferingDataModel.Title)] = title,
                [nameof(TuitionOfferingDataModel.Description)] = request.Description ?? "",
                [nameof(TuitionOfferingDataModel.DurationMinutes)] = duration,
                [nameof(TuitionOfferingDataModel.CreditPrice)] = request.CreditPrice,
                [nameof(TuitionOfferingDataModel.IsTrial)] = kind == "Lesson" && request.IsTrial,
                [nameof(TuitionOfferingDataModel.IsActive)] = request.IsActive
            };

            // A non-empty Id means an update. Tutor is not part of data, so an update never moves
            // an offering to another tutor.
            if (request.Id is Guid id && id != Guid.Empty)
            {
                Dictionary<string, object> existing = await ByIdAsync(TuitionCollections.Offerings, id);

                if (existing == null || (ownOnly && existing.Id(nameof(TuitionOfferingDataModel.Tutor)) != tutorId))
                {
                    throw Fail(Errors.OFFERING_NOT_FOUND);
                }

                Ensure(await UpdateAsync(TuitionCollections.Offerings, data,
                    Eq(nameof(TuitionOfferingDataModel.Id), id)));

                // Only the update path returns the id. The insert below returns no payload.
                return Successes.SAVED.GetAPIResult(new { Id = id });
            }

            // Inserting checks that the tutor record exists before the offering is tied to it.
            if (await ByIdAsync(TuitionCollections.Tutors, tutorId) == null)
            {
                throw Fail(Errors.TUTOR_NOT_FOUND);
            }

            data[nameof(TuitionOfferingDataModel.Tutor)] = tutorId;

            Ensure(await InsertAsync(TuitionCollections.Offerings, data));

            return Successes.SAVED.GetAPIResult();
        }
    }

    /// <summary>
    /// Tutor records, bookable or not.
    /// </summary>
    public partial class TuitionApp
    {
        public Task<APIResult> AdminGetTutors(object obj)
        {
            return Run("Reading tutors", async () =>
            {
                // Unlike the public list, this returns every tutor whatever their published and
                // active flags.
                return Loaded(
                    (await RowsAsync(TuitionCollections.Tutors))
                        .OrderBy(t => t.Str(nameof(TuitionTutorDataModel.DisplayName)), StringComparer.OrdinalIgnoreCase)
                        .Select(AdminTutor)
                        .ToList());
            });
        }

        public Task<APIResult> AdminSaveTutor(object obj)
        {
            return Run("Saving a tutor", async () =>
            {
                AdminSaveTutorModel request = Request<AdminSaveTutorModel>(obj);
                // The admin form is checked against the same profile rules as the tutor's own save
                // before the admin-only fields are added.
                Dictionary<string, object?> data = ProfileData(request);

                // The slug is lowercased before the pattern check, so it is both checked and
                // stored in lowercase.
                string slug = (request.Slug ?? "").Trim().ToLowerInvariant();

                if (!SlugPattern.IsMatch(slug))
                {
                    throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.Slug));
                }

                // Commission is required (null is rejected) and must lie between 0 and 100
                // inclusive.
                if (request.CommissionPercent is not decimal commission || commission < 0 || commission > 100)
                {
                    throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.CommissionPercent));
                }

                data[nameof(TuitionTutorDataModel.Slug)] = slug;
                data[nameof(TuitionTutorDataModel.CommissionPercent)] = commission;
                data[nameof(TuitionTutorDataModel.IsPublished)] = request.IsPublished;
                data[nameof(TuitionTutorDataModel.IsActive)] = request.IsActive;

                // A slug may not change hands. Excluding the record being edited
                // is what lets an unchanged slug save at all.
                Dictionary<string, object> sameSlug = await RowAsync(TuitionCollections.Tutors,
                    Eq(nameof(TuitionTutorDataModel.Slug), slug));

                // A non-empty Id means an update of an existing record.
                if (request.Id is Guid id && id != Guid.Empty)
                {
                    Dictionary<string, object> existing = await ByIdAsync(TuitionCollections.Tutors, id);

                    if (existing == null)
                    {
                        throw Fail(Errors.TUTOR_NOT_FOUND);
                    }

                    // A slug held by a different tutor is refused. The edited tutor's own slug
                    // matches its own id and passes.
                    if (sameSlug != null && sameSlug.Id(nameof(TuitionTutorDataModel.Id)) != id)
                    {
                        throw Fail(Errors.SLUG_TAKEN);
                    }

                    // UserId stays whatever it was.
                    Ensure(await UpdateAsync(TuitionCollections.Tutors, data,
                        Eq(nameof(TuitionTutorDataModel.Id), id)), Errors.SLUG_TAKEN);

                    return Successes.SAVED.GetAPIResult(AdminTutor(await ByIdAsync(
                        TuitionCollections.Tutors, id)));
                }

                // A new record must name the user it belongs to, and that user can't be changed
                // afterwards.
                if (request.UserId == Guid.Empty)
                {
                    throw Fail(Errors.INVALID_REQUEST_DATA, nameof(request.UserId));
                }

                // On insert, any existing holder of the slug is a clash, since no record is being
                // edited.
                if (sameSlug != null)
                {
                    throw Fail(Errors.SLUG_TAKEN);
                }

                // One tutor record per user, not just per slug.
                if (await RowAsync(TuitionCollections.Tutors,
                        Eq(nameof(TuitionTutorDataModel.UserId), request.UserId)) != null)
                {
                    throw Fail(Errors.USER_ALREADY_TUTOR);
                }

                data[nameof(TuitionTutorDataModel.UserId)] = request.UserId;

                // If the insert itself fails, the error reported is USER_ALREADY_TUTOR.
                Ensure(await InsertAsync(TuitionCollections.Tutors, data),
                    Errors.USER_ALREADY_TUTOR);

                // The new record is read back by slug, which the earlier check made unique, so the
                // response carries the stored record with its id.
                Dictionary<string, object> saved = await RowAsync(TuitionCollections.Tutors,
                    Eq(nameof(TuitionTutorDataModel.Slug), slug));

                return Successes.SAVED.GetAPIResult(AdminTutor(saved));
            });
        }

        /// <summary>
        /// Hard delete, and refused while bookings, submissions, earnings or payouts
        /// point at the tutor.
        /// </summary>
        public Task<APIResult> AdminDeleteTutor(object obj)
        {
            return Run("Deleting a tutor", async () =>
            {
                // A missing tutor is reported before any dependent tables are checked.
                Guid id = Request<IdModel>(obj).Id;

                if (await ByIdAsync(TuitionCollections.Tutors, id) == null)
                {
                    throw Fail(Errors.TUTOR_NOT_FOUND);
                }

                // One row in any of these four tables blocks the delete. Each table is queried on
                // the same column name, Tutor.
                foreach (string table in new[]
                {
                    TuitionCollections.Bookings,
                    TuitionCollections.Submissions,
                    TuitionCollections.Earnings,
                    TuitionCollections.Payouts
                })
                {
                    // Each check loads every matching row only to count them, and the first table
                    // with a match stops the loop.
                    if ((await RowsAsync(table, Eq(nameof(TuitionBooking.Tutor), id))).Count > 0)
                    {
                        throw Fail(Errors.IN_USE);
                    }
                }

                // What is left over is the tutor's own setup.
                foreach (string table in new[]
                {
                    TuitionCollections.AvailabilityRules,
                    TuitionCollections.AvailabilityExceptions,
                    TuitionCollections.Offerings
                })
                {
                    // The tutor's availability rules, availability exceptions and offerings are
                    // removed before the tutor row. Each delete must succeed before the next one
                    // runs.
                    Ensure(await DeleteAsync(table, Eq(nameof(TuitionAvailabilityRule.Tutor), id)));
                }

                // The tutor row goes last, after nothing else refers to it.
                Ensure(await DeleteAsync(TuitionCollections.Tutors,
                    Eq(nameof(TuitionTutorDataModel.Id), id)));

                return Successes.DELETED.GetAPIResult();
            });
        }
    }
}
