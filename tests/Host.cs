using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition;
using Dorravel.Workspace.App.Tuition.Helpers;
using Microsoft.Extensions.Logging.Abstractions;

namespace Tuition.Tests;

/// <summary>The app created, registered and installed in the stand-in workspace, as the example does it.</summary>
public sealed class Host
{
    public static readonly Guid Admin = Guid.Parse("cccccccc-0000-0000-0000-000000000001");
    public static readonly Guid Student = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    public static readonly Guid TutorUser = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000001");
    /// <summary>A Monday lesson start, inside the booking window seen from <see cref="Now"/>.</summary>
    public static readonly DateTime Monday = new(2030, 1, 7, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>The first app of the process: the only one whose constructor registers the recurring job.</summary>
    public static readonly Host First = CreateMarket().GetAwaiter().GetResult();

    // Makes the type initialise before any app is created, so First's app is the first one.
    static Host() { }

    public WorkspaceHost Workspace { get; } = new();
    public TuitionApp App { get; }
    public DateTime Now { get; set; } = new(2030, 1, 1, 8, 0, 0, DateTimeKind.Utc);
    public Guid Subject, Tutor, Lesson, Marking;

    private Host()
    {
        App = new TuitionApp(Workspace, Workspace.HttpContextAccessor, NullLogger<TuitionApp>.Instance) { UtcNow = () => Now };
        Workspace.Register(App);
        Workspace.AddAccount(new Account(Student, "sam", "Sam Student", "sam@example.com"));
        Workspace.AddAccount(new Account(TutorUser, "ada", "Ada Tutor", "ada@example.com"));
    }

    public static async Task<Host> Create()
    {
        var host = new Host();
        foreach (var phase in new[] { HWSInstallationPhase.PreInstall, HWSInstallationPhase.Schema, HWSInstallationPhase.Data })
            Assert.True((await host.App.Install(phase, host.Workspace)).Success);
        host.App.Load();
        return host;
    }

    /// <summary>A subject, a published tutor free on Mondays 09:00-17:00 (London), a 60-minute lesson at
    /// 20 coins, a marking offering at 10 coins, and a student holding 100 coins.</summary>
    public static async Task<Host> CreateMarket()
    {
        var host = await Create();
        await host.Ok(Admin, "HWS_APP_TUITION_ADMIN_SAVE_SUBJECT", new { Name = "Mathematics", Slug = "maths" });
        host.Subject = host.Rows("SUBJECTS").Single().Id();
        host.Tutor = (await host.Ok(Admin, "HWS_APP_TUITION_ADMIN_SAVE_TUTOR", new
        {
            UserId = TutorUser, Slug = "ada", DisplayName = "Ada Tutor", Timezone = "Europe/London",
            ContactEmail = "ada@example.com", CommissionPercent = 15m, IsPublished = true,
        })).GetProperty("Id").GetGuid();
        await host.Ok(TutorUser, "HWS_APP_TUITION_SET_TUTOR_OWN_AVAILABILITY", new { Rules = new[] { new { Weekday = 0, StartTime = "09:00", EndTime = "17:00" } } });
        await host.Ok(TutorUser, "HWS_APP_TUITION_SAVE_TUTOR_OWN_OFFERING", new { Subject = host.Subject, Kind = "Lesson", Title = "Algebra", DurationMinutes = 60, CreditPrice = 20m });
        await host.Ok(TutorUser, "HWS_APP_TUITION_SAVE_TUTOR_OWN_OFFERING", new { Subject = host.Subject, Kind = "Marking", Title = "Essay", CreditPrice = 10m });
        host.Lesson = host.Rows("OFFERINGS").Single(o => o.Str("Kind") == "Lesson").Id();
        host.Marking = host.Rows("OFFERINGS").Single(o => o.Str("Kind") == "Marking").Id();
        await host.Coins(Student, 100m);
        return host;
    }

    public Task<APIResult> Call(Guid? user, string action, object? data = null) => Workspace.RunAs(user, action, data ?? new { });

    /// <summary>Runs a request that must succeed and hands back its Data as JSON.</summary>
    public async Task<JsonElement> Ok(Guid? user, string action, object? data = null)
    {
        var result = await Call(user, action, data);
        Assert.True(result.Success, $"{action}: {result.ErrorCode} {result.AdditionalErrorInformation}");
        return JsonSerializer.SerializeToElement(result.Data);
    }

    /// <summary>Runs a request that must fail and hands back its error code.</summary>
    public async Task<string?> Error(Guid? user, string action, object? data = null)
    {
        var result = await Call(user, action, data);
        Assert.False(result.Success, action);
        return result.ErrorCode;
    }

    public Task Coins(Guid user, decimal amount) => Ok(user, "HWS_APP_DIGITAL_WALLET_DEPOSIT_CREDITS", new { UserId = user, Amount = amount, WalletCode = "tuition_coins" });

    public decimal Balance(Guid user) => Workspace.Wallet.BalanceOf(user, "tuition_coins");

    public async Task<Guid> Book(DateTime start, Guid? offering = null)
        => (await Ok(Student, "HWS_APP_TUITION_CREATE_BOOKING", new { Offering = offering ?? Lesson, StartUtc = start, StudentTimezone = "Europe/London" }))
            .GetProperty("Booking").GetProperty("Id").GetGuid();

    public async Task<Guid> Submit()
    {
        var file = Guid.NewGuid();
        Workspace.Media.Add(new(file, "Private", Student, $"https://files.example/{file}"));
        return (await Ok(Student, "HWS_APP_TUITION_CREATE_SUBMISSION", new { Offering = Marking, Title = "My essay", FileId = file }))
            .GetProperty("Submission").GetProperty("Id").GetGuid();
    }

    /// <summary>The stored rows of HWS_APP_TUITION_{name}.</summary>
    public List<Dictionary<string, object?>> Rows(string name) =>
        (List<Dictionary<string, object?>>)Workspace.Database.GetRecords(new GetRecordsModel { Collection = "HWS_APP_TUITION_" + name }).Data!;

    public List<string> MailsTo(string address) => Workspace.Email.Outbox.Where(m => m.To == address).Select(m => m.Subject).ToList();
}
