/*
 * Reads the operating system, BIOS, board, processor and devices from the HKLM registry. The three
 * main steps run independently: each failure is collected, so one failed step still lets the
 * others run, and only after all of them do the failures decide what is thrown. A single failure
 * is thrown as it is, while several are grouped into ExceptionsWithTelemetry. The raw OS and BIOS
 * values, as well as the processor name, stay on the instance as side effects of GatherSystem, and
 * a later call overwrites them by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Models;
using Microsoft.Win32;

namespace DSAServiceCore.Controllers
{
    /// <summary>
    /// Reads the machine where Windows keeps it in the registry: the operating system, BIOS and board, processor, and
    /// each device with its installed driver.
    /// </summary>
    public class SystemGatherController : LoggingBaseClass
    {
        private const string OS_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string BIOS_KEY = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string PROCESSOR_KEY = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private const string ENUM_KEY = @"SYSTEM\CurrentControlSet\Enum";
        private const string CLASS_KEY = @"SYSTEM\CurrentControlSet\Control\Class";

        private readonly CachedSettingsController _settings;
        private readonly RegistryController _registry = DsaSharedCore.Registry;

        public SystemGatherController(CachedSettingsController settings)
        {
            _settings = settings;
        }

        public string Processor { get; private set; }
        public Dictionary<string, string> OperatingSystemValues { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> BiosValues { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Gathers the machine. Each step that fails is an ExceptionWithTelemetry of its TelemetryScanFailureKind;
        /// several are thrown together as ExceptionsWithTelemetry.
        /// </summary>
        public SystemInventory GatherSystem()
        {
            TraceMethodStart();
            var inventory = new SystemInventory();
            var failures = new List<ExceptionWithTelemetry>();

            Step(failures, TelemetryScanFailureKindEnum.OsNotSupported, () =>
            {
                ReadValues(OS_KEY, OperatingSystemValues, "ProductName", "DisplayVersion", "CurrentBuild");
                // For example, "Windows 10 Pro", "22H2" and "19045" give "Windows 10 Pro 22H2
                // (19045)". When DisplayVersion is blank, the doubled space it leaves is collapsed
                // into one.
                inventory.OperatingSystem = $"{OperatingSystemValues["ProductName"]} {OperatingSystemValues["DisplayVersion"]} ({OperatingSystemValues["CurrentBuild"]})".Replace("  ", " ");
            });
            Step(failures, TelemetryScanFailureKindEnum.GetBios, () =>
            {
                ReadValues(BIOS_KEY, BiosValues, "BIOSVendor", "BIOSVersion", "BIOSReleaseDate", "SystemManufacturer", "SystemProductName", "BaseBoardManufacturer", "BaseBoardProduct");
                // These keys are present here because ReadValues throws on any missing name before
                // reaching these lines.
                inventory.SystemManufacturer = BiosValues["SystemManufacturer"];
                inventory.SystemProduct = BiosValues["SystemProductName"];
                inventory.MotherboardManufacturer = BiosValues["BaseBoardManufacturer"];
                inventory.MotherboardProduct = BiosValues["BaseBoardProduct"];
            });
            Step(failures, TelemetryScanFailureKindEnum.GetDevicesDrivers, () =>
            {
                inventory.Devices = ReadDevices();
                // An empty device list becomes a NoDevices failure. Step passes an
                // ExceptionWithTelemetry through unchanged, so the kind stays NoDevices and is not
                // turned into GetDevicesDrivers.
                if (inventory.Devices.Count == 0)
                {
                    throw new ExceptionWithTelemetry(new TelemetryScanFailureKind(TelemetryScanFailureKindEnum.NoDevices), null, "No devices found");
                }
            });
            // The processor is read outside any Step, so an exception here propagates directly and
            // is not collected. Its value is kept only in Processor and not in the inventory.
            using (var key = _registry.GetRegistryKey(RegistryHive.LocalMachine, PROCESSOR_KEY))
            {
                Processor = _registry.GetStringValue(key, "ProcessorNameString");
            }

            // The failures are checked only after all three steps, so the result is never returned
            // with a step missing.
            if (failures.Count == 1)
            {
                throw failures[0];
            }
            if (failures.Count > 1)
            {
                throw new ExceptionsWithTelemetry(failures, "Failed to gather the system");
            }
            TraceMethodEnd($"{inventory.Devices.Count} devices");
            return inventory;
        }

        /// <summary>
        /// A telemetry exception keeps the kind it was thrown with. Any other exception is logged
        /// and wrapped with the step's kind, so every entry in failures carries a kind.
        /// </summary>
        private void Step(List<ExceptionWithTelemetry> failures, TelemetryScanFailureKindEnum kind, Action step)
        {
            try
            {
                step();
            }
            catch (ExceptionWithTelemetry ex)
            {
                failures.Add(ex);
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError($"Scan step {kind} failed", ex, GetType());
                failures.Add(new ExceptionWithTelemetry(new TelemetryScanFailureKind(kind), ex));
            }
        }

        /// <summary>
        /// Reads the named values of a key; a missing key or value fails the step.
        /// </summary>
        private void ReadValues(string keyPath, Dictionary<string, string> values, params string[] names)
        {
            // Values are stored one by one, so a name that is missing partway through leaves the
            // earlier names already in the dictionary when the step fails.
            using (var key = _registry.GetRegistryKey(RegistryHive.LocalMachine, keyPath))
            {
                if (key == null)
                {
                    throw new KeyNotFoundException(keyPath);
                }
                foreach (var name in names)
                {
                    values[name] = _registry.GetStringValue(key, name) ?? throw new KeyNotFoundException(keyPath + @"\" + name);
                }
            }
        }

        /// <summary>
        /// Walks the Enum key three levels deep, by bus, then id, then instance, so each device's
        /// InstanceId is "bus\id\instance". When the Enum key is missing, the result is an empty
        /// list, which GatherSystem reports as NoDevices.
        /// </summary>
        private List<Device> ReadDevices()
        {
            var devices = new List<Device>();
            using (var enumKey = _registry.GetRegistryKey(RegistryHive.LocalMachine, ENUM_KEY))
            {
                if (enumKey == null)
                {
                    return devices;
                }
                foreach (var bus in enumKey.GetSubKeyNames())
                foreach (var id in enumKey.OpenSubKey(bus).GetSubKeyNames())
                foreach (var instance in enumKey.OpenSubKey(bus + @"\" + id).GetSubKeyNames())
                {
                    using (var key = enumKey.OpenSubKey($@"{bus}\{id}\{instance}"))
                    {
                        var hardwareIds = _registry.GetMultiStringValue(key, "HardwareID");
                        if (hardwareIds == null)
                        {
                            // Instances with no HardwareID value are left out, since the other
                            // fields of Device are read only for entries that have one.
                            continue;
                        }
                        var device = new Device
                        {
                            InstanceId = $@"{bus}\{id}\{instance}",
                            Name = LastPart(_registry.GetStringValue(key, "DeviceDesc")),
                            Manufacturer = LastPart(_registry.GetStringValue(key, "Mfg")),
                            Class = _registry.GetStringValue(key, "Class"),
                            HardwareIds = hardwareIds.ToList()
                        };
                        var driver = _registry.GetStringValue(key, "Driver");
                        if (driver != null)
                        {
                            // The Driver value names a subkey under the Class key, where the
                            // installed driver's version, date and provider are kept. A device
                            // without a Driver value keeps those fields null.
                            using (var driverKey = _registry.GetRegistryKey(RegistryHive.LocalMachine, CLASS_KEY + @"\" + driver))
                            {
                                device.DriverVersion = _registry.GetStringValue(driverKey, "DriverVersion");
                                device.DriverDate = _registry.GetStringValue(driverKey, "DriverDate");
                                device.DriverProvider = _registry.GetStringValue(driverKey, "ProviderName");
                            }
                        }
                        devices.Add(device);
                    }
                }
            }
            return devices;
        }

        /// <summary>
        /// Windows keeps descriptions as "@file.inf,%key%;Text": the text after the last ';'.
        /// </summary>
        private static string LastPart(string value) => value?.Substring(value.LastIndexOf(';') + 1);
    }
}
