namespace Dorravel.Workspace.App.Tuition.Constants;

/// <summary>
/// Every external action id the module calls on another module, kept in one place.
/// </summary>
public static class ExternalActions
{
    /// <summary>
    /// These must match the ids the other modules register, character for character.
    /// </summary>
    public const string WalletDeduct = "HWS_APP_DIGITAL_WALLET_DEDUCT_CREDITS";
    public const string WalletDeposit = "HWS_APP_DIGITAL_WALLET_DEPOSIT_CREDITS";
    public const string WalletBalance = "HWS_APP_DIGITAL_WALLET_GET_WALLET_BALANCE";

    public const string RegisterRecurringJob = "HWS_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";
    public const string SetCollectionIsolation = "HWS_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION";

    /// <summary>
    /// This module registers this id itself as its recurring job.
    /// </summary>
    public const string RunScheduledWork = "HWS_APP_TUITION_RUN_SCHEDULED_WORK";   // our own recurring job
}
