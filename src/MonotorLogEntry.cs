/*
 * Log entry for a monitor being attached or removed. The flag picks the entry type, and the
 * monitor's manufacturer, model name and description fill its fields.
 */
namespace ObdeDor
{
    internal class MonotorLogEntry : DockWorksLogEntry
    {
        public MonotorLogEntry(DockWorks.MonitorDescriptor monitor, bool inserted)
            : base(inserted ? LogEntryType.DeviceInserted : LogEntryType.DeviceRemoved)
        {
            this.TypeProperty = "Monitor";
            this.ManufacturerProperty = monitor.Manufacturer;
            this.DeviceInfoProperty = monitor.ModelName;
            this.DescriptionProperty = monitor.Description;
        }
    }
}
