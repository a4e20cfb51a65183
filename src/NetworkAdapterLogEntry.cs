/*
 * Log entry for a network adapter being attached or removed. The flag picks the entry type, and
 * the entry records the adapter kind, manufacturer, permanent MAC as the distinct id, and friendly
 * name.
 */
using System;

namespace ObdeDor
{
    internal class NetworkAdapterLogEntry : DockWorksLogEntry
    {
        public NetworkAdapterLogEntry(NetworkManager.NetworkAdapterDescriptor adapter, bool inserted)
            : base(inserted ? LogEntryType.DeviceInserted : LogEntryType.DeviceRemoved)
        {
            switch (adapter.Type)
            {
                case WDK.NET.NetworkAdapterType.Ethernet:
                    this.TypeProperty = "Ethernet";
                    break;
                case WDK.NET.NetworkAdapterType.Wifi:
                    this.TypeProperty = "WiFi";
                    break;
                case WDK.NET.NetworkAdapterType.Bluetooth:
                    this.TypeProperty = "Bluetooth";
                    break;
                // This constructor leaves TypeProperty unassigned for any other adapter type.
                default:
                    break;
            }

            this.ManufacturerProperty = adapter.Manufacturer;
            this.DistinctIdProperty = WDK.NET.NetworkUtility.FormatMacAddress(adapter.PermanentMac, "-");
            this.DescriptionProperty = adapter.FriendlyName;
        }
    }
}
