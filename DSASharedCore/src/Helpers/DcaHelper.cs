/*
 * Answers registry questions about Dca: DcaExecutablePath reads a command string from
 * HKEY_CLASSES_ROOT, IsDcaAvailable checks that string as a file path, and DcaOptedIn reads a
 * consent flag from HKEY_LOCAL_MACHINE.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DSASharedCore.Helpers
{
    public class DcaHelper
    {
        public static bool IsDcaAvailable()
        {
            var exePath = DcaExecutablePath();
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }
            return File.Exists(exePath);
        }

        public static string DcaExecutablePath()
        {
            string path = null;
            try
            {
                // Opens the registry view native to the OS bitness and reads the default value of
                // a fixed CLSID's Shell\Open\Command key. A missing key gives null, and errors are
                // logged and also give null.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var registryKey = baseKey.OpenSubKey(@"CLSID\{FF0BBA15-4D9C-4C29-BBD9-1B8F3C65B85E}\Shell\Open\Command"))
                {
                    if (registryKey != null)
                    {
                        path = registryKey.GetValue(null)?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, typeof(DcaHelper));
            }
            return path;
        }

        public static bool DcaOptedIn()
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var registryKey = baseKey.OpenSubKey(@"SOFTWARE\Intel\SUR\ICIP"))
                {
                    if (registryKey != null)
                    {
                        // Unboxing to int throws when Consent is missing or is not a DWORD. The
                        // catch logs the error and the method returns false, so only a stored 1
                        // counts as opted in.
                        var consentValue = (int)registryKey.GetValue("Consent");
                        return (consentValue == 1);
                    }
                }
            }
            catch (Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, typeof(DcaHelper));
            }
            return false;
        }
    }
}
