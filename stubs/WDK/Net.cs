// Stand-in for the WDK device library: it plays the devices in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace WDK.NET
{
    public enum NetworkAdapterType
    {
        Ethernet,
        Wifi,
        Bluetooth,
    }

    public enum NetworkAdapterConnectionStatus
    {
        Disconnected,
        Connected,
    }

    /// <summary>
    /// What a network adapter is at one moment. The static members play the adapters: a test
    /// plugs one with its description, and each change reaches the started managers as an event
    /// with a fresh object.
    /// </summary>
    public class NetworkAdapter
    {
        private class State
        {
            public NetworkAdapter Description;
            public bool Enabled;
            public bool CableConnected;
            public string RegistryMac;
        }

        // One lock for the played adapters and the managers that watch them.
        internal static readonly object _lock = new object();
        private static readonly List<State> _played = new List<State>();

        public NetworkAdapterType Type { get; set; }
        public string Caption { get; set; }
        public string DeviceId { get; set; }
        /// <summary>
        /// Read only from an enabled adapter: empty while it is disabled.
        /// </summary>
        public string PermanentMac { get; set; }
        public string Manufacturer { get; set; }
        public string FriendlyName { get; set; }
        public string PnpDeviceId { get; set; }
        public bool IsOnMotherboard { get; set; }
        public ulong Speed { get; set; }
        public NetworkAdapterConnectionStatus ConnectionStatus { get; private set; }

        /// <summary>
        /// The adapter's present state; null once it is gone.
        /// </summary>
        public bool? IsEnabled()
        {
            lock (_lock)
            {
                var state = Find(DeviceId);
                return (state == null) ? (bool?)null : state.Enabled;
            }
        }

        public static void Plug(NetworkAdapter description, bool enabled, bool cableConnected)
        {
            lock (_lock)
            {
                var state = new State { Description = description, Enabled = enabled, CableConnected = cableConnected };
                _played.Add(state);
                NetworkAdapterManager.RaiseAdded(Snapshot(state));
            }
        }

        public static void Unplug(string deviceId)
        {
            lock (_lock)
            {
                var state = Find(deviceId);
                if (state != null)
                {
                    _played.Remove(state);
                    NetworkAdapterManager.RaiseRemoved(Snapshot(state));
                }
            }
        }

        public static void ConnectCable(string deviceId, bool connected)
        {
            Change(deviceId, state => state.CableConnected = connected);
        }

        public static bool Enable(string deviceId)
        {
            return Change(deviceId, state => state.Enabled = true);
        }

        public static bool Disable(string deviceId)
        {
            return Change(deviceId, state => state.Enabled = false);
        }

        public static void SetRegistryMac(string deviceId, string mac)
        {
            lock (_lock)
            {
                var state = Find(deviceId);
                if (state != null)
                {
                    state.RegistryMac = mac;
                }
            }
        }

        public static void ClearRegistryMac(string deviceId)
        {
            SetRegistryMac(deviceId, null);
        }

        public static string GetRegistryMac(string deviceId)
        {
            lock (_lock)
            {
                var state = Find(deviceId);
                return (state == null) ? null : state.RegistryMac;
            }
        }

        public static NetworkAdapter[] GetNetworkPhysicalAdapters()
        {
            lock (_lock)
            {
                return _played.Select(Snapshot).ToArray();
            }
        }

        private static State Find(string deviceId)
        {
            return _played.Find(state => state.Description.DeviceId == deviceId);
        }

        /// <summary>
        /// Applies a change to the played adapter; a change of its status reaches the started
        /// managers. False when no adapter has the DeviceId.
        /// </summary>
        private static bool Change(string deviceId, Action<State> change)
        {
            lock (_lock)
            {
                var state = Find(deviceId);
                if (state == null)
                {
                    return false;
                }
                var before = Snapshot(state);
                change(state);
                var after = Snapshot(state);
                if (before.ConnectionStatus != after.ConnectionStatus || before.PermanentMac != after.PermanentMac)
                {
                    NetworkAdapterManager.RaiseStatusChanged(after);
                }
                return true;
            }
        }

        private static NetworkAdapter Snapshot(State state)
        {
            var description = state.Description;
            return new NetworkAdapter
            {
                Type = description.Type,
                Caption = description.Caption,
                DeviceId = description.DeviceId,
                PermanentMac = state.Enabled ? description.PermanentMac : string.Empty,
                Manufacturer = description.Manufacturer,
                FriendlyName = description.FriendlyName,
                PnpDeviceId = description.PnpDeviceId,
                IsOnMotherboard = description.IsOnMotherboard,
                Speed = (state.Enabled && state.CableConnected) ? description.Speed : 0,
                ConnectionStatus = (state.Enabled && state.CableConnected) ? NetworkAdapterConnectionStatus.Connected : NetworkAdapterConnectionStatus.Disconnected,
            };
        }
    }

    /// <summary>
    /// Watches the played network adapters: Start raises Startup with them, and each adapter
    /// added, removed or changed after that raises the matching event.
    /// </summary>
    public class NetworkAdapterManager
    {
        public class StartupEventArgs : EventArgs
        {
            public NetworkAdapter[] NetworkPhysicalAdapters { get; internal set; }
        }

        public class NetworkAdapterHotplugEventArgs : EventArgs
        {
            public NetworkAdapter Adapter { get; internal set; }
        }

        public class NetworkAdapterStatusChangedEventArgs : EventArgs
        {
            public NetworkAdapter Adapter { get; internal set; }
        }

        private static readonly object _lock = NetworkAdapter._lock;
        private static readonly List<NetworkAdapterManager> _started = new List<NetworkAdapterManager>();

        public event EventHandler<StartupEventArgs> Startup;

        public event EventHandler<NetworkAdapterHotplugEventArgs> NetworkAdapterAdded;

        public event EventHandler<NetworkAdapterHotplugEventArgs> NetworkAdapterRemoved;

        public event EventHandler<NetworkAdapterStatusChangedEventArgs> NetworkAdapterStatusChanged;

        internal static void RaiseAdded(NetworkAdapter adapter)
        {
            var e = new NetworkAdapterHotplugEventArgs { Adapter = adapter };
            Raise(manager => manager.NetworkAdapterAdded?.Invoke(manager, e));
        }

        internal static void RaiseRemoved(NetworkAdapter adapter)
        {
            var e = new NetworkAdapterHotplugEventArgs { Adapter = adapter };
            Raise(manager => manager.NetworkAdapterRemoved?.Invoke(manager, e));
        }

        internal static void RaiseStatusChanged(NetworkAdapter adapter)
        {
            var e = new NetworkAdapterStatusChangedEventArgs { Adapter = adapter };
            Raise(manager => manager.NetworkAdapterStatusChanged?.Invoke(manager, e));
        }

        private static void Raise(Action<NetworkAdapterManager> raise)
        {
            lock (_lock)
            {
                foreach (var manager in _started)
                {
                    DeviceEvents.Post(() => { if (manager.IsStarted) raise(manager); });
                }
            }
        }

        private bool IsStarted
        {
            get { lock (_lock) { return _started.Contains(this); } }
        }

        public void Start()
        {
            lock (_lock)
            {
                _started.Add(this);
                var e = new StartupEventArgs { NetworkPhysicalAdapters = NetworkAdapter.GetNetworkPhysicalAdapters() };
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

    public static class NetworkUtility
    {
        /// <summary>
        /// "001122AABBCC" with "-" gives "00-11-22-AA-BB-CC".
        /// </summary>
        public static string FormatMacAddress(string mac, string separator)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return string.Empty;
            }
            return string.Join(separator, Enumerable.Range(0, mac.Length / 2).Select(i => mac.Substring(i * 2, 2)));
        }

        /// <summary>
        /// Accepts "a.b.c.d:port" and nothing else.
        /// </summary>
        public static bool TryParseIPEndPoint(string text, out IPEndPoint endpoint)
        {
            endpoint = null;
            var match = Regex.Match(text ?? string.Empty, @"^(\d{1,3}(?:\.\d{1,3}){3}):(\d{1,5})$");
            IPAddress address;
            int port;
            if (!match.Success || !IPAddress.TryParse(match.Groups[1].Value, out address) ||
                !int.TryParse(match.Groups[2].Value, out port) || port > IPEndPoint.MaxPort)
            {
                return false;
            }
            endpoint = new IPEndPoint(address, port);
            return true;
        }
    }
}
