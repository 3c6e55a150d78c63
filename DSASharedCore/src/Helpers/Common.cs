/*
 * Collects shared helpers: fixed names and registry paths, hardware-ID patterns, version
 * comparison, service start-up, .NET release checks, localized link building and device-ID parsing
 * for telemetry. Registry reads go through RegistryController, and trace output goes through
 * DsaSharedCore.Logging, which GetInstalledDsaVersion, GetDotNetRelease and both comparers rely
 * on. Build-kind questions are passed to the settable BuildKind. The four link getters share one
 * culture-name dictionary. GetDeviceIdEventDetails runs GetSubstring over a device ID and wraps
 * each piece in a TelemetryStringValue.
 */
using DSASharedCore.Interfaces;
using DSASharedCore.Models;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Globalization;

namespace DSASharedCore.Helpers
{
    public static class Common
    {
        public const string BIOS = "BIOS";
        public const string UNKNOWN_VERSION = "UNKNOWN";

        public const string DSA_INSTALL_DIR = @"Intel\Driver and Support Assistant";
        public const string DSA_TRAY_EXE_FILENAME = "DSATray.exe";
        public const string DSA_SERVICE_HELPER_EXE_FILENAME = "DSAServiceHelper.exe";

        public const string DSA_SERVICE_NAME = "DSAService";
        public const string DSA_UPDATE_SERVICE_NAME = "DSAUpdateService";

        public const string DSA_TRAY_PROCESS_NAME = "DSATray";

        public const string TRAY_SERVICE_ENDPOINT = "net.pipe://localhost/dsatray/tray";

        public const string RESOLVE_DOWNLOAD_DIRECTORY_COMMAND = "resolve";
        public const string INSTALL_COMMAND = "install";
        public const string INSTALL_LAUNCH_COMMAND = "installstartup";
        public const string STOP_TRAY_COMMAND = "stoptray";
        public const string START_ON_REBOOT_COMMAND = "restartflag";

        public const int ERROR_EXIT_CODE = -1;

        /// <summary>
        /// Registry paths relative to a hive. The available-updates and settings paths repeat the
        /// base path as a prefix, so changing IDSA_REGISTRY_KEY means changing them too.
        /// IDSA_IMMEDIATE_REBOOT_VALUE is a value name, not a key.
        /// </summary>
        public const string IDSA_REGISTRY_KEY = @"Software\Intel\Driver and Support Assistant";
        public const string IDSA_AVAILABLE_UPDATES_KEY = @"Software\Intel\Driver and Support Assistant\Available Updates";
        public const string IDSA_SETTINGS_KEY = @"Software\Intel\Driver and Support Assistant\Settings";
        public const string IDSA_IMMEDIATE_REBOOT_VALUE = @"startOnReboot";

        public const string TRAY_LOG_FILE = "Tray.log";
        public const string SYSTEM_GATHER_FILENAME = "SystemGather.xml";
        public const string SYSTEM_REPORT_HTML_FILENAME = "Detailed-System-Report.html";
        public const string SYSTEM_REPORT_HTML_TEMPLATE_FILENAME = "SystemReportTemplate.html";

        /// <summary>
        /// Each WaitForStatus call in StartService gets this limit on its own, so the pause-pending
        /// and stop-pending paths, which wait twice, can take up to twice as long. The timeout
        /// message quotes the same number.
        /// </summary>
        private const int SERVICE_STATE_CHANGE_WAIT_TIME = 5; // seconds

        /// <summary>
        /// The link templates share the {cultureRegion} token, which the Get...Url methods replace
        /// with a value from the culture dictionary, for example xl/es for es-MX. A template
        /// without the token would come back unchanged.
        /// </summary>
        private const string DSA_URL = "https://www.vendor.example/content/www/{cultureRegion}/support/driver-support-assistant.html";
        private const string DSA_URL_BETA = "https://www.vendor.example/content/www/{cultureRegion}/support/driver-support-assistant-beta.html";
        private const string FAQ_URL = "https://www.vendor.example/content/www/{cultureRegion}/support/topics/dsa-faq.html";
        private const string SUPPORT_URL = "https://www.vendor.example/content/www/{cultureRegion}/support.html";
        private const string ICIP_URL = "https://www.vendor.example/content/www/{cultureRegion}/support/topics/dsa-cip.html";

