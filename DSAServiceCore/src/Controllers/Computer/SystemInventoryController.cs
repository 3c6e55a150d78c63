/*
 * Builds the machine's inventory tree and writes it out as an HTML report. GatherSystemInventory
 * asks the gather controller for the raw system data, then arranges that data and the controller's
 * value collections into fixed sections, and caches the result in SystemInventory. The
 * manufacturer getters and WriteReport all read that cached inventory. WriteReport must run after
 * an inventory has been gathered or assigned, because it reads SystemInventory.RootNode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DSAServiceCore.Models;
using DSASharedCore.Controllers;
using DSASharedCore.Helpers;

namespace DSAServiceCore.Controllers.Computer
{
    /// <summary>
    /// The machine's inventory: its tree, and the detailed system report written from the template that ships with the program.
    /// </summary>
    public class SystemInventoryController : LoggingBaseClass
    {
        private readonly SystemGatherController _gatherController;
        private readonly uint _telemetrySessionId;

        public SystemInventoryController(SystemGatherController gatherController, uint telemetrySessionId)
        {
            _gatherController = gatherController;
            _telemetrySessionId = telemetrySessionId;
        }

        /// <summary>
        /// Set by GatherSystemInventory, and can also be assigned directly.
        /// </summary>
        public SystemInventory SystemInventory { get; set; }

        /// <summary>
        /// Null until an inventory is gathered or assigned.
        /// </summary>
        public string GetSystemManufacturer() => SystemInventory?.SystemManufacturer;

        public string GetMotherboardManufacturer() => SystemInventory?.MotherboardManufacturer;

        /// <summary>
        /// Gathers the machine and builds its inventory tree.
        /// </summary>
        public SystemInventory GatherSystemInventory()
        {
            TraceMethodStart($"telemetrySessionId: {_telemetrySessionId}");
            // The gather controller's value collections are read only after GatherSystem returns.
            var inventory = _gatherController.GatherSystem();
            var root = new InventoryNode { Name = "System" };
            var os = root.Add("Operating System");
            foreach (var value in _gatherController.OperatingSystemValues)
            {
                os.Add(value.Key, value.Value);
            }
            var bios = root.Add("BIOS and Board");
            foreach (var value in _gatherController.BiosValues)
            {
                bios.Add(value.Key, value.Value);
            }
            root.Add("Processor", _gatherController.Processor);
            var devices = root.Add("Devices");
            // Devices are grouped by class, with a null class filed under "Other", and the groups
            // are sorted by name. For example, Display, null and Audio give Audio, Display, Other.
            // Within a group, devices keep their gathered order.
            foreach (var group in inventory.Devices.GroupBy(d => d.Class ?? "Other").OrderBy(g => g.Key))
            {
                var classNode = devices.Add(group.Key);
                foreach (var device in group)
                {
                    // A device with no name is listed by its instance id.
                    var deviceNode = classNode.Add(device.Name ?? device.InstanceId);
                    deviceNode.Add("Manufacturer", device.Manufacturer);
                    // Only the first hardware id is shown; a device with none gets a null value.
                    deviceNode.Add("Hardware ID", device.HardwareIds.FirstOrDefault());
                    deviceNode.Add("Driver Version", device.DriverVersion);
                    deviceNode.Add("Driver Date", device.DriverDate);
                    deviceNode.Add("Driver Provider", device.DriverProvider);
                }
            }
            inventory.RootNode = root;
            SystemInventory = inventory;
            TraceMethodEnd();
            return inventory;
        }

        /// <summary>
        /// Writes the report (Common.SYSTEM_REPORT_HTML_FILENAME) into the folder and returns its path.
        /// </summary>
        public string WriteReport(string folder)
        {
            // The template is read from the folder the assembly was loaded from; if it is missing,
            // ReadAllText throws.
            var template = File.ReadAllText(Path.Combine(Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath), Common.SYSTEM_REPORT_HTML_TEMPLATE_FILENAME));
            var html = new StringBuilder();
            AppendNode(html, SystemInventory.RootNode);
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Common.SYSTEM_REPORT_HTML_FILENAME);
            // The date uses the current culture's full format ("F") and is HTML-encoded; any
            // existing report is overwritten.
            File.WriteAllText(path, template.Replace("{{date}}", WebUtility.HtmlEncode(DateTime.Now.ToString("F"))).Replace("{{inventory}}", html.ToString()));
            return path;
        }

        /// <summary>
        /// Each node becomes an li with a bold name, an optional ": value" and a nested ul for its
        /// children, so a node "OS" with child "Version" = "10" gives
        /// &lt;li&gt;&lt;b&gt;OS&lt;/b&gt;&lt;ul&gt;&lt;li&gt;&lt;b&gt;Version&lt;/b&gt;:
        /// 10&lt;/li&gt;&lt;/ul&gt;&lt;/li&gt;. The root's li has no enclosing list of its own.
        /// </summary>
        private static void AppendNode(StringBuilder html, InventoryNode node)
        {
            html.Append("<li><b>").Append(WebUtility.HtmlEncode(node.Name)).Append("</b>");
            // A null value leaves out the colon, while an empty string keeps ": ".
            if (node.Value != null)
            {
                html.Append(": ").Append(WebUtility.HtmlEncode(node.Value));
            }
            if (node.Children.Count > 0)
            {
                html.Append("<ul>");
                node.Children.ForEach(child => AppendNode(html, child));
                html.Append("</ul>");
            }
            html.Append("</li>");
        }
    }
}
