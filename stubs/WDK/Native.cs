// Stand-in for the WDK device library: it plays the devices in memory.
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using WDK.USB;

namespace WDK.Native
{
    public static class Win32
    {
        private static readonly Dictionary<string, string> _parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Plays the PnP parent of a device that the USB tree doesn't give: of a root hub, of
        /// what stands above it, or of a network adapter.
        /// </summary>
        public static void SetParent(string pnpDeviceId, string parentPnpDeviceId)
        {
            lock (_parents)
            {
                _parents[pnpDeviceId] = parentPnpDeviceId;
            }
        }

        /// <summary>
        /// The PnP ID of the ancestor that stands level parents above the device, else null.
        /// </summary>
        public static string CM_Get_Ancestor_Device_ID(string pnpDeviceId, int level)
        {
            for (int i = 0; i < level && pnpDeviceId != null; i++)
            {
                string parent;
                lock (_parents)
                {
                    _parents.TryGetValue(pnpDeviceId, out parent);
                }
                if (parent == null)
                {
                    var entry = UsbDeviceManager.PlayedTree.Find(pnpDeviceId);
                    parent = (entry == null) ? null : entry.ParentPnpDeviceId;
                }
                pnpDeviceId = parent;
            }
            return pnpDeviceId;
        }
    }
}

namespace WDK.WMI
{
    public static class WMI
    {
        public static uint GetManagementBaseObjectUInt32Property(ManagementBaseObject managementObject, string name, uint defaultValue)
        {
            try
            {
                var value = managementObject[name];
                return (value == null) ? defaultValue : Convert.ToUInt32(value);
            }
            catch (ManagementException)
            {
                return defaultValue;
            }
        }
    }
}

namespace WDK
{
    public class AcpiTable
    {
        public byte[] Payload { get; set; }
    }

    public static class FirmwareTables
    {
        /// <summary>
        /// The played ACPI tables by their id.
        /// </summary>
        public static Dictionary<uint, AcpiTable> AcpiTables { get; } = new Dictionary<uint, AcpiTable>();

        /// <summary>
        /// The four characters packed into the id, the highest byte first.
        /// </summary>
        public static string UInt32ToString(uint id)
        {
            return Encoding.ASCII.GetString(new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id });
        }

        public static AcpiTable GetAcpiTable(uint id)
        {
            return AcpiTables[id];
        }
    }
}
