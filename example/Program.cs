// The host's part: starts the app in the stand-in workspace, then runs the JSON lines read from standard input.
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.App.Tuition;
using Microsoft.Extensions.Logging;

var host = new WorkspaceHost();
using var logging = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
var app = new TuitionApp(host, host.HttpContextAccessor, logging.CreateLogger<TuitionApp>());
host.Register(app);

foreach (var phase in new[] { HWSInstallationPhase.PreInstall, HWSInstallationPhase.Schema, HWSInstallationPhase.Data })
    Console.WriteLine(JsonSerializer.Serialize(await app.Install(phase, host)));
app.Load();
Console.WriteLine(JsonSerializer.Serialize(app.Status));

while (Console.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    var input = JsonDocument.Parse(line).RootElement;
    if (input.TryGetProperty("Account", out var account))
        host.AddAccount(account.Deserialize<Account>()!);
    else if (input.TryGetProperty("Media", out var media))
        host.Media.Add(media.Deserialize<MediaFile>()!);
    else
    {
        Guid? user = input.TryGetProperty("User", out var id) ? id.GetGuid() : null;
        var data = input.TryGetProperty("Data", out var payload) ? payload.Clone() : (object?)null;
        Console.WriteLine(JsonSerializer.Serialize(await host.RunAs(user, input.GetProperty("Action").GetString()!, data)));
    }
}
