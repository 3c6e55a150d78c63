/*
 * Names what the telemetry records: session kinds, event kinds, the detail keys that go with
 * sessions and events, and value lists for some of those keys. ITelemetry takes TelemetrySession,
 * TelemetryEvent and the two detail enums directly. The remaining enums list values that pair by
 * name with a detail key, such as TelemetryInstallKindEnum with InstallKind and
 * TelemetryResultValueEnum with Result.
 */
namespace DSASharedCore.Models
{
    // Telemetry sessions, events and their details are reported by member name.

    public enum TelemetrySession
    {
        /// <summary>
        /// Passed to BeginSession and RecordSingleEvent. UnhandledException also appears in
        /// TelemetryEvent; the two enums are separate types, so sharing the name causes no clash.
        /// </summary>
        AppProcessStartup,
        AppProcessStartupDetails,
        AppStart,
        Main,
        RestApi,
        Scan,
        Settings,
        ShowSettingsWndSettings,
        TrayPolling,
        TroublesomeErrors,
        UnhandledException,
        Update,
        UpdatePoll,
        UserActionsInMenu
    }

    /// <summary>
    /// Used as dictionary keys in the session-detail overloads, so each key carries at most one
    /// value per call.
    /// </summary>
    public enum TelemetrySessionDetail
    {
        ActionSourceTrayMenu,
        AppAction,
        AppName,
        Main,
        RestApiName,
        ShowSettingsWndSource,
        UpdateType
    }

    public enum TelemetryEvent
    {
        CorsBad,
        CorsMissing,
        DispatcherFailure,
        DispatcherInvalidArguments,
        DispatcherResponse,
        DispatcherUnsupportedApiVersion,
        DispatcherUnsupportedMethod,
        DownloadProductSelection,
        Errors_HandledException,
        FailedToParse,
        GenericRestApiCallSuccess,
        HandledException,
        HandledExceptionOccurred,
        InstallFailed,
        InstallProductSelection,
        LegacyReferrerCheckBad,
        LegacyReferrerCheckMissing,
        ScanFailure,
        ScanResult,
        SettingChanged,
        TrayPollFailed,
        UnhandledException,
        UnhandledExceptionOccurred,
        UpdateError,
        UpdatePoll,
        UpdateSuccess,
        UserActions_Exit,
        UserActions_GoToDsa,
        UserActions_OpenSettings,
        UserActions_OpenUserJourneyPrompt,
        UserActions_VisitFAQ,
        UserActions_VisitSupport
    }

    /// <summary>
    /// Keys of the event-detail dictionaries, so each key appears at most once per recorded event.
    /// </summary>
    public enum TelemetryEventDetail
    {
        AppName,
        DeviceIdDev,
        DeviceIdPid,
        DeviceIdRev,
        DeviceIdSubsys,
        DeviceIdVen,
        DeviceIdVid,
        DownloadKind,
        DownloadProductCount,
        DownloadProductId,
        ErrorType,
        ExceptionKind,
        ExceptionType,
        ExceptionTypeName,
        HandledExceptionKind,
        InstallKind,
        InstallExitCode,
        IsLocalDcaUsed,
        LanguageString,
        LanguageValue,
        RestApiFailureKind,
        RestApiName,
        Result,
        ScanFailureKind,
        SelfUpdateIsLatest,
        SettingKind,
        SettingValue,
        TrayPollingFailureKind,
        UpdateCount,
        UpdateCurrentVersion,
        UpdateLatestVersion,
        UserLanguage
    }

    /// <summary>
    /// Values for the AppName key, which exists both as a session detail and as an event detail.
    /// </summary>
    public enum TelemetryAppNameValueEnum
    {
        Service,
        Tray,
        Update
    }

    /// <summary>
    /// Values for the RestApiName key, present as both a session and an event detail.
    /// </summary>
    public enum TelemetryRestApiNameValueEnum
    {
        Dispatcher,
        Download,
        DownloadCancel,
        DownloadProgress,
        GetProductsAndDownloads,
        Install,
        InstallCancel,
        InstallProgress,
        Invalid,
        Ping,
        ReportSave,
        SelfUpdateIsLatest,
        SelfUpdateUpdate,
        TestImage
    }

    /// <summary>
    /// One member for each ISettingsRead getter and for each setter of the same settings on IDsa,
    /// seven in all. A new setting needs a member here to be reported as a SettingKind.
    /// </summary>
    public enum TelemetrySettingKindEnum
    {
        LogDirectory,
        DownloadDirectory,
        ConcurrentDownloads,
        AutoCheckScanFrequency,
        Language,
        SourceEnvironment,
        OverrideIntelDetection
    }

    /// <summary>
    /// Declares no members, as do the three other empty enums below.
    /// </summary>
    public enum TelemetryExternalApiNameValueEnum
    {
    }

    public enum TelemetryUserActionValueEnum
    {
        ShowSettingsWindow,
        TrayMenuDcaToggleOptIn,
        TrayMenuExit,
        TrayMenuFAQ,
        TrayMenuGetSupport,
        TrayMenuGoToDsa,
        TrayMenuOpenSettings
    }

    public enum TelemetryRestApiFailureKindEnum
    {
        HttpRestException,
        NoDispatcherResponseTimeout,
        NoInternet,
        NotResolvedDownloadDirectory
    }

    public enum TelemetryOemCustomizedValueEnum
    {
    }

    public enum TelemetryResultValueEnum
    {
        Failure,
        Success
    }

    /// <summary>
    /// All or Selected distinguishes a bulk download from a chosen one; TelemetryInstallKindEnum
    /// does the same for installs.
    /// </summary>
    public enum TelemetryDownloadKindEnum
    {
        All,
        Selected
    }

    public enum TelemetryInstallKindEnum
    {
        All,
        Selected
    }

    /// <summary>
    /// Poll and RestApi match the two ways the update service is reached: ISelfUpdate for its own
    /// poll, IUpdate for the REST API.
    /// </summary>
    public enum TelemetryUpdateKindEnum
    {
        Poll,
        RestApi
    }

    public enum TelemetryExternalApiFailureKindEnum
    {
    }

    /// <summary>
    /// Values for the TrayPollingFailureKind key.
    /// </summary>
    public enum TelemetryTrayPollErrorKindEnum
    {
        DsaEndpointNotFound,
        Exception
    }

    /// <summary>
    /// Values for the HandledExceptionKind key.
    /// </summary>
    public enum TelemetryHandledExceptionKindEnum
    {
        GetLanguageSetting,
        LocalDcaToggleExecutionFailure,
        OpenSettingsFailure,
        OtherDetection,
        RestartScanData,
        SetLanguage
    }

    public enum TelemetryUnexpectedDataKindEnum
    {
    }
}
