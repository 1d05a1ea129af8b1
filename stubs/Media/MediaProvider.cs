// Stand-in for the host platform's media provider: uploaded files known by id.
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Media;

namespace Dorravel.Workspace.Abstractions.Media;

public record MediaFile(Guid Id, string Visibility, Guid CreatedBy, string Url);

public class MediaProvider
{
    private readonly Dictionary<Guid, MediaFile> _files = new();

    public void Add(MediaFile file) { lock (_files) _files[file.Id] = file; }

    private MediaFile? Find(Guid id) { lock (_files) return _files.GetValueOrDefault(id); }

    private static APIResult Missing(Guid id) => ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Media {id} does not exist");

    public APIResult GetMediaById(object? data)
    {
        var id = ActionHelper.DeserializeSingleValue<GetMediaUrlByIdModel>(data)?.Id ?? Guid.Empty;
        return Find(id) is { } file
            ? new APIResult { Success = true, Data = new Dictionary<string, object?> { ["Id"] = file.Id, ["Visibility"] = file.Visibility, ["CreatedBy"] = file.CreatedBy } }
            : Missing(id);
    }

    public APIResult GetMediaUrlById(GetMediaUrlByIdModel model) =>
        Find(model.Id) is { } file ? new APIResult { Success = true, Data = file.Url } : Missing(model.Id);
}
