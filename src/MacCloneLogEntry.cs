/*
 * Log entry that records a cloned dock MAC address, with the address text as its description.
 */
namespace ObdeDor
{
    internal class MacCloneLogEntry : DockWorksLogEntry
    {
        public MacCloneLogEntry(string macAddress)
            : base(LogEntryType.MacClone)
        {
            this.TypeProperty = "Dock Mac address (cloned)";
            this.DescriptionProperty = macAddress;
        }
    }
}
