using System.Linq;
using WDK;
using WDK.Monitor;
using WDK.NET;
using Xunit;

namespace ObdeDor.Tests
{
    /// <summary>
    /// Job J3: what is plugged into the dock reaches the log server once the dock's Ethernet MAC
    /// is known.
    /// </summary>
    public class LoggingTests : Harness
    {
        [Fact]
        public void DockDevicesAreLoggedOnceWhenTheDockEthernetMacIsKnown()
        {
            PlayLaptop(DockHub(plugged: Device(3, 0x046D, 0xC077, "Mouse")));
            StartDockWorks();
            Eventually(() => Entries("\"Type\":\"OS\"").Length == 1, "the AppStartup entry arrives");
            Assert.Empty(EntriesAbout("Mouse"));

            PlugDockEthernet();
            Eventually(() => EntriesAbout("Mouse").Length == 1, "the mouse is logged");

            Assert.Equal(2, Server.Received[0].Type);
            string mouse = EntriesAbout("Mouse")[0];
            Assert.Contains("\"Unique_Dock_Name\":\"TestDock-" + DockEthernetMac + "\"", mouse);
            Assert.Contains("\"VID\":\"0x046D\"", mouse);
            Assert.Contains("\"Connected\":\"1\"", mouse);
            Assert.Contains("\"Distinct_ID\":\"00-E0-4C-68-00-01\"", EntriesAbout("DOCKETH adapter")[0]);

            NetworkAdapter.Unplug("DOCKETH");
            PlugDockEthernet();
            Eventually(() => EntriesAbout("DOCKETH adapter").Length == 3, "the adapter's removal and return are logged");
            Assert.Single(EntriesAbout("Mouse"));
        }

        [Fact]
        public void DevicesThatComeAndGoWhileDockedAreLoggedAndNotOnceTheDockLeft()
        {
            PlayLaptop(DockHub());
            PlugDockEthernet();
            StartDockWorks();
            Eventually(() => EntriesAbout("DOCKETH adapter").Length == 1, "the dock is logged");

            PlayLaptop(DockHub(plugged: Device(4, 0x0781, 0x5581, "Stick", "DiskDrive")));
            PlugMonitor(@"DISPLAY\EXT0001", MonitorVideoOutputTechnology.DisplayPort);
            PlugMonitor(@"DISPLAY\INT0001", MonitorVideoOutputTechnology.Internal);
            Eventually(() => EntriesAbout("Stick").Length == 1 && EntriesAbout(@"DISPLAY\EXT0001").Length == 1, "the stick and the monitor are logged");
            Assert.Contains("\"Type\":\"Storage\"", EntriesAbout("Stick")[0]);

            PlayLaptop(DockHub());
            Eventually(() => EntriesAbout("Stick").Length == 2, "the stick's removal is logged");
            Assert.Contains("\"Connected\":\"0\"", EntriesAbout("Stick")[1]);
            Assert.Empty(EntriesAbout(@"DISPLAY\INT0001"));

            PlayLaptop(Device(2, 0x18D1, 0x4EE1, "Phone"));
            DeviceEvents.Flush();
            Assert.Equal(1, Removed);
            Assert.Empty(EntriesAbout("Phone"));
        }

        [Fact]
        public void LoggerReconnectsWhenTheServerComesBack()
        {
            PlayLaptop(DockHub());
            PlugDockEthernet();
            StartDockWorks();
            Eventually(() => EntriesAbout("DOCKETH adapter").Length == 1, "the dock is logged");

            Server.Stop();
            Server.Start();
            Eventually(() => Server.Received.Count(packet => packet.Type == 2) >= 2, "the logger connects again");
            PlayLaptop(DockHub(plugged: Device(4, 0x0781, 0x5581, "Stick", "DiskDrive")));

            Eventually(() => EntriesAbout("Stick").Length == 1, "the stick is logged after the reconnection");
        }
    }
}
