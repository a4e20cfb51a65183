/*
 * Every member of the logger interface is an empty method here, so opening, tagging or writing
 * entries through this type has no effect and the event is never raised.
 */
namespace ObdeDor
{
    internal class DummyDockWorksLogger : IDockWorksLogger
    {
        public event RemoteMessage.MessageReceivedEventHandler MessageReceived;

        public void Close()
        {
        }

        public void Open()
        {
        }

        public void SetTag(DockWorksLogger.Tag tag)
        {
        }

        public void WriteEntries(DockWorksLogEntry[] entries)
        {
        }

        public void WriteEntry(DockWorksLogEntry entry)
        {
        }
    }
}
