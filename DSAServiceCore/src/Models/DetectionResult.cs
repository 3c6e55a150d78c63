using System;
using System.Collections.Generic;

namespace DSAServiceCore.Models
{
    /// <summary>
    /// The outcome of one scan.
    /// </summary>
    public class DetectionResult
    {
        public List<AvailableSoftware> AvailableSoftware { get; set; } = new List<AvailableSoftware>();
        public SystemInventory SystemInventory { get; set; }
        public bool IsIntelSystem { get; set; }
        /// <summary>
        /// The board's product name on a vendor-built system; null elsewhere.
        /// </summary>
        public string IntelSystemId { get; set; }
        /// <summary>
        /// How many allowed updates the scan found.
        /// </summary>
        public int UpdatesAvailable { get; set; }
        public string OperatingSystem { get; set; }
        public string SystemInventoryReportPath { get; set; }
    }

    /// <summary>
    /// What the machine is made of: the facts the scan uses and the tree shown to the user.
    /// </summary>
    public class SystemInventory
    {
        public string OperatingSystem { get; set; }
        public string SystemManufacturer { get; set; }
        public string SystemProduct { get; set; }
        public string MotherboardManufacturer { get; set; }
        public string MotherboardProduct { get; set; }
        public List<Device> Devices { get; set; } = new List<Device>();
        public InventoryNode RootNode { get; set; }
    }

    /// <summary>
    /// A device of the machine with its installed driver.
    /// </summary>
    public class Device
    {
        public string InstanceId { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Class { get; set; }
        public List<string> HardwareIds { get; set; } = new List<string>();
        public string DriverVersion { get; set; }
        public string DriverDate { get; set; }
        public string DriverProvider { get; set; }
    }

    /// <summary>
    /// One line of the inventory tree: a name with a value, or a group of lines.
    /// </summary>
    public class InventoryNode
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public List<InventoryNode> Children { get; set; } = new List<InventoryNode>();

        public InventoryNode Add(string name, string value = null)
        {
            var node = new InventoryNode { Name = name, Value = value };
            Children.Add(node);
            return node;
        }
    }

    /// <summary>
    /// The support links of a PC maker.
    /// </summary>
    public class OemSupport
    {
        public string ManufacturerName { get; set; }
        public string SupportLink { get; set; }
        public string SoftwareLink { get; set; }
    }

    /// <summary>
    /// A session has no download folder yet.
    /// </summary>
    public class NoSessionDownloadDirectoryException : Exception
    {
        public NoSessionDownloadDirectoryException(string exceptionMessage) : base(exceptionMessage)
        {
        }
    }
}
