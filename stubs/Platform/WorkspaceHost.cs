// Stand-in for the host platform: the component context that routes action ids to its providers and apps.
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Email;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.BackgroundJobs;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.Email;
using Dorravel.Workspace.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;

namespace Dorravel.Workspace.Abstractions.Platform;

public record Account(Guid Id, string Username, string Fullname, string Email);

public class WorkspaceHost : IComponentContext, IComponentActions, IComponentStorage
{
    private readonly Dictionary<string, Func<object?, Task<APIResult>>> _routes = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Account> _accounts = new();
    private readonly string _installationFolder;

    public InMemoryDatabase Database { get; } = new();
    public EmailProvider Email { get; } = new();
    public MediaProvider Media { get; } = new();
    public WalletStandIn Wallet { get; } = new();
    public BackgroundJobs Jobs { get; }
    public IHttpContextAccessor HttpContextAccessor { get; } = new HttpContextAccessor();

    public IComponentActions Actions => this;
    public IComponentStorage Storage => this;

    public WorkspaceHost(string? installationFolder = null)
    {
        _installationFolder = installationFolder ?? AppContext.BaseDirectory;
        Jobs = new BackgroundJobs(this);
        var database = Core.Actions.Get().Provider().Database();
        Route<object>(database.GetCollectionsList, _ => Database.CollectionsList());
        Route<CreateCollectionUsingDefinitionFileObjectModel>(database.CreateCollectionUsingDefinitionFileObject, Database.CreateCollection);
        Route<DeleteCollectionModel>(database.DeleteCollection, Database.DeleteCollection);
        Route<InsertCollectionInformationModel>(database.InsertCollectionInformation, Database.InsertInformation);
        Route<DeleteCollectionInformationModel>(database.DeleteCollectionInformation, Database.DeleteInformation);
        Route<object>("HWS_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION", Database.SetIsolation);
        Route<GetRecordsModel>(database.GetRecords, Database.GetRecords);
        Route<InsertRecordModel>(database.InsertRecord, Database.Insert);
        Route<UpdateRecordsByConditionsModel>(database.UpdateRecordsByConditions, Database.Update);
        Route<DeleteRecordsByConditionsModel>(database.DeleteRecordsByConditions, Database.Delete);
        Route<GetUserIdModel>(Core.Actions.Get().Provider().Authentication().GetUserId, model => UserOf(model.User));
        Route<object>(Core.Actions.Get().Provider().Authentication().GetCurrentAccount, _ => CurrentAccount());
        Route<SendEmailAsyncModel>(Core.Actions.Get().Provider().Email().SendEmailAsync, Email.Send);
        Route<object>("HWS_PROVIDER_MEDIA_GET_MEDIA_BY_ID", Media.GetMediaById);
        Route<GetMediaUrlByIdModel>(Core.Actions.Get().Provider().Media().GetMediaUrlById, Media.GetMediaUrlById);
        Route<object>("HWS_APP_DIGITAL_WALLET_DEDUCT_CREDITS", data => Wallet.Move(data, -1));
        Route<object>("HWS_APP_DIGITAL_WALLET_DEPOSIT_CREDITS", data => Wallet.Move(data, 1));
        Route<object>("HWS_APP_DIGITAL_WALLET_GET_WALLET_BALANCE", Wallet.Balance);
        Route<RunReccuringBackgoundJobModel>("HWS_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB", Jobs.Keep);
    }

    private void Route<T>(string action, Func<T, APIResult> handler) =>
        _routes[action] = data => Task.FromResult(handler(ActionHelper.DeserializeSingleValue<T>(data)!));

    /// <summary>Routes CODE_MEMBER_NAME to each member of the app's interfaces that takes one payload.</summary>
    public void Register(DorravelWorkspaceAppBase app)
    {
        foreach (var method in app.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                     .Where(m => m.ReturnType == typeof(Task<APIResult>) && m.GetParameters().Length == 1))
        {
            var member = Regex.Replace(method.Name, "(?<=[a-z0-9])([A-Z])", "_$1").ToUpperInvariant();
            _routes[$"{app.GetCode()}_{member}"] = data => (Task<APIResult>)method.Invoke(app, [data])!;
        }
    }

    public void AddAccount(Account account) { lock (_accounts) _accounts[account.Id] = account; }

