/*
 * Holds named string constants, each set through nameof so that its value is exactly its own
 * identifier. Because they are const, their values are copied into callers at compile time, so a
 * changed value reaches another assembly only when that assembly is rebuilt. Renaming a constant
 * also changes the string it carries, so any code comparing these strings must use the same name.
 */
namespace SuperWatchDog.Shared.Ipc;

public static class IpcCommands
{
    /// <summary>
    /// Each value matches its constant's name; for example, QueryStatus holds the string
    /// "QueryStatus".
    /// </summary>
    public const string QueryStatus = nameof(QueryStatus);
    public const string ExecuteProtection = nameof(ExecuteProtection);
    public const string QueueManualProtectionTrigger = nameof(QueueManualProtectionTrigger);
    public const string QueryPendingTriggerEvent = nameof(QueryPendingTriggerEvent);
    /// <summary>
    /// QueryPendingTriggerEvent, ClaimPendingTriggerEvent and CancelPendingTriggerEvent share the
    /// suffix PendingTriggerEvent, so their values differ only in the first word.
    /// </summary>
    public const string ClaimPendingTriggerEvent = nameof(ClaimPendingTriggerEvent);
    public const string CancelPendingTriggerEvent = nameof(CancelPendingTriggerEvent);
    public const string ReportUserIdleState = nameof(ReportUserIdleState);
    public const string QueryTriggerSettings = nameof(QueryTriggerSettings);
    public const string UpdateTriggerSettings = nameof(UpdateTriggerSettings);
    public const string QueryProtectionActions = nameof(QueryProtectionActions);
    public const string QueryDeviceMonitorStatus = nameof(QueryDeviceMonitorStatus);
    public const string QueryLicense = nameof(QueryLicense);
    public const string ImportLicense = nameof(ImportLicense);
    public const string RemoveLicense = nameof(RemoveLicense);
    public const string QueryVisionAgentStatus = nameof(QueryVisionAgentStatus);
    public const string QueryServiceJob = nameof(QueryServiceJob);
    public const string QueryServiceJobs = nameof(QueryServiceJobs);
    public const string QueryLogs = nameof(QueryLogs);
    public const string EnsureVisionAgentRunning = nameof(EnsureVisionAgentRunning);
    public const string UpdateProtectionActions = nameof(UpdateProtectionActions);
    public const string QuerySuperHide = nameof(QuerySuperHide);
    public const string UpdateSuperHide = nameof(UpdateSuperHide);
    public const string RegisterVault = nameof(RegisterVault);
    public const string AddExistingVault = nameof(AddExistingVault);
    public const string RemoveVaultProfile = nameof(RemoveVaultProfile);
    public const string CreateVault = nameof(CreateVault);
    /// <summary>
    /// The declaration spans two lines only for width; its value is still the single string
    /// AcknowledgeUnconfirmedVaultCreate.
    /// </summary>
    public const string AcknowledgeUnconfirmedVaultCreate =
        nameof(AcknowledgeUnconfirmedVaultCreate);
    public const string ConfirmRecoveryKeySaved = nameof(ConfirmRecoveryKeySaved);
    public const string OpenVault = nameof(OpenVault);
    public const string OpenVaultWithRecoveryKey = nameof(OpenVaultWithRecoveryKey);
    public const string ChangeVaultPassword = nameof(ChangeVaultPassword);
    public const string LockVault = nameof(LockVault);
    public const string DismountVault = nameof(DismountVault);
    public const string QueryVaultExecutorPreflight = nameof(QueryVaultExecutorPreflight);
    public const string QueryServiceState = nameof(QueryServiceState);
    /// <summary>
    /// InstallService, StartService, StopService and UninstallService each carry their own
    /// identifier as their value, the same as every other constant here.
    /// </summary>
    public const string InstallService = nameof(InstallService);
    public const string StartService = nameof(StartService);
    public const string StopService = nameof(StopService);
    public const string UninstallService = nameof(UninstallService);
}
