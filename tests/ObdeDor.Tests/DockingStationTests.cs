using System;
using System.IO;
using WDK;
using WDK.LocalDevice;
using WDK.NET;
using WDK.Native;
using WDK.USB;
using Xunit;
using Application = System.Windows.Forms.Application;

namespace ObdeDor.Tests
{
    /// <summary>
    /// Job J2: the docking stations of Models/ are found in the USB tree at start and after each
    /// hotplug.
    /// </summary>
    public class DockingStationTests : Harness
    {
        [Fact]
        public void DockIsInsertedAtStartAndRemovedWithItsHub()
        {
            // A model file without ModelName is skipped; the others still load.
            Assert.True(File.Exists(Path.Combine(Application.StartupPath, "Models", "NoModelName.xml")));
            PlayLaptop(DockHub());

            StartDockWorks();
            Assert.Equal(1, Inserted);

            PlayLaptop();
            DeviceEvents.Flush();
            Assert.Equal(1, Removed);
        }

        [Fact]
        public void DockThatLacksARequiredDeviceIsNotDetected()
        {
            PlayLaptop(DockHub(audio: false));

            StartDockWorks();

            Assert.Equal(0, Inserted);
        }

        [Theory]
        [InlineData(5)]     // its port is empty
        [InlineData(4)]     // its port is past the hub's port count
        public void DockIsDetectedWithoutItsOptionalDevice(int hubPorts)
        {
            PlayLaptop(DockHub(hubPorts, cardReader: false));

            StartDockWorks();

            Assert.Equal(1, Inserted);
        }

        [Fact]
        public void OptionalDevicePluggedLaterIsTakenAsPartOfTheDock()
        {
            PlayLaptop(DockHub(cardReader: false));
            PlugDockEthernet();
            StartDockWorks();

            PlayLaptop(DockHub(plugged: Device(4, 0x0781, 0x5581, "Stick", "DiskDrive")));
            Eventually(() => EntriesAbout("Stick").Length == 1, "the stick is logged");
            Assert.Empty(EntriesAbout("DockCardReader"));

            PlayLaptop();
            DeviceEvents.Flush();
            Assert.Equal(1, Removed);
        }

        [Fact]
        public void ThunderboltDockIsDetectedThroughTheAncestorItSharesWithItsEthernet()
        {
            const string tbRootHub = @"USB\ROOT_HUB30\TB";
            const string tbEthernet = @"PCI\VEN_8086&DEV_15F2\TBETH";
            var rootHub = new UsbHubInfo { VendorId = 0x2222, ProductId = 0x0001, PnpDeviceId = tbRootHub, Name = "Thunderbolt root hub" };
            UsbDeviceManager.Play(new UsbDeviceTree(LocalDeviceTreeNode.HostController(rootHub, 2, Device(1, 0x2222, 0x0002, "TbAudio"))));
            PlugAdapter("TBETH", NetworkAdapterType.Ethernet, tbEthernet, "0050B6000001", false, true, true);

            // The root hub's ancestor doesn't resolve yet.
            StartDockWorks();
            Assert.Equal(0, Inserted);
            DockWorks.Stop();

            Win32.SetParent(tbRootHub, @"PCI\TB\HOSTCONTROLLER");
            Win32.SetParent(@"PCI\TB\HOSTCONTROLLER", @"PCI\TB\UPSTREAM");
            Win32.SetParent(@"PCI\TB\UPSTREAM", @"PCI\TB\BRIDGE");
            Win32.SetParent(tbEthernet, @"PCI\TB\DOWNSTREAM");
            Win32.SetParent(@"PCI\TB\DOWNSTREAM", @"PCI\TB\BRIDGE");
            DockWorks.Start(IntPtr.Zero);
            DeviceEvents.Flush();

            Assert.Equal(1, Inserted);
            Eventually(() => Entries("\"Unique_Dock_Name\":\"ThunderboltDock-0050B6000001\"").Length > 0, "the entries carry the dock's Ethernet MAC");
        }
    }
}
