/*
 * Treats the app as the host drives it: install, update, the three uninstall phases and the
 * recurring scheduled job. The tests check the collections and settings the workspace database
 * holds after each step.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.Tuition.Constants;
using Dorravel.Workspace.App.Tuition.Helpers;

namespace Tuition.Tests;

/// <summary>The app as the host sees it: install, update, uninstall and the scheduled work.</summary>
public class AppJobTests
{
    [Fact]
    public async Task Install_creates_every_collection_and_seeds_the_settings()
    {
        var host = await Host.Create();

        // The collection list is compared after sorting because the database may list collections
        // in any order.
        Assert.Equal(TuitionCollections.InstallOrder.Order(), ((List<string>)host.Workspace.Database.CollectionsList().Data!).Order());
        Assert.Equal(11, host.Workspace.Database.CollectionInformation.Count);
        // Every default setting key and value is seeded exactly, with nothing extra.
        Assert.Equal(TuitionSettingKeys.Defaults, host.Rows("SETTINGS").ToDictionary(r => r.Str("Key"), r => r.Str("Value")));
        Assert.Equal("HWS_COMPONENT_LOADED", host.App.Status!.Message);
        Assert.Equal("HWS_APP_TUITION", host.App.GetCode());
        Assert.True(host.App.SaveConfiguration(new()).Success);
    }

    [Fact]
    public async Task InstallUpdate_creates_missing_collections_declares_isolation_and_seeds_settings()
    {
        var host = await Host.Create();
        // One collection and all settings rows are removed to show that InstallUpdate restores
        // both.
        host.Workspace.Database.DeleteCollection(new DeleteCollectionModel { Collection = TuitionCollections.Payouts });
        host.Workspace.Database.Delete(new DeleteRecordsByConditionsModel { Collection = TuitionCollections.Settings });

        Assert.True((await host.App.InstallUpdate(host.Workspace)).Success);

        Assert.Contains(TuitionCollections.Payouts, (List<string>)host.Workspace.Database.CollectionsList().Data!);
        Assert.All(TuitionCollections.InstallOrder, c => Assert.Equal("None", host.Workspace.Database.IsolationOf(c)));
        Assert.Equal(9, host.Rows("SETTINGS").Count);
    }

    [Fact]
    public async Task UnInstall_removes_collection_information_then_collections()
    {
        var host = await Host.Create();

        // The three phases run in order: PreUnInstall, Data, then Schema. The collection
        // information is gone after Data, and the collections themselves are gone only after
        // Schema.
        Assert.True((await host.App.UnInstall(HWSUnInstallationPhase.PreUnInstall, host.Workspace)).Success);
        Assert.True((await host.App.UnInstall(HWSUnInstallationPhase.Data, host.Workspace)).Success);
        Assert.Empty(host.Workspace.Database.CollectionInformation);
        Assert.True((await host.App.UnInstall(HWSUnInstallationPhase.Schema, host.Workspace)).Success);
        Assert.Empty((List<string>)host.Workspace.Database.CollectionsList().Data!);
    }

    [Fact]
    public async Task The_registered_recurring_job_reminds_and_completes_lessons()
    {
        // This test uses Host.First rather than a fresh host, and waits for the app to register
        // its recurring job.
        var host = Host.First;
        var job = host.Workspace.Jobs.Kept.SingleOrDefault();
        // Registration can finish after the host is returned, so the loop polls for up to 300 ×
        // 100 ms, about 30 seconds, before failing.
        for (var waited = 0; job == null && waited < 300; waited++)
        {
            await Task.Delay(100);
            job = host.Workspace.Jobs.Kept.SingleOrDefault();
        }
        Assert.NotNull(job);
        Assert.Equal("*/10 * * * *", job.Cron);
        var booking = await host.Book(Host.Monday);

        // Twenty hours before the start lies inside the 24-hour reminder window, so a run now
        // sends the first reminder.
        host.Now = Host.Monday.AddHours(-20);
        var run = await host.Workspace.RunAction(job.ActionRequest);
        Assert.Equal("HWS_APP_TUITION_SCHEDULED_WORK_RUN", run.Message);
        Assert.Contains(host.MailsTo("sam@example.com"), s => s.StartsWith("Live Tuition: Reminder"));

        // Five hours after the start the lesson is finished, so the run completes it and records
        // the 17 net earning from the 20-credit lesson.
        host.Now = Host.Monday.AddHours(5);
        await host.Workspace.RunAction(job.ActionRequest);
        Assert.Equal("Completed", host.Rows("BOOKINGS").Single(b => b.Id() == booking).Str("Status"));
        Assert.Equal(17m, host.Rows("EARNINGS").Single().Dec("NetGbp"));
    }
}
