// Stand-in for the WDK device library: it plays the devices in memory.
using System;
using System.Collections.Generic;

namespace WDK.Monitor
{
    public enum MonitorVideoOutputTechnology
    {
        Other,
        VGA,
        DVI,
        HDMI,
        DisplayPort,
        Internal,
    }

    public class MonitorInfo
    {
        public MonitorVideoOutputTechnology VideoOutputTechnology { get; set; }
        public string Manufacturer { get; set; }
        public string ModelName { get; set; }
        public string Description { get; set; }
        public string PnpDeviceId { get; set; }
    }

    /// <summary>
    /// Watches the played monitors: Start raises Startup with them, and each monitor plugged or
    /// unplugged after that raises MonitorInserted or MonitorRemoved.
    /// </summary>
    public class MonitorManager
    {
        public class StartupEventArgs : EventArgs
        {
            public MonitorInfo[] Monitors { get; internal set; }
        }

        public class MonitorHotplugEventArgs : EventArgs
        {
            public MonitorInfo Monitor { get; internal set; }
        }

        private static readonly object _lock = new object();
        private static readonly List<MonitorManager> _started = new List<MonitorManager>();
        private static readonly List<MonitorInfo> _played = new List<MonitorInfo>();

        public event EventHandler<StartupEventArgs> Startup;

        public event EventHandler<MonitorHotplugEventArgs> MonitorInserted;

        public event EventHandler<MonitorHotplugEventArgs> MonitorRemoved;

        public static void Plug(MonitorInfo monitor)
        {
            lock (_lock)
            {
                _played.Add(monitor);
                Raise(manager => manager.MonitorInserted, monitor);
            }
        }

        public static void Unplug(string pnpDeviceId)
        {
            lock (_lock)
            {
                var monitor = _played.Find(x => x.PnpDeviceId == pnpDeviceId);
                if (monitor != null)
                {
                    _played.Remove(monitor);
                    Raise(manager => manager.MonitorRemoved, monitor);
                }
            }
        }

        private static void Raise(Func<MonitorManager, EventHandler<MonitorHotplugEventArgs>> handler, MonitorInfo monitor)
        {
            var e = new MonitorHotplugEventArgs { Monitor = monitor };
            foreach (var manager in _started)
            {
                DeviceEvents.Post(() => { if (manager.IsStarted) handler(manager)?.Invoke(manager, e); });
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
                var e = new StartupEventArgs { Monitors = _played.ToArray() };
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
