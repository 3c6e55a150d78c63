// STAND-IN: the Windows PC, which can't be had here. Writes a data file of registry keys (what Windows keeps about
// the operating system, BIOS, board, processor, devices and their drivers, the .NET release and the program's
// Uninstall entry) into HKEY_LOCAL_MACHINE, which Mono keeps under MONO_REGISTRY_PATH.
// Start: mono Machine.exe <data file>   (each key of the file is replaced whole)
// Values: a string is REG_SZ, a whole number REG_DWORD, an array of strings REG_MULTI_SZ.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Machine
{
    public static class MachineLoader
    {
        public static int Main(string[] args)
        {
            Load(args[0]);
            Console.WriteLine($"Machine loaded from {args[0]}");
            return 0;
        }

        public static void Load(string dataFile)
        {
            var keys = JObject.Parse(File.ReadAllText(dataFile));
            foreach (var key in keys.Properties())
            {
                Registry.LocalMachine.DeleteSubKeyTree(key.Name, false);
                using (var registryKey = Registry.LocalMachine.CreateSubKey(key.Name))
                {
                    foreach (var value in ((JObject)key.Value).Properties())
                    {
                        switch (value.Value.Type)
                        {
                            case JTokenType.Integer:
                                registryKey.SetValue(value.Name, (int)value.Value, RegistryValueKind.DWord);
                                break;
                            case JTokenType.Array:
                                registryKey.SetValue(value.Name, value.Value.Select(v => (string)v).ToArray(), RegistryValueKind.MultiString);
                                break;
                            default:
                                registryKey.SetValue(value.Name, (string)value.Value, RegistryValueKind.String);
                                break;
                        }
                    }
                }
            }
        }
    }
}
