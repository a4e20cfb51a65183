using System.IO;
using System.Threading.Tasks;
using WDK;
using WDK.NET;
using Xunit;

namespace ObdeDor.Tests
{
    /// <summary>
    /// Jobs J5, J6 and J9: auto switch and MAC pass-through while the dock's Ethernet is
    /// connected, undone when it goes, when they are turned off or when DockWorks stops.
    /// </summary>
    public class NetworkSwitchTests : Harness
    {
        private void PlayLaptopWithDock(bool wifi = true, bool ethernetEnabled = true)
        {
            if (wifi)
            {
                PlugAdapter("WIFI", NetworkAdapterType.Wifi, @"PCI\VEN_8086&DEV_2723\WIFI", "A0B1C2D3E4F5", true, true, true);
            }
            PlugAdapter("ETH0", NetworkAdapterType.Ethernet, @"PCI\VEN_8086&DEV_15BB\ETH0", MotherboardMac, true, ethernetEnabled, false);
            PlayLaptop(DockHub());
            PlugDockEthernet();
        }

        private static bool IsEnabled(string deviceId)
        {
            return new NetworkAdapter { DeviceId = deviceId }.IsEnabled() == true;
        }

        [Theory]
        [InlineData("cable unplugged")]
        [InlineData("adapter removed")]
        [InlineData("dock removed")]
        [InlineData("auto switch turned off")]
        public void AutoSwitchTurnsTheWifiOffWhileTheDockEthernetIsConnected(string end)
        {
            SetDefaults("True", "False");
            PlayLaptopWithDock();

            var dockWorks = StartDockWorks();
            Eventually(() => !IsEnabled("WIFI"), "the Wi-Fi is off");
            Assert.Equal("Enable", File.ReadAllText(Memento("Wifi")));
            Assert.True(IsEnabled("ETH0"));

            switch (end)
            {
                case "cable unplugged": NetworkAdapter.ConnectCable("DOCKETH", false); break;
                case "adapter removed": NetworkAdapter.Unplug("DOCKETH"); break;
                case "dock removed": PlayLaptop(); break;
                default: dockWorks.IsAutoSwitchEnabled = false; break;
            }

            Eventually(() => IsEnabled("WIFI") && !File.Exists(Memento("Wifi")), "the Wi-Fi is back");
        }

        [Fact]
        public void WithoutOnboardWifiTheOnboardEthernetIsSwitched()
        {
            SetDefaults("True", "False");
            PlayLaptopWithDock(wifi: false);

            StartDockWorks();

            Eventually(() => !IsEnabled("ETH0"), "the onboard Ethernet is off");
            Assert.Equal("Enable", File.ReadAllText(Memento("Ethernet")));
        }

        [Fact]
        public void OnboardEthernetFoundDisabledGivesItsMacAndIsPutBack()
        {
            PlayLaptopWithDock(ethernetEnabled: false);

            var dockWorks = StartDockWorks();
            Assert.False(IsEnabled("ETH0"));
            Assert.False(File.Exists(Memento("Ethernet")));

            dockWorks.IsAutoSwitchEnabled = true;
            dockWorks.IsMacCloneEnabled = true;
            Eventually(() => NetworkAdapter.GetRegistryMac("DOCKETH") == MotherboardMac, "the motherboard MAC is cloned");
        }

        [Fact]
        public void RestartWithAMementoLeftRestoresThatState()
        {
            File.WriteAllText(Memento("Wifi"), "Enable");
            PlugAdapter("WIFI", NetworkAdapterType.Wifi, @"PCI\VEN_8086&DEV_2723\WIFI", "A0B1C2D3E4F5", true, false, true);
            PlugAdapter("ETH0", NetworkAdapterType.Ethernet, @"PCI\VEN_8086&DEV_15BB\ETH0", MotherboardMac, true, true, false);

            StartDockWorks();

            Assert.True(IsEnabled("WIFI"));
            Assert.False(File.Exists(Memento("Wifi")));
        }

        [Fact]
        public void MacPassThroughClonesTheMotherboardMacOntoTheDockEthernet()
        {
            SetDefaults("True", "True");
            PlayLaptopWithDock();

            var dockWorks = StartDockWorks();

            Eventually(() => NetworkAdapter.GetRegistryMac("DOCKETH") == MotherboardMac, "the motherboard MAC is cloned");
            Assert.False(IsEnabled("ETH0"));
            Assert.False(IsEnabled("WIFI"));
            Eventually(() => Entries("\"Type\":\"Dock Mac address (cloned)\"").Length == 1, "the clone is logged");

            dockWorks.IsMacCloneEnabled = false;

            Assert.Null(NetworkAdapter.GetRegistryMac("DOCKETH"));
            Assert.True(IsEnabled("ETH0"));
            Assert.False(IsEnabled("WIFI"));
        }

        [Fact]
        public void StopPutsBackTheOnboardAdaptersAndClearsTheClone()
        {
            SetDefaults("True", "True");
            PlayLaptopWithDock();
            var dockWorks = StartDockWorks();
            Eventually(() => NetworkAdapter.GetRegistryMac("DOCKETH") == MotherboardMac, "the motherboard MAC is cloned");

            dockWorks.Stop();

            Assert.True(IsEnabled("WIFI"));
            Assert.True(IsEnabled("ETH0"));
            Assert.Null(NetworkAdapter.GetRegistryMac("DOCKETH"));
            Assert.False(File.Exists(Memento("Wifi")) || File.Exists(Memento("Ethernet")));
        }

        [Fact]
        public async Task EnableDisableNetworkAdapterGivesUpOnAnAdapterThatDoesNotAnswer()
        {
            var networkManager = new NetworkManager(new DummyDockWorksLogger());

            var call = Task.Run(() => networkManager.EnableDisableNetworkAdapter("GONE", "Enable"));

            Assert.Same(call, await Task.WhenAny(call, Task.Delay(5000)));
            Assert.False(await call);
        }
    }
}