        /// <summary>
        /// The patterns match case-insensitively and are unanchored, so each can match inside a
        /// longer hardware ID. They run from VEN, DEV, SUBSYS and REV down to bare VEN&amp;DEV,
        /// then the VID&amp;PID form and an NTN-prefixed form. A string matching an earlier VEN
        /// entry also matches the shorter VEN entries after it.
        /// </summary>
        public static readonly List<Regex> IncludedHardwareIdPatterns = new List<Regex>
        {
            new Regex(@"VEN_[0-9a-zA-Z]+&DEV_[0-9a-zA-Z]+&SUBSYS_[0-9a-zA-Z]+&REV_[0-9a-zA-Z]+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"VEN_[0-9a-zA-Z]+&DEV_[0-9a-zA-Z]+&SUBSYS_[0-9a-zA-Z]+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"VEN_[0-9a-zA-Z]+&DEV_[0-9a-zA-Z]+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"VID_[0-9a-zA-Z]+&PID_[0-9a-zA-Z]+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"NTN[0-9a-zA-Z]+", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };

        /// <summary>
        /// Unlike the list above, this pattern is case-sensitive. With Multiline, ^ and $ bind to
        /// line ends, so each match is one whole line containing VEN_x&amp;DEV_y anywhere. With
        /// CRLF text the match keeps the trailing carriage return, since the dot matches it.
        /// </summary>
        public static readonly Regex InfHardwareIdPattern = new Regex(@"^.*VEN_[0-9a-zA-Z]+&DEV_[0-9a-zA-Z]+.*$", RegexOptions.Multiline);
        /// <summary>
        /// On a 64-bit OS this resolves to the 32-bit Program Files folder (ProgramFilesX86);
        /// otherwise it resolves to the plain Program Files folder. It is evaluated once, at type
        /// initialization.
        /// </summary>
        public static readonly string ProgramFilesDir = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);

        /// <summary>
        /// Only the major number is compared, so any release reporting major version 10 counts.
        /// </summary>
        public static bool IsWin10 => Environment.OSVersion.Version.Major == 10;

        /// <summary>
        /// Only the setter is public. IsBetaBuild, IsDevBuild and IsProdBuild all ask whichever
        /// IBuildKind was last assigned, so replacing it changes their answers process-wide.
        /// </summary>
        public static IBuildKind BuildKind { private get; set; } = new BuildKindController();
        /// <summary>
        /// A <see cref="string"/> containing the Displayed DSA Version (without any qualifier(s)).
        /// </summary>
        public static string DsaVersionString { get; set; }
        /// <summary>
        /// A <see cref="Version"/> that represents the Driver &amp; Support Assistant Version.
        /// </summary>
        public static Version DsaVersion { get; set; }

