using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using WDK;
using WDK.LocalDevice;
using WDK.Monitor;
using WDK.NET;
using WDK.USB;
using Application = System.Windows.Forms.Application;

// The played devices are one machine's: the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeDor.Tests
{
    /// <summary>
    /// Plays the laptop and the dock through the WDK stand-in, runs the log server stand-in and
    /// joins DockWorks as MainWindow does. Each test gets them fresh.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        internal const string RootHubId = @"USB\ROOT_HUB30\1";
        internal const string DockHubId = @"USB\VID_1111&PID_0001\DOCKHUB";
        internal const string DockEthernetId = @"USB\VID_1111&PID_0008\DOCKETH";
        internal const string DockEthernetMac = "00E04C680001";
        internal const string MotherboardMac = "001122334455";

        internal readonly LogServer.Server Server = new LogServer.Server(IPAddress.Loopback, 0);
        internal DockWorks DockWorks;
        internal int Inserted;
        internal int Removed;

        private readonly List<string> _adapters = new List<string>();
        private readonly List<string> _monitors = new List<string>();

        protected Harness()
        {
            Properties.Settings.Default["WaitingTimeForReconnection"] = 200;
            Properties.Settings.Default["NetworkManagerOnceTimerDueTime"] = 300;
            SetDefaults("False", "False");
            ClearMemento();

            Server.Start();
            DockWorksLogger.LogServerIPAddress = "127.0.0.1";
            DockWorksLogger.LogServerPort = Server.Port;
            EnvironmentHelper.IsLogEnabled = true;
        }

        public void Dispose()
        {
            if (DockWorks != null)
            {
                DockWorks.Stop();
            }
            Server.Stop();
            UsbDeviceManager.Play(new UsbDeviceTree());
            _adapters.ForEach(NetworkAdapter.Unplug);
            _monitors.ForEach(MonitorManager.Unplug);
            DeviceEvents.Flush();
            ClearMemento();
        }

        internal static void SetDefaults(string autoSwitch, string passThrough)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(EnvironmentHelper.DockWorksRegistryKeyPath))
            {
                key.SetValue("AutoSwitchDefault", autoSwitch);
                key.SetValue("PassThroughDefault", passThrough);
            }
        }

        internal static string Memento(string type)
        {
            return Path.Combine(Application.StartupPath, "Memento", type);
        }

        private static void ClearMemento()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Memento("Wifi")));
            foreach (var type in new[] { "Wifi", "Ethernet" })
            {
                File.Delete(Memento(type));
            }
        }

        internal DockWorks StartDockWorks()
        {
            DockWorks = new DockWorks();
            DockWorks.DockingStationInserted += (sender, e) => Interlocked.Increment(ref Inserted);
            DockWorks.DockingStationRemoved += (sender, e) => Interlocked.Increment(ref Removed);
            DockWorks.Start(IntPtr.Zero);
            DeviceEvents.Flush();
            return DockWorks;
        }

        internal static void Eventually(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                {
                    throw new Xunit.Sdk.XunitException("timed out waiting until " + what);
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The log entries that reached the log server with this text in their JSON.
        /// </summary>
        internal string[] Entries(string text)
        {
            return Server.Received.Where(packet => packet.Type == 1 && packet.Text.Contains(text)).Select(packet => packet.Text).ToArray();
        }

        internal string[] EntriesAbout(string description)
        {
            return Entries("\"Description\":\"" + description + "\"");
        }

        internal static UsbPortInfo Port(int port, ushort vendorId, ushort productId, byte deviceClass)
        {
            return new UsbPortInfo
            {
                PortNumber = port,
                DeviceDescriptor = new UsbDeviceDescriptor { VendorId = vendorId, ProductId = productId, DeviceClass = deviceClass, Manufacturer = "Maker", SerialNumber = "SN" + productId },
            };
        }

        internal static LocalDeviceTreeNode Device(int port, ushort vendorId, ushort productId, string name, string className = "USB")
        {
            string pnpDeviceId = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}\{2}", vendorId, productId, name.ToUpperInvariant());
            return LocalDeviceTreeNode.Device(new UsbExternalDeviceInfo
            {
                PnpDeviceId = pnpDeviceId,
                ContainerId = "{" + name + "}",
                ClassName = className,
                Manufacturer = "Maker",
                Name = name,
                PortInfo = Port(port, vendorId, productId, 0),
            });
        }

        /// <summary>
        /// The dock's hub on a port of the laptop: its Ethernet chip on port 1, its audio chip on
        /// port 2, the optional card reader on port 5, and what is plugged into it.
        /// </summary>
        internal static LocalDeviceTreeNode DockHub(int ports = 5, bool audio = true, bool cardReader = true, params LocalDeviceTreeNode[] plugged)
        {
            var attached = new List<LocalDeviceTreeNode>(plugged) { Device(1, 0x1111, 0x0008, "DockEth") };
            if (audio)
            {
                attached.Add(Device(2, 0x1111, 0x0002, "DockAudio"));
            }
            if (cardReader)
            {
                attached.Add(Device(5, 0x1111, 0x0005, "DockCardReader"));
            }
            var hub = new UsbExternalHubInfo
            {
                HubInfo = new UsbHubInfo { VendorId = 0x1111, ProductId = 0x0001, PnpDeviceId = DockHubId, Name = "Dock hub" },
                PortInfo = Port(1, 0x1111, 0x0001, (byte)USB.BaseClass.Hub),
            };
            return LocalDeviceTreeNode.Hub(hub, ports, attached.ToArray());
        }

        /// <summary>
        /// Plays the laptop's USB tree: one host controller, with these on its ports.
        /// </summary>
        internal static void PlayLaptop(params LocalDeviceTreeNode[] plugged)
        {
            var rootHub = new UsbHubInfo { VendorId = 0x8086, ProductId = 0xA36D, PnpDeviceId = RootHubId, Name = "Root hub" };
            UsbDeviceManager.Play(new UsbDeviceTree(LocalDeviceTreeNode.HostController(rootHub, 4, plugged)));
        }

        internal void PlugAdapter(string deviceId, NetworkAdapterType type, string pnpDeviceId, string mac, bool onMotherboard, bool enabled, bool cableConnected)
        {
            var adapter = new NetworkAdapter
            {
                Type = type,
                Caption = deviceId,
                DeviceId = deviceId,
                PermanentMac = mac,
                Manufacturer = "Maker",
                FriendlyName = deviceId + " adapter",
                PnpDeviceId = pnpDeviceId,
                IsOnMotherboard = onMotherboard,
                Speed = 1000000000,
            };
            NetworkAdapter.Plug(adapter, enabled, cableConnected);
            _adapters.Add(deviceId);
        }

        internal void PlugDockEthernet()
        {
            PlugAdapter("DOCKETH", NetworkAdapterType.Ethernet, DockEthernetId, DockEthernetMac, false, true, true);
        }

        internal void PlugMonitor(string pnpDeviceId, MonitorVideoOutputTechnology technology)
        {
            MonitorManager.Plug(new MonitorInfo { VideoOutputTechnology = technology, Manufacturer = "Maker", ModelName = pnpDeviceId, Description = pnpDeviceId, PnpDeviceId = pnpDeviceId });
            _monitors.Add(pnpDeviceId);
        }
    }
}
