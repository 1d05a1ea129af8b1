// Stand-in for the host platform's provider contracts: action ids, request models and error codes.
using System.Security.Claims;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Abstractions.Providers.Database
{
    public class DatabaseActions
    {
        internal static readonly DatabaseActions Instance = new();
        public string GetCollectionsList => "HWS_PROVIDER_DATABASE_GET_COLLECTIONS_LIST";
        public string CreateCollectionUsingDefinitionFileObject => "HWS_PROVIDER_DATABASE_CREATE_COLLECTION_USING_DEFINITION_FILE_OBJECT";
        public string DeleteCollection => "HWS_PROVIDER_DATABASE_DELETE_COLLECTION";
        public string InsertCollectionInformation => "HWS_PROVIDER_DATABASE_INSERT_COLLECTION_INFORMATION";
        public string DeleteCollectionInformation => "HWS_PROVIDER_DATABASE_DELETE_COLLECTION_INFORMATION";
        public string GetRecords => "HWS_PROVIDER_DATABASE_GET_RECORDS";
        public string InsertRecord => "HWS_PROVIDER_DATABASE_INSERT_RECORD";
        public string UpdateRecordsByConditions => "HWS_PROVIDER_DATABASE_UPDATE_RECORDS_BY_CONDITIONS";
        public string DeleteRecordsByConditions => "HWS_PROVIDER_DATABASE_DELETE_RECORDS_BY_CONDITIONS";
    }

    public class DatabaseErrorCodes
    {
        internal static readonly DatabaseErrorCodes Instance = new();
        public readonly ErrorCode ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES = new("HWS_PROVIDER_DATABASE_ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES", "HWS_PROVIDER_DATABASE_ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES", null, "Database");
    }

    public static class DatabaseExtensions
    {
        public static DatabaseActions Database(this ProviderActions provider) => DatabaseActions.Instance;
        public static DatabaseErrorCodes Database(this ErrorCodes codes) => DatabaseErrorCodes.Instance;
    }

    public enum AttributeCondition { Equals }

    public class DatabaseQuerySearchItem
    {
        public string Name { get; set; } = "";
        public AttributeCondition Condition { get; set; }
        public object? Value { get; set; }
        public bool CaseSensitive { get; set; }
    }

    public class SelectSettings { }

    public class GetRecordsModel
    {
        public string Collection { get; set; } = "";
        public List<DatabaseQuerySearchItem> Parameters { get; set; } = new();
        public SelectSettings? SelectSettings { get; set; }
    }

    public class InsertRecordModel
    {
        public string Collection { get; set; } = "";
        public Dictionary<string, object?> Data { get; set; } = new();
    }

    public class UpdateRecordsByConditionsModel
    {
        public string Collection { get; set; } = "";
        public Dictionary<string, object?> Data { get; set; } = new();
        public List<DatabaseQuerySearchItem> Parameters { get; set; } = new();
    }

    public class DeleteRecordsByConditionsModel
    {
        public string Collection { get; set; } = "";
        public List<DatabaseQuerySearchItem> Parameters { get; set; } = new();
    }

    public class CreateCollectionUsingDefinitionFileObjectModel { public string CollectionDefinition { get; set; } = ""; }
    public class InsertCollectionInformationModel { public string CollectionDefinition { get; set; } = ""; }
    public class DeleteCollectionInformationModel { public string Code { get; set; } = ""; public string CollectionName { get; set; } = ""; }
    public class DeleteCollectionModel { public string Collection { get; set; } = ""; }
}

namespace Dorravel.Workspace.Abstractions.Providers.Authentication
{
    public class AuthenticationActions
    {
        internal static readonly AuthenticationActions Instance = new();
        public string GetUserId => "HWS_PROVIDER_AUTHENTICATION_GET_USER_ID";
        public string GetCurrentAccount => "HWS_PROVIDER_AUTHENTICATION_GET_CURRENT_ACCOUNT";
    }

    public static class AuthenticationExtensions
    {
        public static AuthenticationActions Authentication(this ProviderActions provider) => AuthenticationActions.Instance;
    }

    public class GetUserIdModel { public ClaimsPrincipal? User { get; set; } }
}

namespace Dorravel.Workspace.Abstractions.Providers.Email
{
    public class EmailActions
    {
        internal static readonly EmailActions Instance = new();
        public string SendEmailAsync => "HWS_PROVIDER_EMAIL_SEND_EMAIL_ASYNC";
    }

    public static class EmailExtensions
    {
        public static EmailActions Email(this ProviderActions provider) => EmailActions.Instance;
    }

    public class EmailRequest
    {
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public List<string> Receivers { get; set; } = new();
    }

    public class SendEmailAsyncModel { public EmailRequest EmailRequest { get; set; } = new(); }
}

namespace Dorravel.Workspace.Abstractions.Providers.Media
{
    public class MediaActions
    {
        internal static readonly MediaActions Instance = new();
        public string GetMediaUrlById => "HWS_PROVIDER_MEDIA_GET_MEDIA_URL_BY_ID";
    }

    public static class MediaExtensions
    {
        public static MediaActions Media(this ProviderActions provider) => MediaActions.Instance;
    }

    public class GetMediaUrlByIdModel { public Guid Id { get; set; } }
}

namespace Dorravel.Workspace.Abstractions.Providers.BackgroundJobs
{
    public class RunReccuringBackgoundJobModel
    {
        public string JobName { get; set; } = "";
        public string Cron { get; set; } = "";
        public DorravelWorkspaceComponentActionRequest ActionRequest { get; set; } = new();
    }
}
