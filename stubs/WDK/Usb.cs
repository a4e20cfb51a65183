// Stand-in for the WDK device library: it plays the devices in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using WDK.LocalDevice;

namespace WDK.USB
{
    public static class USB
    {
        public enum BaseClass : byte
        {
            Device = 0x00,
            Audio = 0x01,
            Communications = 0x02,
            HumanInterfaceDevice = 0x03,
            Physical = 0x05,
            Image = 0x06,
            Printer = 0x07,
            Storage = 0x08,
            Hub = 0x09,
            CdcData = 0x0A,
            SmartCard = 0x0B,
            ContentSecurity = 0x0D,
            Video = 0x0E,
            PersonalHealthcare = 0x0F,
            AudioVideo = 0x10,
            Billboard = 0x11,
            Diagnostic = 0xDC,
            WirelessController = 0xE0,
            Miscellaneous = 0xEF,
            ApplicationSpecific = 0xFE,
            VendorSpecific = 0xFF,
        }

        public static string GetUsbBaseClassDescription(byte baseClass)
        {
            return Enum.IsDefined(typeof(BaseClass), baseClass) ? ((BaseClass)baseClass).ToString() : "Unknown";
        }
    }

    public class UsbHubInfo
    {
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public string PnpDeviceId { get; set; }
        public string Name { get; set; }
    }

    public class UsbDeviceDescriptor
    {
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public byte DeviceClass { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
    }

    public class UsbPortInfo
    {
        public int PortNumber { get; set; }
        public UsbDeviceDescriptor DeviceDescriptor { get; set; }
    }

    public class UsbExternalHubInfo
    {
        public UsbHubInfo HubInfo { get; set; }
        public UsbPortInfo PortInfo { get; set; }
    }

    /// <summary>
    /// An external device, or one of its functions in the Children of the device.
    /// </summary>
    public class UsbExternalDeviceInfo
    {
        public string PnpDeviceId { get; set; }
        public string ContainerId { get; set; }
        public string ClassName { get; set; }
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public UsbPortInfo PortInfo { get; set; }
        public List<UsbExternalDeviceInfo> Children { get; } = new List<UsbExternalDeviceInfo>();

        /// <summary>
        /// This device or the function of it that has the PnP ID, else null.
        /// </summary>
        public UsbExternalDeviceInfo Find(string pnpDeviceId)
        {
            if (string.Equals(PnpDeviceId, pnpDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }
            return Children.Select(child => child.Find(pnpDeviceId)).FirstOrDefault(found => found != null);
        }
    }

    public class UsbDeviceTree
    {
        /// <summary>
        /// A PnP ID of the tree: the node that holds it, its parent's PnP ID and the hub whose
        /// port it sits on (null for a root hub).
        /// </summary>
        internal class Entry
        {
            public string PnpDeviceId;
            public string ParentPnpDeviceId;
            public LocalDeviceTreeNode Node;
            public UsbHubInfo Hub;
        }

        public LocalDeviceTreeNode RootNode { get; private set; }

        public UsbDeviceTree(params LocalDeviceTreeNode[] hostControllers)
        {
            RootNode = LocalDeviceTreeNode.Root(hostControllers);
        }

        public LocalDeviceTreeNode FindNode(string pnpDeviceId)
        {
            var entry = Find(pnpDeviceId);
            return (entry == null) ? null : entry.Node;
        }

        public UsbHubInfo GetHubInfo(string pnpDeviceId)
        {
            var entry = Find(pnpDeviceId);
            return (entry == null) ? null : entry.Hub;
        }

        public List<LocalDeviceTreeNode> MatchVidPid(ushort vendorId, ushort productId)
        {
            return Entries().Select(entry => entry.Node).Distinct().Where(node =>
            {
                if (node.Type == LocalDeviceNodeType.ExternalDevice)
                {
                    var descriptor = node.PortInfo.DeviceDescriptor;
                    return descriptor.VendorId == vendorId && descriptor.ProductId == productId;
                }
                return node.HubInfo.VendorId == vendorId && node.HubInfo.ProductId == productId;
            }).ToList();
        }

        internal Entry Find(string pnpDeviceId)
        {
            return Entries().FirstOrDefault(entry => string.Equals(entry.PnpDeviceId, pnpDeviceId, StringComparison.OrdinalIgnoreCase));
        }

