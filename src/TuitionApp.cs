/*
 * Runs the app's install, update and uninstall steps, and provides the helpers the partial class's
 * operations are built on, plus tutor and admin booking actions. Lifecycle methods walk
 * TuitionCollections.InstallOrder through workspace database actions (reversed for removal) and
 * stop at the first failing result. Operation bodies run inside Run and report known failures by
 * throwing the exception from Fail, which Run converts back into that result. Reads and writes all
 * go through _componentContext.Actions, with rows as string-keyed dictionaries read through the
 * Rec helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.Tuition
{
    // ============================================================
    // TUITION - lessons and bookings of the tutoring marketplace.
    //
    // Install, update and uninstall manage the app's collections.
    // Every operation returns an APIResult: a known failure is a typed
    // error code from the app's error set, anything unexpected is
    // logged and returned as a generic error.
    // ============================================================
    public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
    {
        /// <summary>
        /// Clock for schedule checks. Tests may substitute it; otherwise
        /// the operations read the wall clock.
        /// </summary>
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>
        /// Gate for the scheduled work.
        /// </summary>
        private readonly SemaphoreSlim _scheduledWorkGate = new(1, 1);

        /// <summary>
        /// Each construction also calls StartScheduledJobRegistration, so any new instance reaches
        /// that step.
        /// </summary>
        public TuitionApp(IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            ILogger<TuitionApp> logger)
        {
            // A null component context stops construction, because every query and write goes
            // through it. The accessor and logger may be null; the code reaches them with ?. where
            // it uses them.
            _componentContext = componentContext
                ?? throw new InvalidOperationException(
                    "ComponentContext must be provided via factory in TuitionApp");
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            StartScheduledJobRegistration();
        }

        public override string GetCode() => "HWS_APP_TUITION";

        public override void Load()
        {
            Status = SuccessCodes.Get().DorravelWorkspace().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Each phase is a separate call. PreInstall does nothing, Schema creates the collections,
        /// Data registers their information and seeds settings, and any other phase just reports
        /// COMPONENT_INSTALLED.
        /// </summary>
        public override async Task<APIResult> Install(HWSInstallationPhase phase,
            IComponentContext componentContext,
            Dictionary<string, object>? user = null)
        {
            try
            {
                if (phase == HWSInstallationPhase.PreInstall)
                    return SuccessCodes.Get().DorravelWorkspace().PRE_INSTALLED.GetAPIResult();

                if (phase == HWSInstallationPhase.Schema)
                {
                    // Collections are created in InstallOrder, one definition file "{name}.json"
                    // each. The first failure is returned as-is, and collections created before it
                    // stay in place.
                    foreach (var collection in TuitionCollections.InstallOrder)
                    {
                        var schemaResult = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database()
                                    .CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel
                                {
                                    CollectionDefinition =
                                        _componentContext.Storage.ReadFileFromInstallation(
                                            $"{collection}.json")
                                }
                            });
                        if (!schemaResult.Success)
                            return schemaResult;
                    }
                    return SuccessCodes.Get().DorravelWorkspace().SCHEMA_INSTALLED.GetAPIResult();
                }

                // The Data phase registers each collection's information from the same definition
                // files as Schema, so it relies on the Schema phase having created them.
                if (phase == HWSInstallationPhase.Data)
                {
                    foreach (var collection in TuitionCollections.InstallOrder)
                    {
                        var metaResult = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database()
                                    .InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel
                                {
                                    CollectionDefinition =
                                        _componentContext.Storage.ReadFileFromInstallation(
                                            $"{collection}.json")
                                }
                            });
                        if (!metaResult.Success)
                            return metaResult;
                    }

                    // Settings are seeded only after every collection's information is registered;
                    // a failure here is caught below as "Install failed".
                    await SeedSettingsAsync();
                    return SuccessCodes.Get().DorravelWorkspace().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                return SuccessCodes.Get().DorravelWorkspace().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Install failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs three steps in order: create missing collections, declare isolation, then seed
        /// settings. A collection failure returns before the other two steps run.
        /// </summary>
        public override async Task<APIResult> InstallUpdate(IComponentContext componentContext,
            string? currentVersion = null,
            string? targetVersion = null)
        {
            // Collections a newer version added are created in place. CREATE
            // only - existing collections are never modified, so this is safe
            // to run on every project and for every upward version step.
            try
            {
                var created = await EnsureCollectionsAsync(componentContext);
                if (!created.Success)
                    return created;
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    $"Update failed creating collections: {ex.Message}");
            }

            // Declare the app's tables to the workspace, ahead of the settings
            // seed, which can fail.
            await DeclareIsolationAsync(componentContext);

            try
            {
                // An update never replays the fresh-install seed, so the
                // settings are seeded here as well.
                await SeedSettingsAsync();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Update failed: {ex.Message}");
            }

            return SuccessCodes.Get().DorravelWorkspace().COMPONENT_INSTALLED.GetAPIResult();
        }

        /// <summary>
        /// Creates any domain collection that does not exist yet, from its
        /// shipped definition file.
        /// </summary>
        private async Task<APIResult> EnsureCollectionsAsync(IComponentContext componentContext)
        {
            // Asks the database provider for the existing collection names, so only the missing
            // ones are created.
            var list = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCollectionsList,
                Data = new Dictionary<string, object>()
            });
            if (!list.Success)
                return list;

            // Data may come back as objects (each turned to a string, null as "") or as strings.
            // Any other shape yields an empty set, which makes every collection count as missing.
            var existing = (list.Data as IEnumerable<object>)?.Select(x => x?.ToString() ?? "")
                ?? (list.Data as IEnumerable<string>)
                ?? Enumerable.Empty<string>();
            // Names are matched ignoring case, so an existing "hws_app_tuition_tutors" counts as
            // present.
            var existingSet = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var collection in TuitionCollections.InstallOrder)
            {
                if (existingSet.Contains(collection))
                    continue;

                var definition = _componentContext.Storage.ReadFileFromInstallation($"{collection}.json");

                // For each missing collection, the collection is created and then its information
                // is registered from the same definition. The first failing step is returned and
                // the loop stops.
                var created = await componentContext.Actions.RunAction(
                    new DorravelWorkspaceComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = definition
                        }
                    });
                if (!created.Success)
                    return created;
                Console.WriteLine($"[Tuition] Created collection {collection}");

                var meta = await componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel
                    {
                        CollectionDefinition = definition
                    }
                });
                if (!meta.Success)
                    return meta;
            }

            return SuccessCodes.Get().DorravelWorkspace().SCHEMA_INSTALLED.GetAPIResult();
        }

        /// <summary>
        /// Like Install, each phase is a separate call. The Data phase removes collection
        /// information for this app's code, and the Schema phase drops the collections themselves.
        /// </summary>
        public override async Task<APIResult> UnInstall(HWSUnInstallationPhase phase,
            IComponentContext componentContext)
        {
            // Reverse FK order.
            try
            {
                // Enumerable.Reverse returns a new reversed sequence and leaves InstallOrder
                // unchanged. With an order A, B, C, removal runs C, B, A, so a collection goes
                // before the ones listed ahead of it.
                var uninstallOrder = Enumerable.Reverse(TuitionCollections.InstallOrder);

                if (phase == HWSUnInstallationPhase.PreUnInstall)
                    return SuccessCodes.Get().DorravelWorkspace().PRE_UN_INSTALLED.GetAPIResult();

                if (phase == HWSUnInstallationPhase.Data)
                {
                    foreach (var collection in uninstallOrder)
                    {
                        var result = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel
                                {
                                    Code = GetCode(),
                                    CollectionName = collection
                                }
                            });
                        if (!result.Success)
                            return result;
                    }
                    return SuccessCodes.Get().DorravelWorkspace().DATA_UN_INSTALLED.GetAPIResult();
                }

                if (phase == HWSUnInstallationPhase.Schema)
                {
                    foreach (var collection in uninstallOrder)
                    {
                        var result = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollection,
                                Data = new DeleteCollectionModel
                                {
                                    Collection = collection
                                }
                            });
                        if (!result.Success)
                            return result;
                    }
                    return SuccessCodes.Get().DorravelWorkspace().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().DorravelWorkspace().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Uninstall failed: {ex.Message}");
            }
        }

        // =====================================================================
        // Shared helpers
        // =====================================================================

        /// <summary>
        /// The app's own typed error set over the workspace's
        /// <see cref="ErrorCodes"/>.
        /// </summary>
        private static TuitionAppErrorCodes Errors =>
            ErrorCodes.Get().TuitionApp();

        /// <summary>
        /// The app's own typed success set over the workspace's
        /// <see cref="SuccessCodes"/>.
        /// </summary>
        private static TuitionAppSuccessCodes Successes =>
            SuccessCodes.Get().TuitionApp();

        /// <summary>
        /// An operation failure as a typed code from the error set, with an
        /// optional detail.
        /// </summary>
        private static TuitionResultException Fail(ErrorCode code, string detail = "")
        {
            // Only builds the exception; callers write "throw Fail(...)", and the optional detail
            // ends up in the result's extra information.
            return new TuitionResultException(code.GetAPIResult(detail));
        }

        /// <summary>
        /// An "everything loaded, nothing changed" result, carrying the typed
        /// <see cref="TuitionAppSuccessCodes.LOADED"/> code.
        /// </summary>
        private static APIResult Loaded(object? data, object? meta = null)
        {
            return Successes.LOADED.GetAPIResult(data, meta);
        }

        /// <summary>
        /// Runs an operation body under the one failure convention: a known
        /// outcome is its own status, anything unexpected becomes a logged
        /// error result instead of escaping as a 500.
        /// </summary>
        private async Task<APIResult> Run(string what, Func<Task<APIResult>> body)
        {
            // A TuitionResultException hands back its prepared result unchanged. Any other
            // exception is logged when a logger exists and becomes GENERIC, with the operation
            // label and exception message.
            try
            {
                return await body();
            }
            catch (TuitionResultException known)
            {
                return known.Result;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "TUITION: {What} failed", what);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"{what} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads an action payload as a typed model; an empty payload gives a
        /// fresh instance.
        /// </summary>
        private static T Request<T>(object? obj)
            where T : class, new()
        {
            // A null deserialization gives a default instance. Its Guid fields are Guid.Empty,
            // which ByIdAsync turns into "no row" and so into each caller's not-found error.
            return ActionHelper.DeserializeSingleValue<T>(obj) ?? new T();
        }

        // ------------------------------------------------------------------
        // QUERIES - rows are Dictionary<string, object> throughout
        // ------------------------------------------------------------------

        /// <summary>
        /// The caller's Id, Guid.Empty when nobody is signed in. Users are
        /// GUID-keyed, so an id is always a Guid.
        /// </summary>
        private async Task<Guid> CurrentUserIdAsync()
        {
            // Without an HTTP context, an empty principal is sent, which is expected to produce no
            // user id.
            var user = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal();
            var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = user
                }
            });
            // A failed lookup or null data both mean nobody is signed in.
            if (!result.Success || result.Data == null)
                return Guid.Empty;

            // Accepts a boxed Guid or any value whose string form parses as a Guid; anything else
            // is Guid.Empty.
            return result.Data is Guid g ? g : (Guid.TryParse(result.Data.ToString(), out var parsed) ? parsed : Guid.Empty);
        }

        /// <summary>
        /// The caller's Id, or a TuitionResultException that Run turns into a
        /// structured error.
        /// </summary>
        private async Task<Guid> RequireUserAsync()
        {
            var id = await CurrentUserIdAsync();
            // Guid.Empty counts as no user and raises USER_REQUIRED.
            return id != Guid.Empty ? id : throw Fail(Errors.USER_REQUIRED);
        }

        /// <summary>
        /// Every query condition built here is an equality test and is case-insensitive.
        /// </summary>
        private static DatabaseQuerySearchItem Eq(string name, object? value)
        {
            return new DatabaseQuerySearchItem
            {
                Name = name,
                Condition = AttributeCondition.Equals,
                Value = value,
                CaseSensitive = false
            };
        }

        /// <summary>
        /// Conditions are combined into one GetRecords request with default select settings. A
        /// failed read throws InvalidOperationException, which Run reports as a generic error with
        /// the collection name and error code.
        /// </summary>
        private async Task<List<Dictionary<string, object?>>> RowsAsync(string collection,
            params DatabaseQuerySearchItem[] conditions)
        {
            var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = conditions.ToList(),
                    SelectSettings = new SelectSettings()
                }
            });
            if (!result.Success)
                throw new InvalidOperationException($"Reading {collection} failed: {result.ErrorCode} {result.AdditionalErrorInformation}");

            return Rec.Rows(result.Data);
        }

        private async Task<Dictionary<string, object?>?> RowAsync(string collection,
            params DatabaseQuerySearchItem[] conditions)
        {
            // Returns the first row the provider gives back, or null when none match.
            return (await RowsAsync(collection, conditions)).FirstOrDefault();
        }

        private async Task<Dictionary<string, object?>?> ByIdAsync(string collection, Guid id)
        {
            // Guid.Empty returns null without querying, so a blank id behaves like a missing row.
            return id == Guid.Empty ? null : await RowAsync(collection, Eq("Id", id));
        }

        // ------------------------------------------------------------------
        // WRITES
        // ------------------------------------------------------------------

        private Task<APIResult> InsertAsync(string collection, Dictionary<string, object?> data)
        {
            // The result is returned unchecked; callers in this class wrap it in Ensure.
            return _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = collection,
                    Data = data
                }
            });
        }

        private Task<APIResult> UpdateAsync(string collection, Dictionary<string, object?> data,
            params DatabaseQuerySearchItem[] conditions)
        {
            // Applies the same data to every row matching all conditions. Callers here pass an Id
            // condition to target one booking.
            return _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = collection,
                    Data = data,
                    Parameters = conditions.ToList()
                }
            });
        }

        // =====================================================================
        // BOOKINGS
        // =====================================================================
        // The booking rules are enforced inside these operations, not in the UI.

        /// <summary>
        /// Tutor side. A student no-show is refused unless the lesson has
        /// already started; the lesson is still credited to the tutor.
        /// </summary>
        public Task<APIResult> MarkBookingNoShow(object obj)
        {
            // Order matters: ownership first, then status "Confirmed", then the start time. Only
            // after that is the earning written, and finally the status is set to "NoShow".
            return Run("Marking a no-show", async () =>
            {
                var me = await RequireOwnTutorAsync();

                // Ownership is checked before the state.
                var booking = await TutorBookingAsync(Request<BookingModel>(obj).Booking, Rec.Id(me, "Id"));
                if (Rec.Str(booking, "Status") != "Confirmed")
                    throw Fail(Errors.BOOKING_STATE_INVALID);

                // A no-show can be marked from the exact start time on; one minute before StartOf
                // is refused as BOOKING_NOT_STARTED.
                if (UtcNow() < StartOf(booking))
                    throw Fail(Errors.BOOKING_NOT_STARTED);

                // A student no-show is still a delivered lesson.
                await WriteBookingEarningAsync(booking);
                Ensure(await UpdateAsync("HWS_APP_TUITION_BOOKINGS",
                    new Dictionary<string, object?> { { "Status", "NoShow" } },
                    Eq("Id", Rec.Id(booking, "Id"))));

                return Successes.BOOKING_UPDATED.GetAPIResult(new
                {
                    Booking = Rec.Id(booking, "Id"),
                    Status = "NoShow"
                });
            });
        }

        public Task<APIResult> AdminGetBookings(object obj)
        {
            // Both filters are optional and combine. Status is trimmed, and a null or empty Tutor
            // is ignored.
            return Run("Reading bookings", async () =>
            {
                var request = Request<AdminListModel>(obj);
                var conditions = new List<DatabaseQuerySearchItem>();
                if (!string.IsNullOrWhiteSpace(request.Status)) conditions.Add(Eq("Status", request.Status.Trim()));
                if (request.Tutor is { } tutor && tutor != Guid.Empty) conditions.Add(Eq("Tutor", tutor));

                var names = await NamesAsync();
                // Sorted newest start first. With nullable dates in descending order, rows without
                // a StartUtc come last. Paging is applied after the full list is loaded and
                // projected.
                var rows = (await RowsAsync("HWS_APP_TUITION_BOOKINGS", conditions.ToArray()))
                    .OrderByDescending(b => Rec.Date(b, "StartUtc"))
                    .Select(b => AdminBooking(b, names))
                    .ToList();
                return Page(rows, request.Page, request.PageSize);
            });
        }

        /// <summary>
        /// Admin decision on a disputed booking. Complete pays the tutor;
        /// Refund returns the credits and reverses any earning.
        /// </summary>
        public Task<APIResult> AdminResolveBooking(object obj)
        {
            // Only a booking in "Disputed" state can be resolved. Outcome must be exactly
            // "Complete" or "Refund", compared case-sensitively; anything else is refused as
            // invalid Outcome.
            return Run("Resolving a booking", async () =>
            {
                var request = Request<ResolveBookingModel>(obj);
                var booking = await ByIdAsync("HWS_APP_TUITION_BOOKINGS", request.Booking)
                    ?? throw Fail(Errors.BOOKING_NOT_FOUND);
                var bookingId = Rec.Id(booking, "Id");

                if (Rec.Str(booking, "Status") != "Disputed")
                    throw Fail(Errors.BOOKING_STATE_INVALID);

                if (request.Outcome == "Complete")
                {
                    // Complete writes the tutor's earning first, then sets the status to
                    // "Completed".
                    await WriteBookingEarningAsync(booking);
                    Ensure(await UpdateAsync("HWS_APP_TUITION_BOOKINGS",
                        new Dictionary<string, object?> { { "Status", "Completed" } },
                        Eq("Id", bookingId)));

                    return Successes.BOOKING_UPDATED.GetAPIResult(new { Booking = bookingId, Status = "Completed" });
                }

                if (request.Outcome == "Refund")
                {
                    // The amount returned by RefundBookingAsync is stored as CreditsRefunded and
                    // echoed in the result. The earning reversal uses the key "booking:{id}", e.g.
                    // "booking:" followed by this booking's Guid.
                    var credited = await RefundBookingAsync(booking);
                    await ReverseEarningAsync($"booking:{bookingId}");

                    Ensure(await UpdateAsync("HWS_APP_TUITION_BOOKINGS",
                        new Dictionary<string, object?>
                        {
                            { "Status", "Refunded" },
                            { "CreditsRefunded", credited }
                        },
                        Eq("Id", bookingId)));

                    return Successes.BOOKING_UPDATED.GetAPIResult(new
                    {
                        Booking = bookingId,
                        Status = "Refunded",
                        CreditsRefunded = credited
                    });
                }

                // Reached only when Outcome matched neither branch; the booking is left unchanged.
                throw Fail(Errors.INVALID_REQUEST_DATA, nameof(ResolveBookingModel.Outcome));
            });
        }
    }
}
