/*
 * Exposes a WCF service whose operations forward to the application's install, download, scan and
 * settings components. Dsa implements the four service contracts declared below, plus IDsa.
 * Install and download operations create a new Install or Download object on each call and pass
 * the session and record identifiers straight through. Scan and settings operations go through the
 * static DsaApp members. The settings setters catch and log any exception so the call completes
 * normally, while the install, download and scan operations let exceptions propagate to the WCF
 * runtime.
 */
using System;
using System.ServiceModel;

using DSASharedCore;

using DSARestService;

using DSAServiceCore;
using DSAServiceCore.WcfModels;

using DSASharedCore.Models;

namespace DSACommunicationService
{
    /// <summary>
    /// Holds no fields, so every operation is stateless here; any state lives in the objects and
    /// DsaApp members it calls into.
    /// </summary>
    public class Dsa : IDsa, ISettings, IDownload, IInstall, INotification
    {
        /// <summary>
        /// A fresh Install object is made per call, so nothing is kept between this call and
        /// SetArchiveExtractPath; exceptions are not caught and reach the caller as a WCF fault.
        /// </summary>
        public InstallDetail GetInstallDetail(ulong sessionId, int recordId)
        {
            return new Install().GetInstallDetail(sessionId, recordId);
        }

        public void SetArchiveExtractPath(ulong sessionId, int recordId, string extractPath)
        {
            new Install().SetArchiveExtractPath(sessionId, recordId, extractPath);
        }

        /// <summary>
        /// Uses its own short-lived Download object, like the install operations, with no exception
        /// handling.
        /// </summary>
        public void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory)
        {
            new Download().SetSessionDownloadDirectory(sessionId, downloadDirectory);
        }

        // Gets the last scan details
        public AutoDetectDetails GetLastScanDetails()
        {
            // Reads from the shared DsaApp.AutoCheckScan instance rather than a per-call object,
            // so all callers see the same scan state.
            return DsaApp.AutoCheckScan.GetAutoDetectDetails();
        }

        // This method should be called to write a LogDirectory setting notification to DSA.
        public void SetLogDirectorySetting(string value)
        {
            // Every settings setter follows this same pattern: call the matching DsaApp.Settings
            // method and swallow any exception after logging it.
            try
            {
                DsaApp.Settings.SetLogDirectory(value);
            }
            catch (Exception e)
            {
                // The exception is logged with this type and the operation name but not rethrown,
                // so a rejected or failed value shows up only in the log, never to the WCF caller.
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetLogDirectorySetting));
            }
        }

        // This method should be called to write a DownloadDirectory setting notification to DSA.
        public void SetDownloadDirectorySetting(string value)
        {
            try
            {
                DsaApp.Settings.SetDownloadDirectory(value);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetDownloadDirectorySetting));
            }
        }

        // This method should be called to write a ConcurrentDownloads setting notification to DSA.
        public void SetConcurrentDownloadsSetting(int value)
        {
            try
            {
                DsaApp.Settings.SetConcurrentDownloads(value);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetConcurrentDownloadsSetting));
            }
        }

        // This method should be called to write a AutoCheckScanFrequency setting notification to DSA.
        public void SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency value)
        {
            try
            {
                DsaApp.Settings.SetAutoCheckScanFrequency(value);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetAutoCheckScanFrequencySetting));
            }
        }

        // This method should be called to write a LanguageSetting setting notification to DSA.
        public void SetLanguageSetting(LanguageSetting value)
        {
            try
            {
                DsaApp.Settings.SetLanguageSetting(value);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetLanguageSetting));
            }
        }

        // This method should be called to write a SourceEnvironment setting notification to DSA.
        public void SetSourceEnvironmentSetting(SourceEnvironment value)
        {
            try
            {
                DsaApp.Settings.SetSourceEnvironment(value);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetSourceEnvironmentSetting));
            }
        }

        // This method should be called to write a OverrideIntelDetection setting notification to DSA.
        public void SetOverrideIntelDetectionSetting(bool value)
        {
            try
            {
                DsaApp.Settings.SetOverrideIntelDetection(value);
            }
            catch (Exception e)
            {
                DsaSharedCore.Logging.TraceError(e, GetType(), string.Empty, nameof(SetOverrideIntelDetectionSetting));
            }
        }
    }

    /// <summary>
    /// Only members marked OperationContract are callable over WCF; a new setting needs an entry
    /// here and a matching implementation in Dsa, which the compiler enforces.
    /// </summary>
    [ServiceContract]
    public interface ISettings
    {
        [OperationContract]
        void SetLogDirectorySetting(string value);

        [OperationContract]
        void SetDownloadDirectorySetting(string value);

        [OperationContract]
        void SetConcurrentDownloadsSetting(int value);

        [OperationContract]
        void SetAutoCheckScanFrequencySetting(AutoCheckScanFrequency value);

        [OperationContract]
        void SetLanguageSetting(LanguageSetting value);

        [OperationContract]
        void SetSourceEnvironmentSetting(SourceEnvironment value);

        [OperationContract]
        void SetOverrideIntelDetectionSetting(bool value);
    }

    /// <summary>
    /// Separate contract so download operations can be exposed independently of the settings ones.
    /// </summary>
    [ServiceContract]
    public interface IDownload
    {
        [OperationContract]
        void SetSessionDownloadDirectory(ulong sessionId, string downloadDirectory);
    }

    /// <summary>
    /// GetInstallDetail returns an InstallDetail, so that type must be serializable for WCF to send
    /// it.
    /// </summary>
    [ServiceContract]
    public interface IInstall
    {
        [OperationContract]
        InstallDetail GetInstallDetail(ulong sessionId, int recordId);

        [OperationContract]
        void SetArchiveExtractPath(ulong sessionId, int recordId, string extractPath);
    }

    /// <summary>
    /// Currently only a pull operation for the latest scan details, served by GetLastScanDetails
    /// above.
    /// </summary>
    [ServiceContract]
    public interface INotification
    {
        [OperationContract]
        AutoDetectDetails GetLastScanDetails();
    }
}