        internal IEnumerable<Entry> Entries()
        {
            return RootNode.Children.SelectMany(hostController => Entries(hostController, null, null));
        }

        private static IEnumerable<Entry> Entries(LocalDeviceTreeNode node, string parent, UsbHubInfo hub)
        {
            switch (node.Type)
            {
                case LocalDeviceNodeType.HostController:
                case LocalDeviceNodeType.Hub:
                    var self = new Entry { PnpDeviceId = node.HubInfo.PnpDeviceId, ParentPnpDeviceId = parent, Node = node, Hub = hub };
                    return new[] { self }.Concat(node.Children.SelectMany(child => Entries(child, self.PnpDeviceId, node.HubInfo)));
                case LocalDeviceNodeType.ExternalDevice:
                    return Functions((UsbExternalDeviceInfo)node.Data, parent, node, hub);
                default:
                    return Enumerable.Empty<Entry>();
            }
        }

        private static IEnumerable<Entry> Functions(UsbExternalDeviceInfo info, string parent, LocalDeviceTreeNode node, UsbHubInfo hub)
        {
            var self = new Entry { PnpDeviceId = info.PnpDeviceId, ParentPnpDeviceId = parent, Node = node, Hub = hub };
            return new[] { self }.Concat(info.Children.SelectMany(child => Functions(child, info.PnpDeviceId, node, hub)));
        }
    }

    /// <summary>
    /// Watches the played USB tree: Start raises Startup with it, and each tree played after
    /// that raises UsbHotplug with the PnP IDs that came and went.
    /// </summary>
    public class UsbDeviceManager
    {
        public class StartupEventArgs : EventArgs
        {
            public UsbDeviceTree UsbDeviceTree { get; internal set; }
        }

        public class UsbHotplugEventArgs : EventArgs
        {
            public UsbDeviceTree OldUsbDeviceTree { get; internal set; }
            public UsbDeviceTree NewUsbDeviceTree { get; internal set; }
            public string[] InsertedPnpDeviceIds { get; internal set; }
            public string[] RemovedPnpDeviceIds { get; internal set; }
        }

        private static readonly object _lock = new object();
        private static readonly List<UsbDeviceManager> _started = new List<UsbDeviceManager>();

        /// <summary>
        /// The USB tree that is plugged in now.
        /// </summary>
        public static UsbDeviceTree PlayedTree { get; private set; } = new UsbDeviceTree();

        public event EventHandler<StartupEventArgs> Startup;

        public event EventHandler<UsbHotplugEventArgs> UsbHotplug;

        /// <summary>
        /// Plays a new USB tree in place of the one plugged in now.
        /// </summary>
        public static void Play(UsbDeviceTree tree)
        {
            lock (_lock)
            {
                var oldIds = PlayedTree.Entries().Select(entry => entry.PnpDeviceId).ToList();
                var newIds = tree.Entries().Select(entry => entry.PnpDeviceId).ToList();
                var e = new UsbHotplugEventArgs
                {
                    OldUsbDeviceTree = PlayedTree,
                    NewUsbDeviceTree = tree,
                    InsertedPnpDeviceIds = newIds.Except(oldIds, StringComparer.OrdinalIgnoreCase).ToArray(),
                    RemovedPnpDeviceIds = oldIds.Except(newIds, StringComparer.OrdinalIgnoreCase).ToArray(),
                };
                PlayedTree = tree;
                if (e.InsertedPnpDeviceIds.Length + e.RemovedPnpDeviceIds.Length == 0)
                {
                    return;
                }
                foreach (var manager in _started)
                {
                    DeviceEvents.Post(() => { if (manager.IsStarted) manager.UsbHotplug?.Invoke(manager, e); });
                }
            }
        }

        private bool IsStarted
        {
            get { lock (_lock) { return _started.Contains(this); } }
        }

        public void Start(IntPtr windowHandle)
        {
            lock (_lock)
            {
                _started.Add(this);
                var e = new StartupEventArgs { UsbDeviceTree = PlayedTree };
                DeviceEvents.Post(() => { if (IsStarted) Startup?.Invoke(this, e); });
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _started.Remove(this);
            }
        }
    }
}
