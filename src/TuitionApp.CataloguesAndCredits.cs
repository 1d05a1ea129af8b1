using System.Text.RegularExpressions;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Extensions;
using Dorravel.Workspace.App.Tuition.Helpers;
using Dorravel.Workspace.App.Tuition.Interfaces;
using Dorravel.Workspace.App.Tuition.Models;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.Tuition;

/// <summary>
/// Tuition app: the admin catalogues, offerings and coin grants.
///
/// Every action returns an <see cref="APIResult"/> built with the framework's own helpers and
/// error codes.
/// </summary>
public partial class TuitionApp : DorravelWorkspaceAppBase, ITuitionApp
{
    private static readonly TimeSpan SettingsCacheLifetime = TimeSpan.FromMinutes(1);

    /// <summary>URL-safe names for catalogue rows.</summary>
    private static readonly Regex SlugPattern = new(@"^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled);

    // === CATALOGUES =========================================================================

    /// <summary>Every subject, including inactive ones.</summary>
    public Task<APIResult> AdminGetSubjects(object? obj) => Run("Reading subjects", async () =>
    {
        List<Dictionary<string, object?>> rows =
            await RowsAsync("HWS_APP_TUITION_SUBJECTS");
        return Loaded(rows
            .OrderBy(s => Rec.Int(s, "SortOrder"))
            .ThenBy(s => Rec.Str(s, "Name"), StringComparer.OrdinalIgnoreCase)
            .Select(s => new
            {
                Id = Rec.Id(s, "Id"), Name = Rec.Str(s, "Name"), Slug = Rec.Str(s, "Slug"),
                SortOrder = Rec.Int(s, "SortOrder"), IsActive = Rec.Bool(s, "IsActive"),
            })
            .ToList());
    });

    public Task<APIResult> AdminSaveSubject(object? obj) => Run("Saving a subject", async () =>
    {
        SaveSubjectModel request = Request<SaveSubjectModel>(obj);
        string name = (request.Name ?? "").Trim();
        // The slug is lowercased before it is matched, so "Math-101" is saved as "math-101".
        // Leading, trailing or doubled hyphens still fail.
        string slug = (request.Slug ?? "").Trim().ToLowerInvariant();
        // When both are invalid, Name is the one reported.
        if (name.Length == 0 || !SlugPattern.IsMatch(slug))
            throw Fail(Errors.INVALID_REQUEST_DATA, name.Length == 0 ? "Name" : "Slug");

        var data = new Dictionary<string, object?>
        {
            ["Name"] = name, ["Slug"] = slug, ["SortOrder"] = request.SortOrder, ["IsActive"] = request.IsActive,
        };
        // Slug is UNIQUE at the database; checking first returns a clean error instead of a
        // driver exception.
        Dictionary<string, object?>? sameSlug = await RowAsync(
            "HWS_APP_TUITION_SUBJECTS", Eq("Slug", slug));

        // A missing Id or Guid.Empty means a new subject.
        if (request.Id is { } id && id != Guid.Empty)
        {
            if (await ByIdAsync("HWS_APP_TUITION_SUBJECTS", id) is null)
                throw Fail(Errors.SUBJECT_NOT_FOUND);
            // A row may keep its own slug. The slug only counts as taken when a different subject
            // holds it.
            if (sameSlug is not null && Rec.Id(sameSlug, "Id") != id)
                throw Fail(Errors.SLUG_TAKEN);
            // A failed update is reported as SLUG_TAKEN, since another row may claim the slug
            // between the check above and this write.
            Ensure(await UpdateAsync("HWS_APP_TUITION_SUBJECTS", data, Eq("Id", id)), Errors.SLUG_TAKEN);
        }
        else
        {
            if (sameSlug is not null) throw Fail(Errors.SLUG_TAKEN);
            Ensure(await InsertAsync("HWS_APP_TUITION_SUBJECTS", data), Errors.SLUG_TAKEN);
        }
        return Successes.SAVED.GetAPIResult();
    });

    /// <summary>Admin deletes a subject nothing references; checked first so the UI gets a clean message.</summary>
    public Task<APIResult> AdminDeleteSubject(object? obj) => Run("Deleting a subject", async () =>
    {
        Guid id = Request<IdModel>(obj).Id;
        if (await ByIdAsync("HWS_APP_TUITION_SUBJECTS", id) is null)
            throw Fail(Errors.SUBJECT_NOT_FOUND);
        // Any offering that still points at the subject blocks the delete.
        if ((await RowsAsync("HWS_APP_TUITION_OFFERINGS",
                Eq("Subject", id))).Count > 0)
            throw Fail(Errors.IN_USE);

        Ensure(await DeleteAsync("HWS_APP_TUITION_SUBJECTS", Eq("Id", id)));
        return Successes.DELETED.GetAPIResult();
    });

    // === OFFERINGS ==========================================================================

    /// <summary>Every offering, active or not. Optionally narrowed to one tutor.</summary>
    public Task<APIResult> AdminGetOfferings(object? obj) => Run("Reading offerings", async () =>
    {
        AdminListModel request = Request<AdminListModel>(obj);
        // A missing or empty tutor lists every offering.
        List<Dictionary<string, object?>> offerings = request.Tutor is { } tutor && tutor != Guid.Empty
            ? await RowsAsync("HWS_APP_TUITION_OFFERINGS", Eq("Tutor", tutor))
            : await RowsAsync("HWS_APP_TUITION_OFFERINGS");
        return Loaded(offerings.OrderBy(o => Rec.Str(o, "Title"), StringComparer.OrdinalIgnoreCase)
            .Select(o => OfferingShape(o, true)).ToList());
    });

    /// <summary>Admin save: any offering may be edited, and an existing one keeps its tutor.</summary>
    public Task<APIResult> AdminSaveOffering(object? obj) => Run("Saving an offering", async () =>
    {
        SaveOfferingModel request = Request<SaveOfferingModel>(obj);
        Guid tutor = request.Tutor;
        if (request.Id is { } id && id != Guid.Empty)
        {
            Dictionary<string, object?> existing = await ByIdAsync(
                "HWS_APP_TUITION_OFFERINGS", id) ?? throw Fail(Errors.OFFERING_NOT_FOUND);
            // On update, the stored tutor wins and the tutor in the request is ignored.
            tutor = Rec.Id(existing, "Tutor");
        }
        // ownOnly false is the admin path: the offering need not belong to the caller.
        return await SaveOfferingAsync(request, tutor, ownOnly: false);
    });

    // === CREDITS ============================================================================
    // Every coin change goes through the wallet actions.

    /// <summary>Runs a wallet action; a failure to run it comes back as an error result.</summary>
    private async Task<APIResult> WalletAsync(string action, Dictionary<string, object?> data)
    {
        try
        {
            return await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = action,
                Data = data,
            }, null);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "TUITION: Wallet action {Action} could not run", action);
            // This never throws. A wallet that cannot be reached comes back as a failed result,
            // and WalletFailure turns that code into WALLET_NOT_AVAILABLE.
            return new APIResult { Success = false, ErrorCode = "WALLET_UNREACHABLE", AdditionalErrorInformation = ex.Message };
        }
    }

    /// <summary>Takes <paramref name="amount"/> coins from <paramref name="user"/>.</summary>
    private async Task<APIResult> DeductAsync(Guid user, decimal amount, string transactionType,
        Guid reference, string idempotencyKey) => await WalletAsync(ExternalActions.WalletDeduct, new Dictionary<string, object?>
        {
            ["UserId"] = user, ["Amount"] = amount, ["WalletCode"] = await SettingAsync("WalletCode"),
            ["TransactionType"] = transactionType, ["ExternalReferenceId"] = reference.ToString(),
            ["IdempotencyKey"] = idempotencyKey,
        });

    /// <summary>Gives <paramref name="user"/> <paramref name="amount"/> coins.</summary>
    private async Task<APIResult> DepositAsync(Guid user, decimal amount, string transactionType,
        string reference, string idempotencyKey) => await WalletAsync(ExternalActions.WalletDeposit, new Dictionary<string, object?>
        {
            ["UserId"] = user, ["Amount"] = amount, ["WalletCode"] = await SettingAsync("WalletCode"),
            ["TransactionType"] = transactionType, ["ExternalReferenceId"] = reference,
            ["IdempotencyKey"] = idempotencyKey,
        });

    /// <summary>The user's live balance, or null when the wallet cannot be read.</summary>
    private async Task<decimal?> BalanceAsync(Guid user)
    {
        APIResult result = await WalletAsync(ExternalActions.WalletBalance, new Dictionary<string, object?>
        {
            ["UserId"] = user, ["WalletCode"] = await SettingAsync("WalletCode"),
        });
        // A failed wallet call gives null, not a zero balance.
        return result.Success ? ReadBalance(result.Data) : null;
    }

    private static decimal? ReadBalance(object? data)
    {
        if (data is null) return null;
        // Any failure while reading the balance gives null and does not fail the caller.
        try
        {
            // If the data is not already a row, it is serialized to a JsonElement and read again.
            Dictionary<string, object?>? row = Rec.Row(data)
                ?? Rec.Row(System.Text.Json.JsonSerializer.SerializeToElement(data));
            // A reply without CreditBalance gives null, so a missing balance is never shown as
            // zero.
            return row is not null && row.ContainsKey("CreditBalance") ? Rec.Dec(row, "CreditBalance") : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Turns a refused wallet call into the app's error: too few coins, or the wallet not available.</summary>
    private TuitionResultException WalletFailure(APIResult walletResult)
    {
        string code = walletResult.ErrorCode ?? "";
        string detail = walletResult.AdditionalErrorInformation ?? walletResult.Message ?? "";
        // Only a code containing INSUFFICIENT_BALANCE, in any case, maps to too few coins. Every
        // other refusal is logged and reported as the wallet not being available.
        if (code.Contains("INSUFFICIENT_BALANCE", StringComparison.OrdinalIgnoreCase))
            return Fail(Errors.INSUFFICIENT_CREDITS);
        _logger?.LogWarning("TUITION: Wallet refused ({Code}): {Detail}", code, detail);
        return Fail(Errors.WALLET_NOT_AVAILABLE);
    }

    /// <summary>A thrown route always carries the error envelope.</summary>
    private sealed class TuitionResultException(APIResult result) : Exception(result.ErrorCode)
    {
        public APIResult Result { get; } = result;
    }

    /// <summary>Admin gives a user coins, with a reason that is kept in the wallet reference.</summary>
    public Task<APIResult> AdminGrantCredits(object? obj) => Run("Granting coins", async () =>
    {
        // The caller's id is resolved first because it goes into the wallet reference and the log.
        Guid admin = await RequireUserAsync();
        GrantCreditsModel request = Request<GrantCreditsModel>(obj);
        if (request.User == Guid.Empty) throw Fail(Errors.INVALID_REQUEST_DATA, "User");
        // Amounts must be above zero, at most 100000 and have no more than two decimal places.
        // 12.345 rounds to a different value and is rejected, while 12.5 passes.
        if (request.Amount <= 0 || request.Amount > 100000 || decimal.Round(request.Amount, 2) != request.Amount)
            throw Fail(Errors.AMOUNT_INVALID);
        string reason = (request.Reason ?? "").Trim();
        if (reason.Length == 0) throw Fail(Errors.INVALID_REQUEST_DATA, "Reason");

        // Reference carries who gave it.
        string reference = $"{(reason.Length > 150 ? reason[..150] : reason)} (by {admin})";
        // The idempotency key is new on every call, so each grant request is a separate deposit to
        // the wallet.
        APIResult result = await DepositAsync(request.User, request.Amount, "Admin_Grant", reference,
            idempotencyKey: $"grant:{Guid.NewGuid():N}");
        if (!result.Success) throw WalletFailure(result);

        _logger?.LogInformation("TUITION: {Admin} granted {Amount} coins to {User}: {Reason}",
            admin, request.Amount, request.User, reason);
        // CreditBalance is null when the deposit reply carries no readable balance.
        return Successes.CREDITS_GRANTED.GetAPIResult(new { User = request.User, Amount = request.Amount, CreditBalance = ReadBalance(result.Data) });
    });

    /// <summary>Looks up tutor and offering names by id.</summary>
    private sealed class Names
    {
        public Dictionary<Guid, Dictionary<string, object?>> Tutors { get; init; } = new();
        public Dictionary<Guid, Dictionary<string, object?>> Offerings { get; init; } = new();

        public string Tutor(Guid id) => Rec.Str(Tutors.GetValueOrDefault(id), "DisplayName");
        public string TutorSlug(Guid id) => Rec.Str(Tutors.GetValueOrDefault(id), "Slug");
        public string Offering(Guid id) => Rec.Str(Offerings.GetValueOrDefault(id), "Title");
    }

    /// <summary>Counts completed and no-show lessons.</summary>
    internal static int CountHeldLessons(IEnumerable<Dictionary<string, object?>> rows) => rows
        .Count(b => Rec.Str(b, "Status") is "Completed" or "NoShow");

    internal static decimal SumColumn(IEnumerable<Dictionary<string, object?>> rows, string column)
        => rows.Sum(e => Rec.Dec(e, column));

    /// <summary>
    /// Status must match exactly, including case.
    /// </summary>
    private static decimal SumColumnByStatus(IEnumerable<Dictionary<string, object?>> rows, string status, string column)
        => rows.Where(e => Rec.Str(e, "Status") == status).Sum(e => Rec.Dec(e, column));
}