        // ReSharper disable StringLiteralTypo
        private static readonly Dictionary<string, string> _cultureToAemDictionary = new Dictionary<string, string>
        {
            { "de", "de/de" },
            { "de-AT", "de/de" },
            { "de-DE", "de/de" },
            { "de-LI", "de/de" },
            { "de-LU", "de/de" },
            { "de-CH", "de/de" },
            { "en-FM", "xa/en" },
            { "en-GU", "xa/en" },
            { "en-HK", "xa/en" },
            { "en-ID", "xa/en" },
            { "en-MP", "xa/en" },
            { "en-MY", "xa/en" },
            { "en-NR", "xa/en" },
            { "en-NU", "xa/en" },
            { "en-PG", "xa/en" },
            { "en-PH", "xa/en" },
            { "en-PN", "xa/en" },
            { "en-SB", "xa/en" },
            { "en-SG", "xa/en" },
            { "en-TO", "xa/en" },
            { "en-TV", "xa/en" },
            { "en-VU", "xa/en" },
            { "en-WS", "xa/en" },
            { "en-CA", "ca/en" },
            { "en-AU", "au/en" },
            { "en-NZ", "au/en" },
            { "en-GB", "uk/en" },
            { "en-IN", "in/en" },
            { "en-PK", "in/en" },
            { "es", "es/es" },
            { "es-AR", "xl/es" },
            { "es-BO", "xl/es" },
            { "es-CL", "xl/es" },
            { "es-CO", "xl/es" },
            { "es-CR", "xl/es" },
            { "es-DO", "xl/es" },
            { "es-EC", "xl/es" },
            { "es-SV", "xl/es" },
            { "es-GT", "xl/es" },
            { "es-HN", "xl/es" },
            { "es-MX", "xl/es" },
            { "es-NI", "xl/es" },
            { "es-PA", "xl/es" },
            { "es-PY", "xl/es" },
            { "es-PE", "xl/es" },
            { "es-PR", "xl/es" },
            { "es-ES", "es/es" },
            { "es-UY", "xl/es" },
            { "es-VE", "xl/es" },
            { "fr", "fr/fr" },
            { "fr-BE", "fr/fr" },
            { "fr-CA", "ca/fr" },
            { "fr-FR", "fr/fr" },
            { "fr-LU", "fr/fr" },
            { "fr-MC", "fr/fr" },
            { "fr-CH", "fr/fr" },
            { "id", "id/id" },
            { "id-ID", "id/id" },
            { "it", "it/it" },
            { "it-IT", "it/it" },
            { "it-CH", "it/it" },
            { "ja", "jp/ja" },
            { "ja-JP", "jp/ja" },
            { "ko-KP", "kr/ko" },
            { "ko-KR", "kr/ko" },
            { "pl", "pl/pl" },
            { "pl-PL", "pl/pl" },
            { "pt", "br/pt" },
            { "pt-BR", "br/pt" },
            { "pt-PT", "br/pt" },
            { "ru", "ru/ru" },
            { "ru-RU", "ru/ru" },
            { "ru-BY", "ru/ru" },
            { "ru-KG", "ru/ru" },
            { "ru-KZ", "ru/ru" },
            { "ru-MD", "ru/ru" },
            { "ru-UA", "ru/ru" },
            { "th", "th/th" },
            { "th-TH", "th/th" },
            { "tr", "tr/tr" },
            { "tr-CY", "tr/tr" },
            { "tr-TR", "tr/tr" },
            { "vi", "vn/vi" },
            { "vi-VN", "vn/vi" },
            { "zh-CHS", "cn/zh" },
            { "zh-CHT", "cn/zh" },
            { "zh-CN", "cn/zh" },
            { "zh-Hans", "cn/zh" },
            { "zh-Hans-HK", "cn/zh" },
            { "zh-Hans-MO", "cn/zh" },
            { "zh-Hant", "cn/zh" },
            { "zh-HK", "cn/zh" },
            { "zh-MO", "cn/zh" },
            { "zh-SG", "cn/zh" },
            { "zh-TW", "tw/zh" }
        }; // ReSharper restore StringLiteralTypo

        /// <summary>
        /// The null-conditional covers the whole chain, so null returns null. Only the listed
        /// spellings are replaced: Chip(TM) (r) becomes Chip™ ®. Every case mix of (TM) is listed,
        /// but only (R) and (r) for the registered sign.
        /// </summary>
        public static string FixSymbols(string input) => input?.Replace(@"(R)", "®").Replace(@"(r)", "®").Replace(@"(TM)", "™").Replace(@"(tm)", "™").Replace(@"(Tm)", "™").Replace(@"(tM)", "™");

        /// <summary>
        /// Four exact strings get " (REV C)" appended; anything else, including lower-case forms
        /// such as 3b, gets " (REV D)". For example, 48 gives "48 (REV C)", 4A gives "4A (REV D)",
        /// and null gives " (REV D)".
        /// </summary>
        public static string TranslateDualBandRevision(string revisionValue) => revisionValue == "3B" || revisionValue == "43" || revisionValue == "48" || revisionValue == "50" ? revisionValue + " (REV C)" : revisionValue + " (REV D)";

        public static bool IsBetaBuild() => BuildKind.IsBetaBuild();

        public static bool IsDevBuild() => BuildKind.IsDevBuild();

        public static bool IsProdBuild() => BuildKind.IsProdBuild();

