// Stand-in for the host platform's email provider: mails go to an outbox and are printed.
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Email;

namespace Dorravel.Workspace.Abstractions.Email;

public record Mail(string To, string Subject, string Body);

public class EmailProvider
{
    private readonly List<Mail> _outbox = new();

    public IReadOnlyList<Mail> Outbox { get { lock (_outbox) return _outbox.ToList(); } }

    public APIResult Send(SendEmailAsyncModel model)
    {
        foreach (var to in model.EmailRequest.Receivers)
        {
            lock (_outbox) _outbox.Add(new Mail(to, model.EmailRequest.Subject, model.EmailRequest.Body));
            Console.WriteLine(JsonSerializer.Serialize(new { Mail = new { To = to, model.EmailRequest.Subject } }));
        }
        return new APIResult { Success = true };
    }
}
