// Stand-in for the host platform's core types: results, codes, action requests and the app base.
using System.Text.Json;

namespace Dorravel.Workspace.Abstractions.Core;

public class APIResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public string? AdditionalErrorInformation { get; set; }
    public object? Data { get; set; }
    public object? Meta { get; set; }
}

public class ErrorCode(string? code, string? message, string? additionalErrorInformation, string? type)
{
    public string? Code { get; set; } = code;
    public string? Message { get; set; } = message;
    public string? AdditionalErrorInformation { get; set; } = additionalErrorInformation;
    public string? Type { get; set; } = type;

    public APIResult GetAPIResult(string? additionalErrorInformation = null) => new()
    {
        Success = false, ErrorCode = Code, Message = Message,
        AdditionalErrorInformation = additionalErrorInformation ?? AdditionalErrorInformation,
    };
}

public class SuccessCode(string? code, string? message, string? additionalSuccessInformation, string? type)
{
    public string? Code { get; set; } = code;
    public string? Message { get; set; } = message;
    public string? AdditionalSuccessInformation { get; set; } = additionalSuccessInformation;
    public string? Type { get; set; } = type;

    public APIResult GetAPIResult(object? data = null, object? meta = null) => new() { Success = true, Message = Message, Data = data, Meta = meta };
}

public class ErrorCodes
{
    private static readonly ErrorCodes Instance = new();
    public static ErrorCodes Get() => Instance;
    public GenericErrorCodes Generic() => GenericErrorCodes.Instance;
}

public class GenericErrorCodes
{
    internal static readonly GenericErrorCodes Instance = new();
    public readonly ErrorCode GENERIC = new("HWS_GENERIC", "HWS_GENERIC", null, "Generic");
}

public class SuccessCodes
{
    private static readonly SuccessCodes Instance = new();
    public static SuccessCodes Get() => Instance;
    public WorkspaceSuccessCodes DorravelWorkspace() => WorkspaceSuccessCodes.Instance;
    public CoreSuccessCodes Core() => CoreSuccessCodes.Instance;
}

public class WorkspaceSuccessCodes
{
    internal static readonly WorkspaceSuccessCodes Instance = new();
    private static SuccessCode S(string name) => new($"HWS_{name}", $"HWS_{name}", null, "Workspace");
    public readonly SuccessCode COMPONENT_LOADED = S("COMPONENT_LOADED");
    public readonly SuccessCode PRE_INSTALLED = S("PRE_INSTALLED");
    public readonly SuccessCode SCHEMA_INSTALLED = S("SCHEMA_INSTALLED");
    public readonly SuccessCode DATA_PHASE_COMPLETED = S("DATA_PHASE_COMPLETED");
    public readonly SuccessCode COMPONENT_INSTALLED = S("COMPONENT_INSTALLED");
    public readonly SuccessCode PRE_UN_INSTALLED = S("PRE_UN_INSTALLED");
    public readonly SuccessCode DATA_UN_INSTALLED = S("DATA_UN_INSTALLED");
    public readonly SuccessCode SCHEMA_UN_INSTALLED = S("SCHEMA_UN_INSTALLED");
    public readonly SuccessCode COMPONENT_UNINSTALLED = S("COMPONENT_UNINSTALLED");
}

public class CoreSuccessCodes
{
    internal static readonly CoreSuccessCodes Instance = new();
    public readonly SuccessCode CONFIGURATION_SET_SUCCESSFULLY = new("HWS_CONFIGURATION_SET_SUCCESSFULLY", "HWS_CONFIGURATION_SET_SUCCESSFULLY", null, "Core");
}

/// <summary>Action ids; each provider's set is an extension in that provider's namespace.</summary>
public class Actions
{
    private static readonly Actions Instance = new();
    public static Actions Get() => Instance;
    public ProviderActions Provider() => ProviderActions.Instance;
}

public class ProviderActions
{
    internal static readonly ProviderActions Instance = new();
}

public class DorravelWorkspaceComponentActionRequest
{
    public string Action { get; set; } = "";
    public object? Data { get; set; }
}

public interface IComponentContext
{
    IComponentActions Actions { get; }
    IComponentStorage Storage { get; }
}

public interface IComponentActions
{
    Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request, object? caller = null);
}

public interface IComponentStorage
{
    string ReadFileFromInstallation(string name);
}

public enum HWSInstallationPhase { PreInstall, Schema, Data }
public enum HWSUnInstallationPhase { PreUnInstall, Data, Schema }

public abstract class DorravelWorkspaceAppBase
{
    public APIResult? Status { get; set; }
    public abstract string GetCode();
    public abstract void Load();
    public abstract APIResult SaveConfiguration(Dictionary<string, object> configs);
    public abstract Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null);
    public abstract Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null);
    public abstract Task<APIResult> UnInstall(HWSUnInstallationPhase phase, IComponentContext componentContext);
}

public static class ActionHelper
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Reads an action payload (a model, a dictionary or JSON) as T.</summary>
    public static T? DeserializeSingleValue<T>(object? value) => value switch
    {
        null => default,
        T typed => typed,
        JsonElement element => element.Deserialize<T>(Options),
        _ => JsonSerializer.SerializeToElement(value).Deserialize<T>(Options),
    };
}