        /// <summary>
        /// Returns a <see cref="string"/> containing the Displayed DSA Version (without any qualifier(s)) of the Installed DSA Version (or <see langword="null"/> if not found).
        /// </summary>
        /// <param name="exception">A reference to an <see cref="Exception"/> instance set by this Method IF an <see cref="Exception"/> was thrown during access and retrieval of the Registry.</param>
        public static string GetInstalledDsaVersion(out Exception exception)
        {
            exception = null;
            string version = null;
            try
            {
                // Scans every product entry under the HKLM uninstall key and stops at the first
                // entry whose BundleUpgradeCode list starts with the fixed code below, returning
                // that entry's BundleVersion. No match, or a missing base key, yields null.
                var registry = RegistryController.GetInstance();
                const string baseKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                using (var baseKey = registry.GetRegistryKey(RegistryHive.LocalMachine, baseKeyPath, true))
                {
                    if (baseKey == null) { return null; }
                    foreach (var subKeyName in baseKey.GetSubKeyNames())
                    {
                        var fullKeyPath = baseKeyPath + @"\" + subKeyName;
                        using (var productKey = registry.GetRegistryKey(RegistryHive.LocalMachine, fullKeyPath, true))
                        {
                            // An entry that cannot be opened is skipped rather than ending the
                            // scan.
                            if (productKey == null) { continue; }
                            var upgradeCodes = registry.GetMultiStringValue(productKey, "BundleUpgradeCode");
                            // Only the first string of the multi-string value is compared, and the
                            // match is exact. Entries without the value, or with the code in a
                            // later position, are skipped.
                            if (upgradeCodes == null || upgradeCodes.Length < 1 || upgradeCodes[0] != "{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}") { continue; }
                            version = registry.GetStringValue(productKey, "BundleVersion");
                            return version;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during the scan lands here. Version is still null at this point,
                // because it is only assigned right before returning.
                exception = ex;
            }
            return version;
        }

        /// <summary>
        /// Moves the service toward Running from whichever state it is in, waiting at most
        /// SERVICE_STATE_CHANGE_WAIT_TIME per transition. Returns true when every wait finished.
        /// Returns false, with errorMessage set, when a wait times out or anything else throws,
        /// such as reading the status of an unknown service name.
        /// </summary>
        public static bool StartService(string serviceName, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                using (var serviceController = new ServiceController(serviceName))
                {
                    // Running is the only status without a case, so a running service returns true
                    // with no call made.
                    switch (serviceController.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            serviceController.Start();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            break;
                        case ServiceControllerStatus.Paused:
                            serviceController.Continue();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            break;
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.ContinuePending:
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            break;
                        // Waits for the pause to finish before calling Continue; the worst case is
                        // two full waits, 10 seconds.
                        case ServiceControllerStatus.PausePending:
                            serviceController.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            serviceController.Continue();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            break;
                        // Lets the stop complete before calling Start, then waits again for
                        // Running.
                        case ServiceControllerStatus.StopPending:
                            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            serviceController.Start();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_STATE_CHANGE_WAIT_TIME));
                            break;
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // WaitForStatus throws this ServiceProcess TimeoutException, not
                // System.TimeoutException, when the limit passes, so the qualified catch is what
                // routes timeouts here.
                errorMessage = $"Failed to start {serviceName} within {SERVICE_STATE_CHANGE_WAIT_TIME} seconds";
                return false;
            }
            catch (Exception ex)
            {
                // Interpolating ex uses its ToString, so the message carries the exception type,
                // its text and the stack trace.
                errorMessage = $"Failed to start {serviceName}: {ex}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the Release value from GetDotNetRelease is at least REQUIRED_VERSION_KEY. A
        /// null release compares false under lifted comparison, so it counts as not installed.
        /// </summary>
        public static bool IsRequiredDotNetVersionInstalled()
        {
            var releaseKey = GetDotNetRelease(); // https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
            const int REQUIRED_VERSION_KEY = 394802;
            return releaseKey >= REQUIRED_VERSION_KEY;
        }

        /// <summary>
        /// The same test with an upper bound: true only for releases from REQUIRED_VERSION_KEY up
        /// to but not including DOT_NET_47_VERSION_KEY. Any higher release, or null, returns false.
        /// </summary>
        public static bool IsDotNet462Installed()
        {
            var releaseKey = GetDotNetRelease(); // https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
            const int REQUIRED_VERSION_KEY = 394802;
            const int DOT_NET_47_VERSION_KEY = 460798;
            return releaseKey >= REQUIRED_VERSION_KEY && releaseKey < DOT_NET_47_VERSION_KEY;
        }

        /// <summary>
        /// The key is disposed when the method returns, after GetIntValue has read the Release
        /// value from it.
        /// </summary>
        private static int? GetDotNetRelease()
        {
            // GetDotNetRelease returns the Release value of the Client Netframework
            using var registryKey = DsaSharedCore.Registry.GetRegistryKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Net Framework Setup\NDP\v4\Client");
            return DsaSharedCore.Registry.GetIntValue(registryKey, "Release");
        }

        /// <summary>
        /// Returns a negative value when the installed version is older, zero when the versions are
        /// equal, and a positive value when the installed version is newer. The shorter string is
        /// padded with "0" parts, then the parts are compared as integers from left to right until
        /// one differs. If a part reached this way does not parse, the two whole original strings
        /// are compared ordinally instead. A null installed string, or any exception, also yields
        /// -1.
        /// </summary>
        public static int CompareVersions(string installedVersionString, string updateVersionString)
        {
            DsaSharedCore.Logging.TraceInformation($"installedVersionString: {installedVersionString}, updateVersionString: {updateVersionString}", typeof(Common));
            int result = -1;
            if (installedVersionString == null)
            {
                DsaSharedCore.Logging.TraceInformation($"{result}", typeof(Common));
                return result;
            }

            try
            {
                var installedVersionComponents = installedVersionString.Split('.');
                // A null update string throws here, before result is reset to 0, so the catch
                // below leaves -1.
                var updateVersionComponents = updateVersionString.Split('.');

                if (updateVersionComponents.Length > installedVersionComponents.Length)
                {
                    var originalLength = installedVersionComponents.Length;
                    Array.Resize(ref installedVersionComponents, updateVersionComponents.Length);
                    for (int i = originalLength; i < installedVersionComponents.Length; i++)
                    {
                        installedVersionComponents[i] = "0";
                    }
                }
                else if (installedVersionComponents.Length > updateVersionComponents.Length)
                {
                    var originalLength = updateVersionComponents.Length;
                    Array.Resize(ref updateVersionComponents, installedVersionComponents.Length);
                    for (int i = originalLength; i < updateVersionComponents.Length; i++)
                    {
                        updateVersionComponents[i] = "0";
                    }
                }

                result = 0;
                var index = 0;
                var doCharCompare = false;
                while (result == 0 && index < installedVersionComponents.Length)
                {
                    var installedVersionComponentValue = installedVersionComponents[index];
                    var updateVersionComponentValue = updateVersionComponents[index];
                    // int.TryParse accepts leading zeros and surrounding whitespace, so 1.01
                    // equals 1.1. A part such as 3b switches to the ordinal fallback.
                    if (int.TryParse(installedVersionComponentValue, out var installedVersionComponentInt) && int.TryParse(updateVersionComponentValue, out var updateVersionComponentInt))
                    {
                        result = installedVersionComponentInt.CompareTo(updateVersionComponentInt);
                    }
                    else
                    {
                        doCharCompare = true;
                        break;
                    }
                    index++;
                }

                if (doCharCompare)
                {
                    // The fallback compares the full original strings, not just the failing part.
                    // For example, 1.2.a against 1.2.b is negative, while 1.2.beta against 1.2.10
                    // is positive because letters sort after digits ordinally. The result can be
                    // any signed int, not only -1 or 1.
                    result = string.Compare(installedVersionString, updateVersionString, StringComparison.Ordinal);
                }
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError("Failed comparison", ex, typeof(Common));
            }

            DsaSharedCore.Logging.TraceInformation($"{result}", typeof(Common));
            return result;
        }

        /// <summary>
        /// An integer-array counterpart of CompareVersions, with the same sign convention and zero
        /// padding but no text fallback. Empty or null installed parts give -1, null update parts
        /// give -1 through the catch, and empty update parts give 1. The padding rebinds only the
        /// local parameters through Array.Resize, so the caller's arrays keep their length.
        /// </summary>
        public static int CompareVersionsViaArray(int[] installedVersionComponents, int[] updateVersionComponents)
        {
            int result = -1;
            try
            {
                // An empty installed array returns -1 here without a log entry. A null array
                // throws inside SequenceEqual and ends in the catch with -1.
                if (Enumerable.SequenceEqual(installedVersionComponents, new int[0]))
                {
                    // installedVersionComponents is not set;
                    return result;
                }

                if (installedVersionComponents.Length == 0 && updateVersionComponents.Length == 0)
                {
                    DsaSharedCore.Logging.TraceWarning("UpdateVersion and InstalledVersion are not valid, installedVersionComponents and updateVersionComponents are empty", typeof(Common));
                    return result;
                }

                if (installedVersionComponents.Length == 0)
                {
                    DsaSharedCore.Logging.TraceWarning("InstalledVersion is not valid, installedVersionComponents is empty", typeof(Common));
                    return result;
                }

                // An installed version with nothing to compare against is treated as newer.
                if (updateVersionComponents.Length == 0)
                {
                    DsaSharedCore.Logging.TraceWarning("UpdateVersion is not valid, updateVersionComponents is empty", typeof(Common));
                    return 1;
                }

                // Example: {1, 2} against {1, 2, 3} is compared as {1, 2, 0} and gives -1.
                if (installedVersionComponents.Length < updateVersionComponents.Length)
                {
                    var originalLength = installedVersionComponents.Length;
                    Array.Resize(ref installedVersionComponents, updateVersionComponents.Length);
                    for (var i = originalLength; i < installedVersionComponents.Length; i++)
                    {
                        installedVersionComponents[i] = 0;
                    }
                }
                else if (updateVersionComponents.Length < installedVersionComponents.Length)
                {
                    var originalLength = updateVersionComponents.Length;
                    Array.Resize(ref updateVersionComponents, installedVersionComponents.Length);
                    for (var i = originalLength; i < updateVersionComponents.Length; i++)
                    {
                        updateVersionComponents[i] = 0;
                    }
                }

                result = 0;
                var index = 0;
                // Stops at the first differing part, so later parts never override an earlier
                // difference.
                while (result == 0 && index < installedVersionComponents.Length)
                {
                    var installedVersionComponentValue = installedVersionComponents[index];
                    var updateVersionComponentValue = updateVersionComponents[index];
                    result = installedVersionComponentValue.CompareTo(updateVersionComponentValue);
                    index++;
                }
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, typeof(Common));
            }

            return result;
        }

        /// <summary>
        /// Looks up the culture name exactly, ordinal and case-sensitive, with no fallback to a
        /// parent culture, then fills the prod or beta template. For example, es-MX gives xl/es for
        /// the token. Names absent from the dictionary, such as en-US, and a null culture return
        /// false with url set to null.
        /// </summary>
        public static bool GetDsaUrl(CultureInfo culture, bool isProdBuild, out string url)
        {
            if (culture != null && culture.Name != null && _cultureToAemDictionary.ContainsKey(culture.Name))
            {
                var urlTemplate = isProdBuild ? DSA_URL : DSA_URL_BETA;
                url = urlTemplate.Replace("{cultureRegion}", _cultureToAemDictionary[culture.Name]);
                return true;
            }
            url = null;
            return false;
        }

        /// <summary>
        /// Uses the same lookup as GetDsaUrl, with a single template for every build kind.
        /// </summary>
        public static bool GetFaqUrl(CultureInfo culture, out string url)
        {
            if (culture != null && culture.Name != null && _cultureToAemDictionary.ContainsKey(culture.Name))
            {
                url = FAQ_URL.Replace("{cultureRegion}", _cultureToAemDictionary[culture.Name]);
                return true;
            }
            url = null;
            return false;
        }

        /// <summary>
        /// Same culture rule; an unmapped culture returns false with url set to null.
        /// </summary>
        public static bool GetSupportUrl(CultureInfo culture, out string url)
        {
            if (culture != null && culture.Name != null && _cultureToAemDictionary.ContainsKey(culture.Name))
            {
                url = SUPPORT_URL.Replace("{cultureRegion}", _cultureToAemDictionary[culture.Name]);
                return true;
            }
            url = null;
            return false;
        }

        /// <summary>
        /// Same culture rule again, filling the ICIP_URL template.
        /// </summary>
        public static bool GetIcipUrl(CultureInfo culture, out string url)
        {
            if (culture != null && culture.Name != null && _cultureToAemDictionary.ContainsKey(culture.Name))
            {
                url = ICIP_URL.Replace("{cultureRegion}", _cultureToAemDictionary[culture.Name]);
                return true;
            }
            url = null;
            return false;
        }

        /// <summary>
        /// Returns the text between the first startsWith and the first endsWith that follows it.
        /// Returns "" when the input is null or empty, when startsWith is absent, or when no
        /// endsWith follows. For example, from PCI\VEN_AB12&amp;DEV_CD34, VEN_ with &amp; gives
        /// AB12, but DEV_ with &amp; gives "" because no &amp; follows.
        /// </summary>
        public static string GetSubstring(string fullString, string startsWith, string endsWith)
        {
            if (!string.IsNullOrEmpty(fullString))
            {
                var startIndex = fullString.IndexOf(startsWith);
                if (startIndex != -1)
                {
                    var substring = fullString.Substring(startIndex + startsWith.Length);
                    var endIndex = substring.IndexOf(endsWith);
                    // When no end marker follows, control falls out of both ifs to the final
                    // return of "".
                    if (endIndex != -1)
                    {
                        return substring.Substring(0, endIndex);
                    }
                }
                else
                {
                    return "";
                }
            }
            return "";
        }

        private const string VEN_START = "VEN_";
        private const string DEV_START = "DEV_";
        private const string VID_START = "VID_";
        private const string PID_START = "PID_";
        private const string SUBSYS_START = "SUBSYS_";
        private const string REV_START = "REV_";

        /// <summary>
        /// Splits a device ID into six telemetry details, one per marker. Every key is always
        /// present, and parts the ID lacks become "". For example,
        /// PCI\VEN_AB12&amp;DEV_CD34&amp;SUBSYS_0001&amp;REV_05\3&amp;11 yields AB12, CD34, 0001
        /// and 05, with empty VID and PID.
        /// </summary>
        public static Dictionary<TelemetryEventDetail, BaseDetailValue> GetDeviceIdEventDetails(string deviceId)
        {
            var vendorId = GetSubstring(deviceId, VEN_START, "&");
            var deviceStringId = GetSubstring(deviceId, DEV_START, "&");
            var subsystemId = GetSubstring(deviceId, SUBSYS_START, "&");
            // The revision is the only part ended by a backslash, so an ID that stops right after
            // REV_xx yields an empty revision.
            var revisionId = GetSubstring(deviceId, REV_START, "\\");
            var vendorIdUsb = GetSubstring(deviceId, VID_START, "&");
            var productIdUsb = GetSubstring(deviceId, PID_START, "&");

            return new Dictionary<TelemetryEventDetail, BaseDetailValue>
            {
                { TelemetryEventDetail.DeviceIdVen, new TelemetryStringValue(vendorId) },
                { TelemetryEventDetail.DeviceIdDev, new TelemetryStringValue(deviceStringId) },
                { TelemetryEventDetail.DeviceIdSubsys, new TelemetryStringValue(subsystemId) },
                { TelemetryEventDetail.DeviceIdRev, new TelemetryStringValue(revisionId) },
                { TelemetryEventDetail.DeviceIdVid, new TelemetryStringValue(vendorIdUsb) },
                { TelemetryEventDetail.DeviceIdPid, new TelemetryStringValue(productIdUsb) }
            };
        }

        public static bool IsInternetAvailable()
        {
            try
            {
                // Any successful open of the probe URL, taken from the InternetProbeUrl app
                // setting or the built-in fallback, counts as online. The body is never read, and
                // the stream is disposed at once. WebClient throws on error status codes and on
                // network failures, and the catch turns either into false.
                using (var client = new System.Net.WebClient())
                using (client.OpenRead(System.Configuration.ConfigurationManager.AppSettings["InternetProbeUrl"] ?? "http://google.com/generate_204")) // use HTTP (not HTTPS) for quicker generate_204 response
                    return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
