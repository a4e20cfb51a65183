// Stand-in for the WDK device library: it plays the devices in memory.
using System.Collections.Generic;
using WDK.USB;

namespace WDK.LocalDevice
{
    public enum LocalDeviceNodeType
    {
        Root,
        HostController,
        Hub,
        ExternalDevice,
        Nothing,
    }

    /// <summary>
    /// A node of the USB tree: the root, a host controller (Data: its root hub's UsbHubInfo), an
    /// external hub (UsbExternalHubInfo), an external device (UsbExternalDeviceInfo) or an empty
    /// port. A hub's Children hold one node per port, port N at index N - 1.
    /// </summary>
    public class LocalDeviceTreeNode
    {
        public LocalDeviceNodeType Type { get; private set; }

        public object Data { get; private set; }

        public List<LocalDeviceTreeNode> Children { get; private set; }

        private LocalDeviceTreeNode(LocalDeviceNodeType type, object data)
        {
            Type = type;
            Data = data;
        }

        private LocalDeviceTreeNode(LocalDeviceNodeType type, object data, int ports, LocalDeviceTreeNode[] attached)
            : this(type, data)
        {
            Children = new List<LocalDeviceTreeNode>();
            for (int i = 0; i < ports; i++)
            {
                Children.Add(new LocalDeviceTreeNode(LocalDeviceNodeType.Nothing, null));
            }
            foreach (var node in attached)
            {
                Children[node.PortInfo.PortNumber - 1] = node;
            }
        }

        internal static LocalDeviceTreeNode Root(LocalDeviceTreeNode[] hostControllers)
        {
            var root = new LocalDeviceTreeNode(LocalDeviceNodeType.Root, null);
            root.Children = new List<LocalDeviceTreeNode>(hostControllers);
            return root;
        }

        public static LocalDeviceTreeNode HostController(UsbHubInfo rootHub, int ports, params LocalDeviceTreeNode[] attached)
        {
            return new LocalDeviceTreeNode(LocalDeviceNodeType.HostController, rootHub, ports, attached);
        }

        public static LocalDeviceTreeNode Hub(UsbExternalHubInfo hub, int ports, params LocalDeviceTreeNode[] attached)
        {
            return new LocalDeviceTreeNode(LocalDeviceNodeType.Hub, hub, ports, attached);
        }

        public static LocalDeviceTreeNode Device(UsbExternalDeviceInfo device)
        {
            return new LocalDeviceTreeNode(LocalDeviceNodeType.ExternalDevice, device);
        }

        internal UsbPortInfo PortInfo
        {
            get { return (Data is UsbExternalHubInfo) ? ((UsbExternalHubInfo)Data).PortInfo : ((UsbExternalDeviceInfo)Data).PortInfo; }
        }

        /// <summary>
        /// The hub that this node is, for a host controller or an external hub.
        /// </summary>
        internal UsbHubInfo HubInfo
        {
            get { return (Data is UsbExternalHubInfo) ? ((UsbExternalHubInfo)Data).HubInfo : Data as UsbHubInfo; }
        }
    }
}
