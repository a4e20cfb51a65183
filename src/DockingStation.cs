/*
 * Recognizes one model of USB docking station from an XML description and tracks which live
 * devices belong to it. The constructor parses the XML into candidate UsbTree layouts of UsbNode
 * hubs and devices; for Thunderbolt models it also reads the model and vendor numbers and counts
 * how many levels up the USB host controller and Ethernet elements meet. Exists matches the
 * layouts against a live UsbDeviceTree and, on success, fills a PnP id dictionary; the membership
 * queries read and extend that dictionary. OnDeviceRemoved drains it, and once it is empty the
 * object returns to the removed state, so Exists can run again.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Xml;
using WDK;
using WDK.Native;
using WDK.USB;

namespace ObdeDor
{
    //---------------------------------------------------
    // to remember the connection structure between
    // docking station's USB devices.
    //---------------------------------------------------
    internal class DockingStation
    {
        // for thunderbolt docking station
        private string _mutualAncestorPnpDeviceId = string.Empty;
        /// <summary>
        /// Read from the root's IsThunderbolt attribute; it chooses both how the layouts are read
        /// and whether Exists runs the WMI model check and the ancestor lookup.
        /// </summary>
        private bool _thunderbolt;
        /// <summary>
        /// Stays 0 for non-Thunderbolt stations; otherwise parsed as decimal and compared with the
        /// ModelId that WMI reports for each Thunderbolt device.
        /// </summary>
        private uint _modelId = 0;
        private uint _vendorId = 0;
        /// <summary>
        /// Number of parent steps from the UsbHostController element up to the element it shares
        /// with Ethernet, counted from 1. It stays 0 when no shared element below the XML root
        /// exists, and every ancestor check then turns itself off.
        /// </summary>
        private int _mutualAncestorForUsbHostController;
        /// <summary>
        /// Matching count of parent steps on the Ethernet side, used with CM_Get_Ancestor_Device_ID
        /// on an Ethernet adapter's PnP id.
        /// </summary>
        private int _mutualAncestorForEthernet;

        //---------------------------------------------------
        public string ModelName { get; private set; }

        //---------------------------------------------------
        private List<UsbTree> _usbTrees = new List<UsbTree>();

        //---------------------------------------------------
        // key: PNP Device ID. It is case insensitive.
        // value: UsbNode
        //---------------------------------------------------
        private Dictionary<string, UsbNode> _dictionary = new Dictionary<string, UsbNode>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// The layout matched by the last successful Exists call. Being non-null is exactly what
        /// IsInserted means, and OnDeviceRemoved clears it.
        /// </summary>
        private UsbTree _currentUsbTree = null;

        //---------------------------------------------------
        public DockingStation(string xmlFile)
        {
            // The file is read once; every layout and attribute is fixed at construction, and
            // malformed XML or missing attributes make the constructor throw.
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(xmlFile);

            // The root element must carry this exact name. If it is missing, the result is null
            // and the cast and GetAttribute call that follow fail.
            XmlNode xmlRootNode = xmlDocument.SelectSingleNode("MelvebexDockingStation");

            // GetAttribute returns an empty string for an absent attribute, so this one check
            // catches both a missing and a blank ModelName.
            ModelName = ((XmlElement)xmlRootNode).GetAttribute("ModelName");
            if (string.IsNullOrEmpty(ModelName))
            {
                throw new Exception("ModelName is not set.");
            }

            string thunderbolt;
            thunderbolt = ((XmlElement)xmlRootNode).GetAttribute("IsThunderbolt");
            if (string.IsNullOrEmpty(thunderbolt))
            {
                throw new Exception("IsThunderbolt is not set.");
            }
            // Convert.ToBoolean accepts "true" or "false" in any letter case; any other text
            // throws FormatException.
            _thunderbolt = Convert.ToBoolean(thunderbolt);
            if (_thunderbolt)
            {
                thunderbolt = ((XmlElement)xmlRootNode).GetAttribute("ModelId");
                if (string.IsNullOrEmpty(thunderbolt))
                {
                    throw new Exception("ModelId is not set.");
                }
                // uint.Parse reads decimal here, unlike Vid and Pid on the nodes, which are read
                // as hexadecimal.
                _modelId = uint.Parse(thunderbolt);

                thunderbolt = ((XmlElement)xmlRootNode).GetAttribute("VendorId");
                if (string.IsNullOrEmpty(thunderbolt))
                {
                    throw new Exception("VendorId is not set.");
                }
                _vendorId = uint.Parse(thunderbolt);

                // For a Thunderbolt station, each UsbRootHub child of the root becomes its own
                // candidate layout, with that hub as the only child of the layout's root.
                foreach (XmlNode node in xmlRootNode.ChildNodes)
                {
                    if (node.Name == "UsbRootHub")
                    {
                        _usbTrees.Add(new UsbTree(node));
                    }
                    else
                    {
                        foreach (XmlNode childUsbTree in xmlRootNode.ChildNodes)
                        {
                            if (childUsbTree.Name == "UsbTree")
                            {
                                _usbTrees.Add(new UsbTree(childUsbTree));
                            }
                        }
                    }
                }

                // nodes from leaf to UsbHostController
                List<XmlNode> usbHostControllerChildNodes;
                // Filled with the UsbHostController's ancestors, nearest first, stopping just
                // below the XML root. Index j + 1 in this list is the level count stored for the
                // host controller.
                usbHostControllerChildNodes = new List<XmlNode>();

                // find the mutual ancestor node with "UsbHostController" node
                var nsMgr = new XmlNamespaceManager(xmlDocument.NameTable);
                // The elements are found by namespace URI: the XML must declare namespaces
                // "UsbHostController" and "Ethernet" on these elements for the XPath queries to
                // find them. Both elements must exist; if either is missing, the parent walk below
                // throws on a null node.
                nsMgr.AddNamespace("usbhc", "UsbHostController");
                nsMgr.AddNamespace("eth", "Ethernet");
                XmlNode xmlChildNode = xmlRootNode.SelectSingleNode("//usbhc:UsbHostController", nsMgr);
                // Walks parent by parent up to, but not including, the XML root. If the host
                // controller is a direct child of the root, the list stays empty.
                while (true)
                {
                    var parentNode = xmlChildNode.ParentNode;
                    if (parentNode == xmlRootNode)
                    {
                        break;
                    }
                    usbHostControllerChildNodes.Add(parentNode);
                    xmlChildNode = parentNode;
                }
                xmlChildNode = xmlRootNode.SelectSingleNode("//eth:Ethernet", nsMgr);
                // Walks up from the Ethernet element, counting levels in i, until one of its
                // ancestors appears in the host controller list. Example:
                // root>A>B>UsbHostController and root>A>C>Ethernet give the list [B, A]. C at i=1
                // matches nothing, and A at i=2 matches j=2, so both level counts become 2.
                int i = 0;
                while (true)
                {
                    var parentNode = xmlChildNode.ParentNode;
                    if (parentNode == xmlRootNode)
                    {
                        break;
                    }
                    ++i;
                    int j = 0;
                    foreach (var node in usbHostControllerChildNodes)
                    {
                        ++j;
                        if (parentNode == node)
                        {
                            _mutualAncestorForUsbHostController = j;
                            break;
                        }
                    }
                    // The field starts at 0 and is set only on a match, so a positive value means
                    // the first shared element has been found.
                    if (_mutualAncestorForUsbHostController > 0)
                    {
                        _mutualAncestorForEthernet = i;
                        break;
                    }
                    xmlChildNode = parentNode;
                }
            }
            else
            {
                // A non-Thunderbolt station reads only UsbTree elements; each one holds one or two
                // UsbHub elements.
                foreach (XmlNode childUsbTree in xmlRootNode.ChildNodes)
                {
                    if (childUsbTree.Name == "UsbTree")
                    {
                        _usbTrees.Add(new UsbTree(childUsbTree));
                    }
                }
            }
        }

        //---------------------------------------------------
        //---------------------------------------------------
        public bool Exists(UsbDeviceTree usbDeviceTree)
        {
            // Exists is meant to be polled while the station is absent. A second successful match
            // would add the same PnP ids to the dictionary again, and Dictionary.Add would throw
            // on them.
            if (IsInserted)
            {
                throw new InvalidOperationException("Can't call DockingStation.Exists() before the docking station hasn't removed yet.");
            }

            // Layouts are tried in file order, and the first one that matches the live tree and
            // passes the Thunderbolt checks wins.
            foreach (UsbTree usbTree in _usbTrees)
            {
                if (usbTree.Match(usbDeviceTree))
                {
                    if (_thunderbolt)
                    {
                        string mutualAncestorPnpDeviceId = string.Empty;
                        if (_mutualAncestorForUsbHostController > 0)
                        {
                            // The first hub's PnpDeviceId was just recorded by Match. Walking up
                            // one level more than the XML count gives the id of the shared device,
                            // and IsEthernetOnDockingStation later compares an adapter's ancestor
                            // with that id. An empty result skips this layout.
                            mutualAncestorPnpDeviceId = Win32.CM_Get_Ancestor_Device_ID(
                                usbTree.RootNode.Children[0].PnpDeviceId,
                                _mutualAncestorForUsbHostController + 1
                                );
                            if (string.IsNullOrEmpty(mutualAncestorPnpDeviceId))
                            {
                                continue;
                            }
                        }
                        // If the WMI query itself throws, the warning is logged and the layout is
                        // still accepted, since detected is then never checked.
                        try
                        {
                            bool detected = false;
                            using (var searcher = new ManagementObjectSearcher(@"root\Intel\Thunderbolt", "SELECT * FROM SdkTbtDevice"))
                            using (var queryCollection = searcher.Get())
                            {
                                if (queryCollection != null)
                                {
                                    // A layout passes only if some reported Thunderbolt device has
                                    // both ModelId and VendorId equal to the values in the XML.
                                    // Properties that WMI does not return read as 0.
                                    foreach (ManagementObject managementObject in queryCollection)
                                    {
                                        uint modelId = WDK.WMI.WMI.GetManagementBaseObjectUInt32Property(managementObject, "ModelId", 0);
                                        uint vendorId = WDK.WMI.WMI.GetManagementBaseObjectUInt32Property(managementObject, "VendorId", 0);
                                        if ((_modelId == modelId) && (_vendorId == vendorId))
                                        {
                                            detected = true;
                                            Debug.d("Thunderbolt: {0}, ModelId={1}, VendorId={2}", ModelName, _modelId.ToString(), _vendorId.ToString());
                                            break;
                                        }
                                    }
                                }
                            }
                            if (!detected)
                            {
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.w("{0}", ex.ToString());
                        }
                        // Empty when no shared element was found in the XML, which turns off the
                        // ancestor check in IsEthernetOnDockingStation.
                        _mutualAncestorPnpDeviceId = mutualAncestorPnpDeviceId;
                    }
                    // Set before the dictionary is filled. From here on IsInserted is true, so the
                    // query methods start answering from the dictionary.
                    _currentUsbTree = usbTree;
                    foreach (var node in usbTree.RootNode.Children)
                    {
                        // The synthetic root has no PnP id of its own, so filling starts at its
                        // hub children.
                        AddPnpDeviceIdToDictionary(node, usbDeviceTree);
                    }
                    Debug.t("{0} inserted !!!", ModelName);
                    if (_thunderbolt)
                    {
                        Debug.d("mutual ancestor's pnp device id: {0}", _mutualAncestorPnpDeviceId);
                    }
                    Debug.d("{0} integrated into docking station pnp device id:", ModelName);
                    foreach (string pnpDeviceId in _dictionary.Keys)
                    {
                        Debug.d("{0}", pnpDeviceId);
                    }
                    return true;
                }
            }
            return false;
        }

        //---------------------------------------------------
        //---------------------------------------------------
        private void AddPnpDeviceIdToDictionary(UsbNode node, UsbDeviceTree usbDeviceTree)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so every recorded id
            // must be unique, compared without regard to letter case.
            _dictionary.Add(node.PnpDeviceId, node);
            foreach (var child in node.Children)
            {
                // Hubs recurse into their layout children. A leaf with an empty id is a
                // MaybeNotExist node that matched an empty port or a port beyond the hub's count,
                // so nothing is recorded for it.
                if (child.IsHub)
                {
                    AddPnpDeviceIdToDictionary(child, usbDeviceTree);
                }
                else if (!string.IsNullOrEmpty(child.PnpDeviceId))
                {
                    _dictionary.Add(child.PnpDeviceId, child);
                    // The live tree node for a matched leaf must exist and carry
                    // UsbExternalDeviceInfo; Match found it there just before this call.
                    var externalDevice = (UsbExternalDeviceInfo)(usbDeviceTree.FindNode(child.PnpDeviceId)).Data;
                    AddPnpDeviceIdToDictionary(externalDevice, externalDevice.ContainerId);
                }
            }
        }

        //---------------------------------------------------
        //---------------------------------------------------
        private void AddPnpDeviceIdToDictionary(UsbExternalDeviceInfo externalDevice, string containerId)
        {
            // Walks the live device's own descendants and keeps only those with the top device's
            // ContainerId. Those entries map to null because they have no layout node; a child
            // with a different container is skipped together with its whole subtree.
            foreach (UsbExternalDeviceInfo child in externalDevice.Children)
            {
                if (child.ContainerId == containerId)
                {
                    _dictionary.Add(child.PnpDeviceId, null);
                    AddPnpDeviceIdToDictionary(child, containerId);
                }
            }
        }

        //---------------------------------------------------
        //---------------------------------------------------
        public bool IsInserted
        {
            // Flips only inside Exists (set) and OnDeviceRemoved (cleared).
            get { return _currentUsbTree != null; }
        }

        //---------------------------------------------------
        //---------------------------------------------------
        public bool IsRemoved
        {
            get { return _currentUsbTree == null; }
        }

        //---------------------------------------------------
        //---------------------------------------------------
        public bool IsDeviceIntegratedIntoDockingStation(string pnpDeviceId, UsbDeviceTree usbDeviceTree)
        {
            // Before insertion every device counts as outside the station, even one that is
            // physically attached.
            if (IsInserted == false)
            {
                return false;
            }
            
            // Ids recorded at insertion, and ones accepted by earlier calls, are answered here
            // without touching the live tree.
            if (_dictionary.ContainsKey(pnpDeviceId) == true)
            {
                return true;
            }

            if (usbDeviceTree == null)
            {
                return false;
            }

            var node = usbDeviceTree.FindNode(pnpDeviceId);
            // Only external devices can be accepted later; hubs and empty ports must already have
            // been recorded at insertion.
            if ((node == null) || (node.Type != WDK.LocalDevice.LocalDeviceNodeType.ExternalDevice))
            {
                return false;
            }

            // The device held by the live tree node may not have the queried id, for example when
            // the queried id belongs to one of its children; the code below handles both cases.
            var externalDevice = (UsbExternalDeviceInfo)node.Data;
            if (_dictionary.ContainsKey(externalDevice.PnpDeviceId) == true)
            {
                // The parent device is already known, so the queried id is accepted only if its
                // entry under that device shares the device's ContainerId. It is then cached with
                // a null node.
                if (externalDevice.Find(pnpDeviceId).ContainerId != externalDevice.ContainerId)
                {
                    return false;
                }
                _dictionary.Add(pnpDeviceId, null);
            }
            else
            {
                // An unknown device can still belong to the station if it sits on a recorded hub,
                // on a port whose layout node is marked MaybeNotExist with the same port number,
                // vendor id and product id. This covers optional devices that were absent at
                // insertion.
                var hubInfo = usbDeviceTree.GetHubInfo(pnpDeviceId);
                if (_dictionary.ContainsKey(hubInfo.PnpDeviceId) == false)
                {
                    return false;
                }
                var portInfo = externalDevice.PortInfo;
                foreach (var usbNode in _dictionary[hubInfo.PnpDeviceId].Children)
                {
                    if (usbNode.MaybeNotExist
                        && (usbNode.PortNumber == portInfo.PortNumber)
                        && (usbNode.VendorId == portInfo.DeviceDescriptor.VendorId)
                        && (usbNode.ProductId == portInfo.DeviceDescriptor.ProductId)
                        )
                    {
                        // The device is cached with the layout node it fills. Add would throw if
                        // two live devices claimed the same optional node, because only one can be
                        // stored under its id.
                        _dictionary.Add(externalDevice.PnpDeviceId, usbNode);
                        if (pnpDeviceId != externalDevice.PnpDeviceId)
                        {
                            Debug.d("new detected device (pnp device id: {0}) integrated into {1} docking station", externalDevice.PnpDeviceId, ModelName);
                            if (externalDevice.Find(pnpDeviceId).ContainerId == externalDevice.ContainerId)
                            {
                                _dictionary.Add(pnpDeviceId, null);
                            }
                        }
                        break;
                    }
                }
                // Reached when no optional node matched, or when the queried child's container
                // differed from its parent's.
                if (_dictionary.ContainsKey(pnpDeviceId) == false)
                {
                    return false;
                }
            }
            // Every accepted id is now in the dictionary, so OnDeviceRemoved must see it removed
            // before the station can count as gone.
            Debug.d("new detected device (pnp device id: {0}) integrated into {1} docking station", pnpDeviceId, ModelName);
            return true;
        }

        //---------------------------------------------------
        //---------------------------------------------------
        public bool IsEthernetOnDockingStation(string pnpDeviceId)
        {
            if (IsInserted == false)
            {
                return false;
            }
            
            if (_dictionary.ContainsKey(pnpDeviceId) == true)
            {
                return true;
            }

            // A Thunderbolt adapter counts as part of the station when its ancestor at the
            // Ethernet level count is the shared device recorded by Exists. Example: with level 2,
            // the adapter's grandparent id must equal _mutualAncestorPnpDeviceId. The comparison
            // is an exact string match, unlike the dictionary lookup above, which ignores letter
            // case.
            if (_thunderbolt && !string.IsNullOrEmpty(_mutualAncestorPnpDeviceId))
            {
                var ancestor = Win32.CM_Get_Ancestor_Device_ID(pnpDeviceId, _mutualAncestorForEthernet);
                if (ancestor == _mutualAncestorPnpDeviceId)
                {
                    return true;
                }
            }
            return false;
        }

        //---------------------------------------------------
        //---------------------------------------------------
        public bool OnDeviceRemoved(string[] pnpDeviceIds)
        {
            // Returning true while already removed lets callers treat the result as "station is
            // gone" no matter how many times it is called.
            if (IsRemoved)
            {
                return true;
            }
            foreach (var pnpDeviceId in pnpDeviceIds)
            {
                // Dictionary.Remove ignores ids that are not present, so the array may contain
                // unrelated devices.
                _dictionary.Remove(pnpDeviceId);
            }
            // The station counts as removed only when every recorded id, including those added
            // later by the query methods, has been removed.
            if (_dictionary.Count == 0)
            {
                _mutualAncestorPnpDeviceId = string.Empty;
                _currentUsbTree = null;
                Debug.t("{0} removed !!!", ModelName);
                return true;
            }
            return false;
        }

        //---------------------------------------------------
        //---------------------------------------------------
        //---------------------------------------------------
        private class UsbTree
        {
            /// <summary>
            /// Empty for layouts built from a UsbRootHub element; otherwise taken as it stands from
            /// the UsbTree element and used only by ToString.
            /// </summary>
            public string UsbInterfaceVersion { get; private set; }

            public bool IsUsbRootHub { get; private set; }

            public UsbNode RootNode { get; private set; }

            /// <summary>
            /// Key packs vendor id and product id as (vid &lt;&lt; 16) | pid, for example vid
            /// 0x1234 and pid 0x5678 give 0x12345678. The value is how many required nodes in the
            /// layout have that pair.
            /// </summary>
            private Dictionary<uint, int> _dictionary = new Dictionary<uint, int>();

            //---------------------------------------------------
            public UsbTree(XmlNode xmlRootNode)
            {
                // A UsbRootHub element is itself the single hub, while a UsbTree element is a
                // container whose UsbHub children are the hubs.
                if (xmlRootNode.Name == "UsbRootHub")
                {
                    UsbInterfaceVersion = string.Empty;
                    IsUsbRootHub = true;
                }
                else
                {
                    UsbInterfaceVersion = ((XmlElement)xmlRootNode).GetAttribute("UsbInterfaceVersion");
                    IsUsbRootHub = false;
                }

                // The synthetic root holds no data of its own; it only groups the one or two top
                // hubs so that Match and Exists can treat both layout forms alike.
                var rootNode = new UsbNode();

                rootNode.Parent = null;
                if (IsUsbRootHub == true)
                {
                    var childNode = new UsbNode((XmlElement)xmlRootNode);
                    childNode.Parent = rootNode;
                    rootNode.Children = new UsbNode[] { childNode };
                }
                else
                {
                    var children = new List<UsbNode>();
                    foreach (XmlNode childXmlNode in xmlRootNode.ChildNodes)
                    {
                        if (childXmlNode.Name == "UsbHub")
                        {
                            var childNode = new UsbNode((XmlElement)childXmlNode);
                            childNode.Parent = rootNode;
                            children.Add(childNode);
                            // At most two UsbHub elements are read, and any further ones are
                            // ignored. Match relies on there being either one or two.
                            if (children.Count == 2)
                            {
                                break;
                            }
                        }
                    }
                    if (children.Count == 0)
                    {
                        throw new Exception("UsbHub is not set.");
                    }
                    else if (children.Count == 2)
                    {
                        UsbNode child1 = children[0];
                        UsbNode child2 = children[1];
                        // The two top hubs must differ in vendor or product id; the constructor
                        // throws otherwise.
                        if ((child1.VendorId == child2.VendorId) && (child1.ProductId == child2.ProductId))
                        {
                            throw new Exception("The vid and pid of the 2 usb hubs under the root node cannot be the same.");
                        }
                    }
                    rootNode.Children = children.ToArray();
                }
                RootNode = rootNode;
                foreach (var childNode in rootNode.Children)
                {
                    AddVidPidToDictionary(childNode);

                }
            }

            //---------------------------------------------------
            //---------------------------------------------------
            private void AddVidPidToDictionary(UsbNode node)
            {
                // Optional leaves are left out of the counts because their absence must not fail
                // the count check in Match. Hubs are always counted, since their MaybeNotExist is
                // false.
                if (node.MaybeNotExist == false)
                {
                    uint vidPid = (((uint)node.VendorId) << 16) | node.ProductId;
                    if (_dictionary.ContainsKey(vidPid) == false)
                    {
                        _dictionary.Add(vidPid, 1);
                    }
                    else
                    {
                        int count = _dictionary[vidPid];
                        _dictionary[vidPid] = count + 1;
                    }
                }
                foreach (var childNode in node.Children)
                {
                    AddVidPidToDictionary(childNode);
                }
            }

            //---------------------------------------------------
            //---------------------------------------------------
            public bool Match(UsbDeviceTree usbDeviceTree)
            {
                // A quick filter before the structural match: the live tree must hold at least as
                // many devices with each pair as the layout needs. Example: two layout nodes with
                // the same pair need MatchVidPid to return two or more entries.
                foreach (var pair in _dictionary)
                {
                    uint u = pair.Key;
                    ushort vid = (ushort)(u >> 16);
                    ushort pid = (ushort)(u & 0xffff);
                    int count = pair.Value;
                    var list = usbDeviceTree.MatchVidPid(vid, pid);
                    if ((list == null) || (list.Count < count))
                    {
                        return false;
                    }
                }
                bool existUsbRootHub2 = (RootNode.Children.Length == 2);

                // The top hubs are required nodes, so their pairs were counted above and
                // MatchVidPid already returned non-null lists for them.
                var child1 = RootNode.Children[0];
                foreach (var node in usbDeviceTree.MatchVidPid(child1.VendorId, child1.ProductId))
                {
                    // MatchAndRecord writes PnpDeviceId into the layout nodes as it goes. After a
                    // successful match, every node in the matched subtree holds the id from that
                    // attempt, and Exists reads those ids.
                    if (child1.MatchAndRecord(node))
                    {
                        if (existUsbRootHub2)
                        {
                            var child2 = RootNode.Children[1];
                            // For each candidate that matches the first hub, every candidate for
                            // the second hub is tried; the first pair that both match wins.
                            foreach (var node2 in usbDeviceTree.MatchVidPid(child2.VendorId, child2.ProductId))
                            {
                                if (child2.MatchAndRecord(node2))
                                {
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            //---------------------------------------------------
            //---------------------------------------------------
            public override string ToString()
            {
                // Shows the hub hierarchy and then the required-pair counts, which helps when
                // checking why Match rejected a live tree.
                var sb = new StringBuilder();
                if (IsUsbRootHub == false)
                {
                    sb.AppendFormat("Usb Interface Version: {0}", UsbInterfaceVersion);
                    sb.AppendLine();
                }
                foreach (var node in RootNode.Children)
                {
                    sb.AppendLine(node.ToString(0));
                }
                foreach (var pair in _dictionary)
                {
                    uint u = pair.Key;
                    ushort vid = (ushort)(u >> 16);
                    ushort pid = (ushort)(u & 0xffff);
                    int count = pair.Value;
                    sb.AppendFormat("VID={0} PID={1}: {2} times", string.Format("0x{0:X4}", vid), string.Format("0x{0:X4}", pid), count);
                    sb.AppendLine();
                }
                if (sb.Length > 0)
                {
                    // Removes the trailing newline.
                    sb.Length -= Environment.NewLine.Length;
                }
                return sb.ToString();
            }
        }

        //---------------------------------------------------
        //---------------------------------------------------
        //---------------------------------------------------
        private class UsbNode
        {
            /// <summary>
            /// When true, MatchHub treats the port exactly like any other port.
            /// </summary>
            public bool IsVariant { get; private set; }

            /// <summary>
            /// 0 means the attribute was absent. That is allowed only for a top-level hub; children
            /// of a hub must give a positive, 1-based port number.
            /// </summary>
            public int PortNumber { get; private set; }

            public ushort VendorId { get; private set; }

            public ushort ProductId { get; private set; }

            /// <summary>
            /// Read from the XML but used here only for display in ToString.
            /// </summary>
            public bool IsUniqueVidPid { get; private set; }

            public bool IsUsbRootHub { get; private set; }

            public bool IsHub { get; private set; }

            /// <summary>
            /// Only leaves can be marked optional; hubs always set this to false.
            /// </summary>
            public bool MaybeNotExist { get; private set; }

            public UsbNode Parent { get; set; }

            /// <summary>
            /// Never null after the XML constructor: leaves get an empty array, so the recursions
            /// over Children need no null check.
            /// </summary>
            public UsbNode[] Children { get; set; }

            /// <summary>
            /// Filled in by MatchAndRecord or MatchHub, not from the XML. An empty string means an
            /// optional node matched an empty or missing port.
            /// </summary>
            public string PnpDeviceId { get; private set; }

            //---------------------------------------------------
            //---------------------------------------------------
            public UsbNode()
            {
            }

            //---------------------------------------------------
            //---------------------------------------------------
            public UsbNode(XmlElement xmlRootNode)
            {
                string portNumber = xmlRootNode.GetAttribute("PortNumber");
                if (string.IsNullOrEmpty(portNumber))
                {
                    PortNumber = 0;
                }
                else
                {
                    PortNumber = int.Parse(portNumber);
                    // Zero or a negative value throws, because 0 is reserved to mean "not set".
                    if (PortNumber <= 0)
                    {
                        throw new System.ArgumentException(string.Format("{0} is not a valid port number.", portNumber));
                    }
                }

                string vid = xmlRootNode.GetAttribute("Vid");
                if (string.IsNullOrEmpty(vid))
                {
                    throw new Exception("Vid is not set.");
                }
                // Vid and Pid are read as hexadecimal, so "1A2B" gives 0x1A2B; text that is not
                // hexadecimal, or a value above 0xFFFF, throws.
                VendorId = Convert.ToUInt16(vid, 16);

                string pid = xmlRootNode.GetAttribute("Pid");
                if (string.IsNullOrEmpty(pid))
                {
                    throw new Exception("Pid is not set.");
                }
                ProductId = Convert.ToUInt16(pid, 16);

                string uniqueVidPid = xmlRootNode.GetAttribute("IsUniqueVidPid");
                if (string.IsNullOrEmpty(uniqueVidPid))
                {
                    IsUniqueVidPid = false;
                }
                else
                {
                    IsUniqueVidPid = Convert.ToBoolean(uniqueVidPid);
                }

                string variable = xmlRootNode.GetAttribute("IsVariant");
                if (string.IsNullOrEmpty(variable))
                {
                    IsVariant = false;
                }
                else
                {
                    IsVariant = Convert.ToBoolean(variable);
                }
                IsUsbRootHub = (xmlRootNode.Name == "UsbRootHub");
                // A UsbRootHub element is a hub as well, so it reads its children in the same way.
                IsHub = IsUsbRootHub || (xmlRootNode.Name == "UsbHub");

                if (IsHub)
                {
                    var children = new List<UsbNode>();
                    // Each child element becomes a node whatever its name: names other than UsbHub
                    // or UsbRootHub are leaves.
                    foreach (XmlElement childXmlNode in xmlRootNode.ChildNodes)
                    {
                        var usbNode = new UsbNode(childXmlNode);
                        if (usbNode.PortNumber == 0)
                        {
                            throw new Exception("PortNumber is not set.");
                        }
                        usbNode.Parent = this;
                        children.Add(usbNode);
                    }
                    MaybeNotExist = false;
                    Children = children.ToArray();
                }
                else
                {
                    var maybeNotExistStr = xmlRootNode.GetAttribute("MaybeNotExist");
                    if (string.IsNullOrEmpty(maybeNotExistStr))
                    {
                        MaybeNotExist = false;
                    }
                    else
                    {
                        MaybeNotExist = Convert.ToBoolean(maybeNotExistStr);
                    }
                    Children = new UsbNode[0];
                }
            }

            //---------------------------------------------------
            //---------------------------------------------------
            public bool MatchAndRecord(WDK.LocalDevice.LocalDeviceTreeNode device)
            {
                // The layout node is checked against the kind of live node on its port: host
                // controllers and hubs go through MatchHub, devices compare ids directly, and an
                // empty port matches only an optional leaf.
                switch (device.Type)
                {
                    case WDK.LocalDevice.LocalDeviceNodeType.HostController:
                    case WDK.LocalDevice.LocalDeviceNodeType.Hub:
                        return MatchHub(device);

                    case WDK.LocalDevice.LocalDeviceNodeType.ExternalDevice:
                        {
                            // A hub in the layout cannot be satisfied by a plain device, even if
                            // the vendor and product ids agree.
                            if (IsHub)
                            {
                                return false;
                            }
                            var externalDevice = (UsbExternalDeviceInfo)device.Data;
                            var portInfo = externalDevice.PortInfo;
                            if ((portInfo.DeviceDescriptor.VendorId != VendorId) || (portInfo.DeviceDescriptor.ProductId != ProductId))
                            {
                                return false;
                            }
                            // The live device's id is recorded so that Exists can add it and walk
                            // its descendants.
                            PnpDeviceId = externalDevice.PnpDeviceId;
                        }
                        return true;

                    case WDK.LocalDevice.LocalDeviceNodeType.Nothing:
                        // The empty id recorded here makes AddPnpDeviceIdToDictionary skip this
                        // node.
                        if (MaybeNotExist)
                        {
                            PnpDeviceId = string.Empty;
                            return true;
                        }
                        break;
                }
                return false;
            }

            //---------------------------------------------------
            //---------------------------------------------------
            private bool MatchHub(WDK.LocalDevice.LocalDeviceTreeNode device)
            {
                UsbHubInfo hubInfo;
                // A host controller in the live tree can match only the UsbRootHub layout node,
                // and an external hub only a UsbHub node.
                if (device.Type == WDK.LocalDevice.LocalDeviceNodeType.HostController)
                {
                    if (IsUsbRootHub == false)
                    {
                        return false;
                    }
                    hubInfo = (UsbHubInfo)device.Data;
                }
                else
                {
                    if (IsUsbRootHub || (IsHub == false))
                    {
                        return false;
                    }
                    var externalHubInfo = (UsbExternalHubInfo)device.Data;
                    hubInfo = externalHubInfo.HubInfo;
                }
                // A hub with the wrong ids fails before any of its ports are examined, and no id
                // is recorded for it.
                if ((hubInfo.VendorId != VendorId) || (hubInfo.ProductId != ProductId))
                {
                    return false;
                }
                PnpDeviceId = hubInfo.PnpDeviceId;

                var children = device.Children;
                // Ports are 1-based, so PortNumber p is read from children[p - 1]. Example: a live
                // hub with 4 child slots and a node on port 3 reads children[2].
                int numberOfPorts = ((children == null) ? 0 : children.Count);
                foreach (var usbNode in Children)
                {
                    // A port beyond the live hub's port count fails the match, unless the node on
                    // it may not exist: that is skipped, as on an empty port.
                    if (usbNode.PortNumber > numberOfPorts)
                    {
                        if (usbNode.MaybeNotExist)
                        {
                            usbNode.PnpDeviceId = string.Empty;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (usbNode.IsVariant)
                    {
                        // A node that fails stops the whole match at once; ports not listed in the
                        // layout are never examined.
                        if (!usbNode.MatchAndRecord(children[usbNode.PortNumber - 1]))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (!usbNode.MatchAndRecord(children[usbNode.PortNumber - 1]))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            //---------------------------------------------------
            //---------------------------------------------------
            public override string ToString()
            {
                return ToString(0);
            }

            //---------------------------------------------------
            //---------------------------------------------------
            public string ToString(int hierarchy)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < hierarchy; i++)
                {
                    sb.Append("  ");
                }
                // Each level of nesting adds two spaces, and the element name mirrors the XML
                // element the node came from.
                sb.Append(IsHub ? (IsUsbRootHub ? "<UsbRootHub> " : "<UsbHub> ") : "<UsbDevice> ");
                if (PortNumber > 0)
                {
                    sb.AppendFormat("PortNumber={0} ", PortNumber);
                }
                sb.AppendFormat("VID={0} PID={1}", String.Format("0x{0:X4}", VendorId), String.Format("0x{0:X4}", ProductId));
                if (IsUniqueVidPid)
                {
                    sb.Append(" (Unique)");
                }
                if (MaybeNotExist)
                {
                    sb.Append(" (Maybe Not Exist)");
                }
                if (IsHub)
                {
                    foreach (var child in Children)
                    {
                        sb.AppendLine();
                        sb.Append(child.ToString(hierarchy + 1));
                    }
                }
                return sb.ToString();
            }
        }
    }
}
