/*
 * Builds the log entry written at application startup: its type is "OS" and its description joins
 * the operating system's full name and version with a space.
 */
using Microsoft.VisualBasic;

namespace ObdeDor
{
    internal class AppStartupLogEntry : DockWorksLogEntry
    {
        public AppStartupLogEntry()
            : base(LogEntryType.AppStartup)
        {
            this.TypeProperty = "OS";

            var computer = new Microsoft.VisualBasic.Devices.Computer();
            this.DescriptionProperty = string.Format("{0} {1}", computer.Info.OSFullName, computer.Info.OSVersion);
        }
    }
}
