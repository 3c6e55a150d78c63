using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Writes the registry (kept by Mono under MONO_REGISTRY_PATH) the way Windows or the program would.
    /// </summary>
    public static class TestRegistry
    {
        public static void Set(string keyPath, string valueName, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value);
            }
        }

        public static void Delete(string keyPath) => Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);

        /// <summary>
        /// Loads the Machine stand-in's data, with no devices left from earlier tests, and sets the log folder.
        /// </summary>
        public static string LoadMachine()
        {
            Delete(@"SYSTEM\CurrentControlSet\Enum");
            Machine.MachineLoader.Load(System.IO.Path.Combine(TestCloud.Root, "stubs", "Machine", "machine.json"));
            Delete(DSASharedCore.Helpers.Common.IDSA_SETTINGS_KEY);
            var logs = TestCloud.NewFolder();
            Set(DSASharedCore.Helpers.Common.IDSA_SETTINGS_KEY, "LogDirectory", logs);
            return logs;
        }
    }
}
