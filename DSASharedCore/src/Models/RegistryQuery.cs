/*
 * A mutable record naming one registry value by hive, key path and value name, all filled by the
 * constructor.
 */
using Microsoft.Win32;

namespace DSASharedCore.Models
{
    public class RegistryQuery
    {
        public RegistryHive Hive { get; set; }
        public string Key { get; set; }
        public string ValueName { get; set; }

        public RegistryQuery(RegistryHive hive, string key, string valueName)
        {
            this.Hive = hive;
            this.Key = key;
            this.ValueName = valueName;
        }
    }
}