    public Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request, object? caller = null) =>
        _routes.TryGetValue(request.Action, out var route)
            ? route(request.Data)
            : Task.FromResult(ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Unknown action {request.Action}"));

    /// <summary>Runs one request as the given user, or anonymously for null.</summary>
    public Task<APIResult> RunAs(Guid? user, string action, object? data)
    {
        HttpContextAccessor.HttpContext = new DefaultHttpContext
        {
            User = user is { } id ? new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, id.ToString())], "StandIn")) : new ClaimsPrincipal(),
        };
        return RunAction(new DorravelWorkspaceComponentActionRequest { Action = action, Data = data });
    }

    public string ReadFileFromInstallation(string name) => File.ReadAllText(Path.Combine(_installationFolder, name));

    private static APIResult UserOf(ClaimsPrincipal? principal) =>
        Guid.TryParse(principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id)
            ? new APIResult { Success = true, Data = id }
            : ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Nobody is signed in");

    private APIResult CurrentAccount()
    {
        var user = UserOf(HttpContextAccessor.HttpContext?.User);
        Account? account;
        lock (_accounts) account = user.Data is Guid id ? _accounts.GetValueOrDefault(id) : null;
        return account == null
            ? ErrorCodes.Get().Generic().GENERIC.GetAPIResult("No account for the signed-in user")
            : new APIResult { Success = true, Data = new Dictionary<string, object?> { ["Id"] = account.Id, ["Username"] = account.Username, ["Fullname"] = account.Fullname, ["Email"] = account.Email } };
    }
}

/// <summary>Stand-in for the wallet module: balances per user and wallet code, starting at 0.</summary>
public class WalletStandIn
{
    public class WalletRequest
    {
        public Guid UserId { get; set; }
        public decimal Amount { get; set; }
        public string? WalletCode { get; set; }
        public string? IdempotencyKey { get; set; }
    }

    private readonly Dictionary<(Guid, string), decimal> _balances = new();
    private readonly HashSet<string> _keys = new();

    private static WalletRequest Read(object? data) => ActionHelper.DeserializeSingleValue<WalletRequest>(data) ?? new();

    public decimal BalanceOf(Guid user, string walletCode) { lock (_balances) return _balances.GetValueOrDefault((user, walletCode)); }

    public APIResult Balance(object? data)
    {
        var request = Read(data);
        return Reply(BalanceOf(request.UserId, request.WalletCode ?? ""));
    }

    public APIResult Move(object? data, int sign)
    {
        var request = Read(data);
        var wallet = (request.UserId, request.WalletCode ?? "");
        lock (_balances)
        {
            var balance = _balances.GetValueOrDefault(wallet);
            if (request.IdempotencyKey is { Length: > 0 } key && _keys.Contains(key)) return Reply(balance);
            if (sign < 0 && request.Amount > balance)
                return new ErrorCode("HWS_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE", "HWS_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE", null, "Wallet").GetAPIResult($"Balance {balance}");
            if (request.IdempotencyKey is { Length: > 0 } used) _keys.Add(used);
            _balances[wallet] = balance + sign * request.Amount;
            return Reply(_balances[wallet]);
        }
    }

    private static APIResult Reply(decimal balance) => new() { Success = true, Data = new Dictionary<string, object?> { ["CreditBalance"] = balance } };
}

/// <summary>Stand-in for the background jobs provider: keeps each recurring job and runs it on its cron's minute step.</summary>
public class BackgroundJobs(IComponentActions actions)
{
    private readonly Dictionary<string, (RunReccuringBackgoundJobModel Job, Timer Timer)> _jobs = new();

    public IReadOnlyList<RunReccuringBackgoundJobModel> Kept { get { lock (_jobs) return _jobs.Values.Select(j => j.Job).ToList(); } }

    public APIResult Keep(RunReccuringBackgoundJobModel job)
    {
        var minutes = job.Cron.Split(' ')[0] is var field && field.StartsWith("*/") && int.TryParse(field[2..], out var step) ? step : 1;
        var period = TimeSpan.FromMinutes(minutes);
        lock (_jobs)
        {
            if (_jobs.Remove(job.JobName, out var old)) old.Timer.Dispose();
            _jobs[job.JobName] = (job, new Timer(_ => actions.RunAction(job.ActionRequest), null, period, period));
        }
        return new APIResult { Success = true };
    }
}
