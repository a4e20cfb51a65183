/*
 * Tracks the physical network adapters reported by a WDK.NET NetworkAdapterManager and republishes
 * the ones not on the motherboard through its own added and removed events, once each has a
 * permanent MAC. When enabled, it also switches networking from the motherboard Wi-Fi or Ethernet
 * to a configured docking-station Ethernet port, optionally cloning the motherboard MAC onto that
 * port. Start subscribes to the manager; the Startup handler records the onboard adapters and the
 * motherboard MAC, forcing disabled adapters on until the MAC can be read, and later status-change
 * events finish that phase. Adapter lists, ids and switch flags are shared under _lock, and
 * original enable states are kept as small files in a Memento folder so they can be put back after
 * a switch. A one-shot timer, tagged with an incrementing id, checks after a delay whether the
 * dock link came up and reverts the switch if it did not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using WDK;
using WDK.NET;

namespace ObdeDor
{
    /**
     * @brief Network adapter manager
     */
    class NetworkManager
    {
        /**
         * @brief delegate for handling NetworkAdapterAdded
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        public delegate void NetworkAdapterAddedEventHandler(object sender, NetworkAdapterAddedEventArgs e);

        /**
         * @brief delegate for handling NetworkAdapterRemoved
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        public delegate void NetworkAdapterRemovedEventHandler(object sender, NetworkAdapterRemovedEventArgs e);

        /**
         * @brief Event raised when network adapter is added
         */
        public event NetworkAdapterAddedEventHandler NetworkAdapterAdded;

        /**
         * @brief Event raised when network adapter is removed
         */
        public event NetworkAdapterRemovedEventHandler NetworkAdapterRemoved;

        /**
         * @var ONCE_TIMER_DUE_TIME
         * @brief Timer for motherboard ethernet enabling verification
         */
        private readonly int ONCE_TIMER_DUE_TIME = Properties.Settings.Default.NetworkManagerOnceTimerDueTime;

        /// <summary>
        /// Lifecycle of the manager. Stopped before Start and after Stop; Starting while the
        /// motherboard MAC or an onboard enable state could not yet be read; Started once both are
        /// known, which is also the moment _startupEvent is set.
        /// </summary>
        private enum NetworkManagerStatus
        {
            Stopped = 0,
            Starting = 1,
            Started = 2
        }

        /**
         * @brief queries network adapter information
         */
        public class NetworkAdapterDescriptor
        {
            /**
             * @brief initialize NetworkAdapterDescriptor
             * @param adapter NetworkAdapter
             */
            public NetworkAdapterDescriptor(NetworkAdapter adapter)
            {
                // The adapter's values are copied at construction, so the descriptor keeps them
                // even after the status-change handler replaces the adapter object in
                // _netAdapters. Only PermanentMac can be changed afterwards; the status-change
                // handler fills it in once a forced-on adapter reports its MAC.
                this.Type = adapter.Type;
                this.Caption = adapter.Caption;
                this.DeviceId = adapter.DeviceId;
                this.PermanentMac = adapter.PermanentMac;
                this.Manufacturer = adapter.Manufacturer;
                this.FriendlyName = adapter.FriendlyName;
                this.PnpDeviceId = adapter.PnpDeviceId;
            }

            /**
             * @property Type
             * @brief network adapter type
             */
            public NetworkAdapterType Type { get; private set; }

            /**
             * @property Caption
             * @brief network adapter caption
             */
            public string Caption { get; private set; }

            /**
             * @property DeviceId
             * @brief network adapter device id
             */
            public string DeviceId { get; private set; }

            /**
             * @property PermanentMac
             * @brief network adapter permanent mac address
             */
            public string PermanentMac { get; set; }

            /**
             * @property Manufacturer
             * @brief network adapter manufacturer
             */
            public string Manufacturer { get; private set; }

            /**
             * @property FriendlyName
             * @brief network adapter friendly name
             */
            public string FriendlyName { get; private set; }

            /**
             * @property PnpDeviceId
             * @brief network adapter pnp device id
             */
            public string PnpDeviceId { get; private set; }
        }

        /**
         * @brief event arguments passed to NetworkAdapterAdded
         */
        public class NetworkAdapterAddedEventArgs : EventArgs
        {
            /**
             * @brief initialize NetworkAdapterAddedEventArgs
             * @param descriptor Network adapter information
             */
            public NetworkAdapterAddedEventArgs(NetworkAdapterDescriptor descriptor)
                : base()
            {
                this.Descriptor = descriptor;
            }

            /**
             * @property Descriptor
             * @brief network adapter information
             */
            public NetworkAdapterDescriptor Descriptor { get; private set; }
        }

        /**
         * @brief event arguments passed to NetworkAdapterRemoved
         */
        public class NetworkAdapterRemovedEventArgs : EventArgs
        {
            /**
             * @brief initialize NetworkAdapterRemovedEventArgs
             * @param descriptor Network adapter information
             */
            public NetworkAdapterRemovedEventArgs(NetworkAdapterDescriptor descriptor)
                : base()
            {
                this.Descriptor = descriptor;
            }

            /**
             * @property Descriptor
             * @brief network adapter information
             */
            public NetworkAdapterDescriptor Descriptor { get; private set; }
        }

        /**
         * @var _logger
         * @brief Logger
         */
        private IDockWorksLogger _logger;

        /**
         * @var _lock
         * @brief internal lock
         */
        private readonly object _lock = new object();

        /**
         * @var _netAdapterManager
         * @brief network adapter manager (physical)
         */
        private NetworkAdapterManager _netAdapterManager;

        /**
         * @var _netAdapters
         * @brief list of NetworkAdapter objects
         */
        private List<NetworkAdapter> _netAdapters = new List<NetworkAdapter>();

        /**
         * @var _netAdapterDescriptors
         * @brief list of NetworkAdapterDescriptor objects
         */
        private List<NetworkAdapterDescriptor> _netAdapterDescriptors = new List<NetworkAdapterDescriptor>();

        /**
         * @var _autoSwitchEnabled
         * @brief switch between wifi on motherboard and 1G ethernet on docking station
         */
        private bool _autoSwitchEnabled = false;

        /**
         * @var _macCloneEnabled
         * @brief use motherboard default mac address for 1G ethernet on docking station
         */
        private bool _macCloneEnabled = false;

        /**
         * @var _ethernetDeviceIdOnMotherboard
         * @brief device id of the ethernet on motherboard
         */
        private string _ethernetDeviceIdOnMotherboard = string.Empty;

        /**
         * @var _wifiDeviceIdOnMotherboard
         * @brief device id of the wireless network card
         */
        private string _wifiDeviceIdOnMotherboard = string.Empty;

        /**
         * @var _macAddressOnMotherboard
         * @brief permanent mac of the ethernet on motherboard
         */
        private string _macAddressOnMotherboard = string.Empty;

        /**
         * @var _ethernetPnpDeviceIdOnDockingStation
         * @brief pnp device id of the ethernet on out docking station
         */
        private string _ethernetPnpDeviceIdOnDockingStation = string.Empty;

        /**
         * @var _status
         * @brief network manager status
         */
        private NetworkManagerStatus _status = NetworkManagerStatus.Stopped;

        /**
         * @var _stopping
         * @brief network manager is shutting down
         */
        private bool _stopping = false;

        /**
         * @var _startupEvent
         * @brief internal event indicates the proper moment to get mac address
         */
        private ManualResetEvent _startupEvent = new ManualResetEvent(false);

        /**
         * @var _onceTimer
         * @brief timer for returning from auto switch mode when checking that we are already in motherboard ethernet mode
         */
        private System.Threading.Timer _onceTimer = null;

        /**
         * @var _onceTimerId
         * @brief timer Id for the returning from auto switch mode when checking that we are already in motherboard ethernet mode
         */
        private uint _onceTimerId = 0;

        /**
         * @var _autoSwitchEffective
         * @brief _autoSwitchEnabled has been in effect
         */
        private bool _autoSwitchEffective = false;
        
        /**
         * @var _onHoldAutoSwitchStatus
         * @brief mark if we are under the auto switched status
         */
        private bool _onHoldAutoSwitchStatus = false;

        /**
         * @var _ethernetOnMotherboardOriginalEnableStatus
         * @brief on motherboard ethernet adapter original enable status
         */
        private bool? _ethernetOnMotherboardOriginalEnableStatus = null;

        /**
         * @var _wifiOnMotherboardOriginalEnableStatus
         * @brief on motherboard wireless network adapter original enable status
         */
        private bool? _wifiOnMotherboardOriginalEnableStatus = null;

        /**
         * @property IsAutoSwitchEnabled
         * @brief flag to enable/disable adapter auto switch
         * @return enable status
         */
        public bool IsAutoSwitchEnabled
        {
            // Read without taking _lock; reading a bool field is atomic.
            get
            {
                return this._autoSwitchEnabled;
            }

            set
            {
                // The timer is taken out under the lock but disposed after the lock is released,
                // because StopTimer waits for a running callback and
                // CheckEthernetOnDockingStationConnectionStatus itself takes _lock; waiting while
                // holding the lock would block both threads.
                System.Threading.Timer timer = null;
                lock (this._lock)
                {
                    // Writing the current value again does nothing, so repeated writes do not
                    // re-run the switch.
                    if (value != this._autoSwitchEnabled)
                    {
                        this._autoSwitchEnabled = value;
                        if (this._autoSwitchEnabled)
                        {
                            // Before startup reaches Started only the flag is stored; the
                            // status-change handler calls TryToEnableAutoSwitch for the dock port
                            // once the status becomes Started.
                            if (this._status == NetworkManagerStatus.Started)
                            {
                                // When the dock port is not currently tracked, enabling only
                                // records the flag, and OnDockingStationEthernetAdded applies it
                                // when the port appears.
                                var adapter = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);
                                if (adapter != null)
                                {
                                    this.TryToEnableAutoSwitch(adapter);
                                }
                            }
                        }
                        else
                        {
                            // Only a switch that is in effect needs undoing. DisableAutoSwitch
                            // puts the onboard adapter back and clears any MAC clone; the pending
                            // check timer is discarded because its callback would find
                            // _autoSwitchEffective false anyway.
                            if (this._autoSwitchEffective)
                            {
                                this.DisableAutoSwitch();

                                timer = this._onceTimer;
                                this._onceTimer = null;
                            }
                        }
                    }
                }

                if (timer != null)
                {
                    this.StopTimer(timer);
                }
            }
        }

        /**
         * @property IsMacCloneEnabled
         * @brief flag to enable/disable adapter mac clone
         * @return enable status
         */
        public bool IsMacCloneEnabled
        {
            // Read without taking _lock, like IsAutoSwitchEnabled.
            get
            {
                return this._macCloneEnabled;
            }

            set
            {
                System.Threading.Timer timer = null;
                lock (this._lock)
                {
                    if (value != this._macCloneEnabled)
                    {
                        this._macCloneEnabled = value;
                        // The clone is reapplied or removed right away only while a switch is in
                        // effect and a motherboard MAC is known; otherwise the new flag is picked
                        // up by the next EnableAutoSwitch or DisableAutoSwitch.
                        if (this._autoSwitchEffective && !string.IsNullOrEmpty(this._macAddressOnMotherboard))
                        {
                            timer = this._onceTimer;
                            this._onceTimer = null;
                            // Incrementing the id makes a callback of the old timer that has
                            // already started ignore itself, since the callback compares its state
                            // with _onceTimerId.
                            this._onceTimerId++;

                            // While on hold, a status-change event for the dock port turns the
                            // port back on instead of reverting the switch, giving it time to come
                            // back with its new MAC until the new timer fires and clears the hold.
                            this._onHoldAutoSwitchStatus = true;

                            if (this._macCloneEnabled)
                            {
                                this.EnableMacClone();
                            }
                            else
                            {
                                this.DisableMacClone();
                            }

                            // One-shot timer: it fires once after ONCE_TIMER_DUE_TIME milliseconds
                            // (period Infinite) and carries the current id as its state.
                            this._onceTimer = new System.Threading.Timer(this.CheckEthernetOnDockingStationConnectionStatus, this._onceTimerId, ONCE_TIMER_DUE_TIME, Timeout.Infinite);
                        }
                    }
                }
                if (timer != null)
                {
                    this.StopTimer(timer);
                }
            }
        }

        /**
         * @property EthernetPnpDeviceIdOnDockingStation
         * @brief pnp device id of the ethernet on out docking station
         */
        public string EthernetPnpDeviceIdOnDockingStation
        {
            get
            {
                return this._ethernetPnpDeviceIdOnDockingStation;
            }

            set
            {
                System.Threading.Timer timer = null;
                // Null is turned into an empty string so the comparison below and the later Find
                // calls treat "no dock port" in one way.
                if (value == null)
                {
                    value = string.Empty;
                }

                lock (_lock)
                {
                    // Ignored while stopped: Start clears this id, so a value stored before Start
                    // would be lost anyway. While Starting the value is accepted.
                    if (this._status == NetworkManagerStatus.Stopped)
                    {
                        return;
                    }

                    if (value != this._ethernetPnpDeviceIdOnDockingStation)
                    {
                        // The old port is treated as removed, which undoes any switch made through
                        // it before the new id is adopted. The adapter is still there, so it stays
                        // tracked.
                        if (!string.IsNullOrEmpty(this._ethernetPnpDeviceIdOnDockingStation))
                        {
                            var adapter = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);
                            if (adapter != null)
                            {
                                this.NetworkAdapterManager_NetworkAdapterRemoved(this._netAdapterManager, adapter);
                                this._netAdapters.Add(adapter);

                                Debug.t("{0} (on docking station): removed", adapter.Caption);

                                timer = this._onceTimer;
                                this._onceTimer = null;
                            }
                        }

                        // If the newly named port is already present it is handled as if it had
                        // just been plugged in: its registry MAC is cleared and, when the manager
                        // is Started and the port is linked, the switch is enabled.
                        this._ethernetPnpDeviceIdOnDockingStation = value;
                        var adapter2 = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);
                        if (adapter2 != null)
                        {
                            this.OnDockingStationEthernetAdded(adapter2);
                        }
                    }
                }

                if (timer != null)
                {
                    // Disposed outside the lock for the reason given in the IsAutoSwitchEnabled
                    // setter.
                    this.StopTimer(timer);
                }
            }
        }

        /**
         * @brief initialize NetworkManager
         * @param logger
         */
        public NetworkManager(IDockWorksLogger logger)
        {
            this._logger = logger;
            // The Memento folder next to the executable holds the saved enable states;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Memento"));
        }

        /**
         * @brief start network manager
         */
        public void Start()
        {
            lock (_lock)
            {
                // Start does nothing while running or starting, or while Stop is still in progress
                // between its two locked sections.
                if (this._status != NetworkManagerStatus.Stopped || this._stopping)
                {
                    return;
                }

                // All state from an earlier run is reset before the new manager is created; the
                // docking-station id has to be set again after each Start.
                this._netAdapters.Clear();
                this._netAdapterDescriptors.Clear();

                this._ethernetPnpDeviceIdOnDockingStation = string.Empty;

                // Reset so that a later Stop blocks until this run has reached Started.
                this._startupEvent.Reset();

                this._ethernetOnMotherboardOriginalEnableStatus = null;
                this._wifiOnMotherboardOriginalEnableStatus = null;
                this._autoSwitchEffective = false;
                this._onHoldAutoSwitchStatus = false;

                this._netAdapterManager = new NetworkAdapterManager();

                bool ok = false;
                try
                {
                    // The handlers are attached before the manager starts, so they are already in
                    // place when it begins raising events.
                    this._netAdapterManager.Startup += this.NetworkAdapterManager_Startup;
                    this._netAdapterManager.NetworkAdapterAdded += this.NetworkAdapterManager_NetworkAdapterAdded;
                    this._netAdapterManager.NetworkAdapterRemoved += this.NetworkAdapterManager_NetworkAdapterRemoved;
                    this._netAdapterManager.NetworkAdapterStatusChanged += this.NetworkAdapterManager_NetworkAdapterStatusChanged;

                    this._netAdapterManager.Start();
                    ok = true;
                }
                catch
                {
                }
                finally
                {
                    // On any exception the new manager is dropped and the lists cleared; status
                    // stays Stopped so a later Start can retry. On success status is left to the
                    // Startup handler, which sets Started or Starting.
                    if (!ok)
                    {
                        this._status = NetworkManagerStatus.Stopped;

                        this._netAdapterManager = null;

                        this._netAdapters.Clear();
                        this._netAdapterDescriptors.Clear();
                    }
                }
            }
        }

        /**
         * @brief stop network manager
         */
        public void Stop()
        {
            // Monitor.Enter with a lock-taken flag lets the finally block release the lock only if
            // it was actually acquired.
            bool locktaken = false;
            try
            {
                Monitor.Enter(_lock, ref locktaken);

                if (this._status == NetworkManagerStatus.Stopped || this._stopping)
                {
                    return;
                }

                // _stopping keeps Start and a second Stop out while the lock is released for the
                // slower steps below.
                this._stopping = true;
            }
            finally
            {
                if (locktaken)
                {
                    Monitor.Exit(_lock);
                }
            }

            // Blocks until a Startup or status-change handler has set the status to Started, so
            // the manager is never stopped in the middle of detecting the motherboard MAC.
            this._startupEvent.WaitOne();

            //
            // Note: Don't call DisableMacClone() before _netAdapterManager.Stop().
            //       Otherwise the RemoteAccess.NET will be chased to do lots of
            //       network configuration. We just need to make everything be right
            //       after we leave :-)
            //
            this._netAdapterManager.Stop();

            System.Threading.Timer timer = null;
            lock (_lock)
            {
                this._netAdapterManager = null;

                timer = this._onceTimer;
                this._onceTimer = null;

                // The switch is undone before the lists are cleared, because DisableAutoSwitch and
                // DisableMacClone look adapters up in _netAdapters.
                if (this._autoSwitchEffective)
                {
                    this.DisableAutoSwitch();
                }

                this._netAdapters.Clear();
                this._netAdapterDescriptors.Clear();

                this._status = NetworkManagerStatus.Stopped;

                // Without a pending timer the stop ends here; otherwise the timer is disposed
                // outside the lock and _stopping is cleared only afterwards, so Start cannot begin
                // until the timer callback has finished.
                if (timer == null)
                {
                    this._stopping = false;

                    return;
                }
            }

            this.StopTimer(timer);

            lock (_lock)
            {
                this._stopping = false;
            }
        }

        /**
         * @brief processing NetworkAdapterManager_Startup event
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        private void NetworkAdapterManager_Startup(object sender, NetworkAdapterManager.StartupEventArgs e)
        {
            // If several onboard adapters of one type are reported, the last one seen is the one
            // kept.
            NetworkAdapter ethernetOnMotherboard = null;
            NetworkAdapter wifiOnMotherboard = null;

            foreach (var adapter in e.NetworkPhysicalAdapters)
            {
                this._netAdapters.Add(adapter);

                // Motherboard adapters are tracked but never get descriptors, so they are never
                // published through NetworkAdapterAdded or NetworkAdapterRemoved; every other
                // adapter gets a descriptor.
                if (adapter.IsOnMotherboard)
                {
                    switch (adapter.Type)
                    {
                        case NetworkAdapterType.Ethernet:
                            {
                                ethernetOnMotherboard = adapter;

                                break;
                            }

                        case NetworkAdapterType.Wifi:
                            {
                                wifiOnMotherboard = adapter;

                                break;
                            }
                    }
                }
                else
                {
                    this._netAdapterDescriptors.Add(new NetworkAdapterDescriptor(adapter));
                }
            }

            //
            // If we can not find any onboard ethernet or wifi network card, so we just dump all
            // network adapters including docking station 1G network card and try it again even
            // NetworkAdapterManager ruled out virtual network adapters.
            //
            if (wifiOnMotherboard == null && ethernetOnMotherboard == null)
            {
                this._netAdapters.Clear();
                this._netAdapterDescriptors.Clear();

                // This second pass classifies adapters exactly as the first one did, only over the
                // list returned by GetNetworkPhysicalAdapters.
                foreach (var adapter in NetworkAdapter.GetNetworkPhysicalAdapters())
                {
                    this._netAdapters.Add(adapter);

                    if (adapter.IsOnMotherboard)
                    {
                        switch (adapter.Type)
                        {
                            case NetworkAdapterType.Ethernet:
                                {
                                    ethernetOnMotherboard = adapter;

                                    break;
                                }

                            case NetworkAdapterType.Wifi:
                                {
                                    wifiOnMotherboard = adapter;

                                    break;
                                }
                        }
                    }
                    else
                    {
                        this._netAdapterDescriptors.Add(new NetworkAdapterDescriptor(adapter));
                    }
                }
            }

            //
            // Sometime we failed to call IsEnabled() due to Enable property query execution was failed
            // in NetworkAdapterManager so we had been preempted alought Enable query was not executed.
            //
            bool started = true;
            bool onMotherboardWifiEnableStatusVerified = false;
            // The MAC is read again on each startup and stays empty until an onboard adapter is
            // seen enabled.
            this._macAddressOnMotherboard = string.Empty;
            if (ethernetOnMotherboard != null)
            {
                Debug.d("ethernet on motherboard: {0}", ethernetOnMotherboard.Caption);

                this._ethernetDeviceIdOnMotherboard = ethernetOnMotherboard.DeviceId;
                // A null result means the enable query failed; startup is then left in Starting so
                // a later status-change event retries.
                var enabled = ethernetOnMotherboard.IsEnabled();
                if (enabled != null)
                {
                    if (enabled.Value)
                    {
                        // An enabled onboard Ethernet supplies the clone MAC, and any state saved
                        // in its memento is applied back now.
                        this._macAddressOnMotherboard = ethernetOnMotherboard.PermanentMac;
                        this.RestoreEthernetEnableStatus(ethernetOnMotherboard);
                    }
                    else
                    {
                        // A disabled onboard Ethernet is forced on so its MAC can be read.
                        // "Disable" is saved only when no memento exists, so an older saved state
                        // is not overwritten and the adapter is later returned to its saved state
                        // by RestoreEthernetEnableStatus.
                        var value = this.LoadNetworkAdapterEnableStatus("Ethernet");
                        if (value == null)
                        {
                            this.SaveNetworkAdapterEnableStatus("Ethernet", false);
                        }

                        NetworkAdapter.Enable(ethernetOnMotherboard.DeviceId);
                        Debug.d("force to enable {0} for getting mac address on motherboard", ethernetOnMotherboard.Caption);

                        started = false;
                    }
                }
                else
                {
                    started = false;
                }
            }
            else
            {
                this._ethernetDeviceIdOnMotherboard = string.Empty;
                if (wifiOnMotherboard != null)
                {
                    // Without onboard Ethernet the Wi-Fi supplies the MAC; this flag records that
                    // the Wi-Fi's enable state was already checked here, which the block below
                    // uses.
                    onMotherboardWifiEnableStatusVerified = true;
                    var enabled = wifiOnMotherboard.IsEnabled();
                    if (enabled != null)
                    {
                        if (enabled.Value)
                        {
                            this._macAddressOnMotherboard = wifiOnMotherboard.PermanentMac;
                        }
                        else
                        {
                            var value = this.LoadNetworkAdapterEnableStatus("Wifi");
                            if (value == null)
                            {
                                this.SaveNetworkAdapterEnableStatus("Wifi", false);
                            }

                            NetworkAdapter.Enable(wifiOnMotherboard.DeviceId);
                            Debug.d("force to enable {0} for getting mac address on motherboard", wifiOnMotherboard.Caption);

                            started = false;
                        }
                    }
                }
            }

            if (wifiOnMotherboard != null)
            {
                Debug.d("wifi on motherboard: {0}", wifiOnMotherboard.Caption);

                this._wifiDeviceIdOnMotherboard = wifiOnMotherboard.DeviceId;
                var enabled = wifiOnMotherboard.IsEnabled();
                if (enabled != null)
                {
                    //
                    // It's very rare case that wifi uses mac address on motherboard and the wifi was disabled after suspend.
                    // We need to do the enable status verification for this case.
                    //
                    if (enabled.Value || !onMotherboardWifiEnableStatusVerified)
                    {
                        // Restore runs when Wi-Fi is enabled, or whenever the Ethernet was the MAC
                        // source. When Wi-Fi was itself the source and is still reported disabled,
                        // it has just been forced on, and its restore is left to the status-change
                        // handler once it reports enabled.
                        this.RestoreWifiEnableStatus(wifiOnMotherboard);
                    }
                }
                else
                {
                    // A failed Wi-Fi query also keeps startup in Starting for a retry.
                    started = false;
                }
            }
            else
            {
                this._wifiDeviceIdOnMotherboard = string.Empty;
            }

            // Started only when every query above succeeded and no onboard adapter had to be
            // forced on; otherwise NetworkAdapterManager_NetworkAdapterStatusChanged completes
            // startup.
            if (started)
            {
                this._status = NetworkManagerStatus.Started;
                this._startupEvent.Set();

                Debug.t("mac address on motherboard: {0}", this._macAddressOnMotherboard);
            }
            else
            {
                this._status = NetworkManagerStatus.Starting;
            }

            // Descriptors without a permanent MAC are not published yet: the adapter is forced on,
            // and the status-change handler publishes it once an event reports the MAC.
            foreach (var descriptor in this._netAdapterDescriptors)
            {
                if (string.IsNullOrEmpty(descriptor.PermanentMac))
                {
                    NetworkAdapter.Enable(descriptor.DeviceId);
                    Debug.d("force to enable {0} for getting mac address", descriptor.Caption);
                }
                else
                {
                    this.OnNetworkAdapterAdded(new NetworkAdapterAddedEventArgs(descriptor));
                }
            }
        }

        /**
         * @brief processing NetworkAdapterAdded event
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        private void NetworkAdapterManager_NetworkAdapterAdded(object sender, NetworkAdapterManager.NetworkAdapterHotplugEventArgs e)
        {
            // Subscribers are notified only after the lock is released, so their handlers never
            // run under _lock from here.
            NetworkAdapterDescriptor descriptor;
            bool pluginDockingStationEthernet = false;
            lock (_lock)
            {
                var adapter = e.Adapter;

                descriptor = new NetworkAdapterDescriptor(adapter);
                this._netAdapters.Add(adapter);
                this._netAdapterDescriptors.Add(descriptor);

                //
                // 1G ethernet on the dockingstation
                //
                if (adapter.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation)
                {
                    // Called with _lock held; clears the port's registry MAC and may start the
                    // switch.
                    this.OnDockingStationEthernetAdded(adapter);

                    pluginDockingStationEthernet = true;

                    Debug.t("{0} (on docking station): added", adapter.Caption);
                }
                else
                {
                    Debug.t("{0}: added", adapter.Caption);
                }
            }

            if (string.IsNullOrEmpty(descriptor.PermanentMac))
            {
                // The docking-station port is not forced on here; OnDockingStationEthernetAdded
                // has already cycled or reconfigured it, and its MAC is published when a later
                // status-change event reports one.
                if (!pluginDockingStationEthernet)
                {
                    NetworkAdapter.Enable(descriptor.DeviceId);
                    Debug.d("force to enable {0} for getting mac address", descriptor.Caption);
                }
            }
            else
            {
                this.OnNetworkAdapterAdded(new NetworkAdapterAddedEventArgs(descriptor));
            }
        }

        /**
         * @brief dispose the 1G ethernet on our docking station
         * @param ethernet
         */
        private void OnDockingStationEthernetAdded(NetworkAdapter ethernet)
        {
            // Called with _lock held. The dock port's registry MAC is cleared first and the port
            // is then disabled and re-enabled so the change takes effect. The cycling is skipped
            // when the switch starts with MAC clone, because EnableMacClone writes the motherboard
            // MAC and cycles the port itself.
            bool bClearRegistry = true;
            NetworkAdapter.ClearRegistryMac(ethernet.DeviceId);
            // The switch only starts when the manager is Started, which means the motherboard MAC
            // is known, and the port reports a link.
            if (this._autoSwitchEnabled && this._status == NetworkManagerStatus.Started && ethernet.ConnectionStatus == NetworkAdapterConnectionStatus.Connected)
            {
                this.EnableAutoSwitch();

                if (this._macCloneEnabled && !string.IsNullOrEmpty(this._macAddressOnMotherboard))
                {
                    bClearRegistry = false;
                }
            }

            if (bClearRegistry)
            {
                NetworkAdapter.Disable(ethernet.DeviceId);
                NetworkAdapter.Enable(ethernet.DeviceId);

                Debug.i("{0}: added => ClearRegistryMac", ethernet.Caption);
            }
        }

        /**
         * @brief raises NetworkAdapterAdded event
         * @param e EventArgs
         */
        protected virtual void OnNetworkAdapterAdded(NetworkAdapterAddedEventArgs e)
        {
            // Raised synchronously on the calling thread; an exception from a subscriber
            // propagates into the calling handler.
            NetworkAdapterAdded?.Invoke(this, e);
        }

        /**
         * @brief processing NetworkAdapterRemoved event
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        private void NetworkAdapterManager_NetworkAdapterRemoved(object sender, NetworkAdapterManager.NetworkAdapterHotplugEventArgs e)
        {
            // Two overloads share this name. This one takes the manager's event args and finds the
            // tracked adapter by PnP id; the overload below does the per-adapter clean-up and is
            // also called directly by the EthernetPnpDeviceIdOnDockingStation setter.
            if (sender == null || e == null)
            {
                return;
            }

            NetworkAdapterDescriptor descriptor = null;
            System.Threading.Timer timer = null;

            try
            {
                lock (_lock)
                {
                    // The descriptor is removed even when Find returns null, in which case
                    // List.Remove finds no match and returns false.
                    descriptor = this._netAdapterDescriptors.Find(x => x.PnpDeviceId == e.Adapter.PnpDeviceId);
                    this._netAdapterDescriptors.Remove(descriptor);

                    var adapter = this._netAdapters.Find(x => x.PnpDeviceId == e.Adapter.PnpDeviceId);
                    if (adapter != null)
                    {
                        // Whether this was the dock port has to be decided before the call below,
                        // since that overload clears _ethernetPnpDeviceIdOnDockingStation.
                        bool ethernetOnDockingStation = (adapter.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);
                        this.NetworkAdapterManager_NetworkAdapterRemoved(sender, adapter);
                        if (ethernetOnDockingStation)
                        {
                            //
                            // 1G Ethernet on docking station was unplugged
                            //
                            timer = this._onceTimer;
                            this._onceTimer = null;

                            Debug.t("{0} (on docking station): removed", adapter.Caption);
                        }
                        else
                        {
                            Debug.i("{0}: removed", adapter.Caption);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Disposed outside the lock for the reason given in the IsAutoSwitchEnabled setter.
            if (timer != null)
            {
                this.StopTimer(timer);
            }

            if (descriptor == null)
            {
                Debug.e("{0}", "NetworkAdapterManager_NetworkAdapterRemoved(): Somehow the descriptor is null. Just return.");

                return;
            }

            //
            // Some of the adapter type (ex: VM) would be ruled out
            // before itwas added previously, so check if the network device id was valid or not
            //
            if (!string.IsNullOrEmpty(descriptor.PermanentMac))
            {
                // Only descriptors with a MAC are reported, and those are exactly the ones for
                // which an Added event was raised, so each Removed pairs with an earlier Added.
                this.OnNetworkAdapterRemoved(new NetworkAdapterRemovedEventArgs(descriptor));
            }
        }

        /**
         * @brief processing NetworkAdapterRemoved event
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        private void NetworkAdapterManager_NetworkAdapterRemoved(object sender, NetworkAdapter adapter)
        {
            // Expects the caller to hold _lock; both callers in this class do.
            if (sender == null || adapter == null)
            {
                return;
            }

            try
            {
                //
                // 1G ethernet on the dockingstation
                //
                if (adapter.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation)
                {
                    // A failure while undoing the switch is logged and swallowed, so the dock id
                    // is still cleared and the adapter still removed in the finally block.
                    try
                    {
                        if (this._autoSwitchEffective)
                        {
                            this.DisableAutoSwitch();
                        }
                    }
                    catch (Exception)
                    {
                        Debug.e("{0}", "Exception occsured: Keep going!");
                    }

                    this._ethernetPnpDeviceIdOnDockingStation = string.Empty;
                }
            }
            catch (Exception)
            {
                Debug.e("{0}", "Exception occsured: Keep going!!");
            }
            finally
            {
                // Removed by reference; the EthernetPnpDeviceIdOnDockingStation setter re-adds the
                // same instance straight after this call.
                this._netAdapters.Remove(adapter);
            }
        }

        /**
         * @brief raises NetworkAdapterRemoved event
         * @param e EventArgs
         */
        protected virtual void OnNetworkAdapterRemoved(NetworkAdapterRemovedEventArgs e)
        {
            NetworkAdapterRemoved?.Invoke(this, e);
        }

        /**
         * @brief processing NetworkAdapterStatusChanged event
         * @param sender Object the event raised from
         * @param e EventArgs
         */
        private void NetworkAdapterManager_NetworkAdapterStatusChanged(object sender, NetworkAdapterManager.NetworkAdapterStatusChangedEventArgs e)
        {
            NetworkAdapterDescriptor descriptor = null;
            try
            {
                lock (_lock)
                {
                    // Events for adapters that are not tracked, whether never added or already
                    // removed, are ignored, and the finally block does nothing because no
                    // descriptor was found.
                    var adapter = this._netAdapters.Find(x => x.PnpDeviceId == e.Adapter.PnpDeviceId);
                    if (adapter == null)
                    {
                        return;
                    }

                    // The stored object is replaced with the event's adapter, so later lookups see
                    // the fresh connection status and enable state.
                    this._netAdapters.Remove(adapter);

                    adapter = e.Adapter;
                    this._netAdapters.Add(adapter);

                    descriptor = this._netAdapterDescriptors.Find(x => x.PnpDeviceId == adapter.PnpDeviceId);

                    //
                    // Don't update the descriptor->NetworkAdapterManager.AdapterInfo.Description here due to we
                    // found that RemoteAccess.NET frequently emitted events.
                    //

                    Debug.v("{0}: status changed (connection status: {1}, speed: {2})", adapter.Caption, adapter.ConnectionStatus.ToString(), adapter.Speed.ToString());

                    // While Starting, each event is a chance to finish startup: the motherboard
                    // MAC is read first from the onboard Ethernet, or from the Wi-Fi when there is
                    // no onboard Ethernet, then the onboard Wi-Fi's saved state is restored, and
                    // only then does the status become Started.
                    if (this._status == NetworkManagerStatus.Starting)
                    {
                        if (string.IsNullOrEmpty(this._macAddressOnMotherboard))
                        {
                            // Events from other adapters are skipped until the adapter chosen as
                            // MAC source reports in.
                            if (!string.IsNullOrEmpty(this._ethernetDeviceIdOnMotherboard))
                            {
                                if (adapter.DeviceId != this._ethernetDeviceIdOnMotherboard)
                                {
                                    return;
                                }
                            }
                            else if (adapter.DeviceId != this._wifiDeviceIdOnMotherboard)
                            {
                                return;
                            }

                            // The enabled query may fail: a later event will retry.
                            var enabled = adapter.IsEnabled();
                            if (enabled == null)
                            {
                                return;
                            }
                            if (enabled.Value)
                            {
                                // Same steps as in the Startup handler: take the permanent MAC,
                                // then apply any saved state to the adapter it came from.
                                this._macAddressOnMotherboard = adapter.PermanentMac;

                                if (adapter.Type == NetworkAdapterType.Ethernet)
                                {
                                    this.RestoreEthernetEnableStatus(adapter);
                                }
                                else
                                {
                                    this.RestoreWifiEnableStatus(adapter);
                                }
                            }
                            else
                            {
                                // Every type other than Ethernet maps to the Wi-Fi memento. The
                                // adapter is still disabled, so "Disable" is saved when no memento
                                // exists, it is forced on again, and the next event is awaited.
                                string adapterType = (adapter.Type == NetworkAdapterType.Ethernet) ? "Ethernet" : "Wifi";

                                var value = this.LoadNetworkAdapterEnableStatus(adapterType);
                                if (value == null)
                                {
                                    this.SaveNetworkAdapterEnableStatus(adapterType, false);
                                }

                                NetworkAdapter.Enable(adapter.DeviceId);
                                Debug.d("force to enable {0} for getting mac address on motherboard", adapter.Caption);

                                return;
                            }
                        }

                        // Also reached when the MAC was already known, for example when startup
                        // stayed in Starting only because the Wi-Fi query had failed.
                        if (!string.IsNullOrEmpty(this._wifiDeviceIdOnMotherboard))
                        {
                            var adapter2 = this._netAdapters.Find(x => x.DeviceId == this._wifiDeviceIdOnMotherboard);
                            var enabled = adapter2.IsEnabled();
                            if (enabled == null)
                            {
                                return;
                            }

                            // The restore is only attempted once the Wi-Fi's enable query has
                            // succeeded.
                            this.RestoreWifiEnableStatus(adapter2);
                        }

                        this._status = NetworkManagerStatus.Started;
                        // Setting the event releases a Stop that is waiting for startup.
                        this._startupEvent.Set();

                        Debug.i("mac address on motherboard: {0}", this._macAddressOnMotherboard);

                        // An auto switch requested during startup is applied here, since the
                        // property setter only acts on the dock port once the status is Started.
                        if (this._autoSwitchEnabled && !string.IsNullOrEmpty(this._ethernetPnpDeviceIdOnDockingStation))
                        {
                            var adapter3 = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);
                            if (adapter3 != null)
                            {
                                this.TryToEnableAutoSwitch(adapter3);
                            }
                        }

                        return;
                    }

                    if (this._autoSwitchEnabled)
                    {
                        if (this._autoSwitchEffective)
                        {
                            //
                            // Sleep comes back and some of the Wifi adapters were actived even they were disabled
                            // on DeviceManager.
                            //
                            if (adapter.DeviceId == this._wifiDeviceIdOnMotherboard)
                            {
                                var enabled = adapter.IsEnabled();
                                // Comparing with true treats a failed query like "disabled", so
                                // the adapter is left alone when its state cannot be read.
                                if (enabled == true)
                                {
                                    NetworkAdapter.Disable(adapter.DeviceId);
                                    Debug.d("force to disable {0}", adapter.Caption);
                                }
                            }
                            else if (adapter.DeviceId == this._ethernetDeviceIdOnMotherboard)
                            {
                                // The onboard Ethernet is kept down only when the switch is what
                                // disabled it, either because there is no onboard Wi-Fi or because
                                // MAC clone turned it off to free its MAC.
                                if (this._macCloneEnabled || string.IsNullOrEmpty(this._wifiDeviceIdOnMotherboard))
                                {
                                    var enabled = adapter.IsEnabled();
                                    if (enabled == true)
                                    {
                                        NetworkAdapter.Disable(adapter.DeviceId);
                                        Debug.d("force to disable {0}", adapter.Caption);
                                    }
                                }
                            }

                            if (this._onHoldAutoSwitchStatus)
                            {
                                //
                                // Need to wait until RemoteAccess.NET had changed mac address on docking station, and
                                // RemoteAccess.NET might "reset" enable status of our on motherboard ethernet so we
                                // added _onHoldAutoSwitchStatus internal status.
                                //
                                // _onceTimer.Dispose() and CheckEthernetOnDockingStationConnectionStatus() would
                                // dispose _onceTimer so they need to be under the protection of _lock.
                                //
                                if (adapter.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation)
                                {
                                    //
                                    // For some expected issues of new mac at the first time getting
                                    //
                                    var enabled = adapter.IsEnabled();
                                    if (!enabled.Value)
                                    {
                                        NetworkAdapter.Enable(adapter.DeviceId);
                                        Debug.d("force to enable {0}", adapter.Caption);

                                        return;
                                    }
                                }
                            }
                            else
                            {
                                if (this._onceTimer != null)
                                {
                                    this._onceTimer.Dispose();
                                    this._onceTimer = null;
                                }

                                // Once the hold has ended, a dock-port event without a link
                                // reverts the switch at once and turns the port back on, so a
                                // later reconnect can be seen.
                                if (adapter.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation && adapter.ConnectionStatus != NetworkAdapterConnectionStatus.Connected)
                                {
                                    this.DisableAutoSwitch();

                                    var enabled = adapter.IsEnabled();
                                    if (!enabled.Value)
                                    {
                                        NetworkAdapter.Enable(adapter.DeviceId);
                                        Debug.d("force to enable {0}", adapter.Caption);

                                        return;
                                    }
                                }
                            }
                        }
                        else if (adapter.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation)
                        {
                            //
                            // IsAutoSwitchEnabled could be changed by MacCloneEnabled so it's best to call TryToEnableAutoSwitch()
                            // to cover all network adapter events :-)
                            //
                            this.TryToEnableAutoSwitch(adapter);
                        }
                    }
                }
            }
            finally
            {
                // Runs after the lock is released and on every return path once a descriptor was
                // found, so an adapter still waiting for its MAC is published as soon as any event
                // for it reports one, and is forced on again otherwise.
                if (descriptor != null && string.IsNullOrEmpty(descriptor.PermanentMac))
                {
                    var adapter = e.Adapter;
                    if (string.IsNullOrEmpty(adapter.PermanentMac))
                    {
                        NetworkAdapter.Enable(adapter.DeviceId);
                        Debug.d("force to enable {0} for getting mac address", adapter.Caption);
                    }
                    else
                    {
                        // The shared descriptor is updated in place, so Added fires once for it:
                        // afterwards its MAC is no longer empty and this branch is skipped.
                        descriptor.PermanentMac = adapter.PermanentMac;
                        this.OnNetworkAdapterAdded(new NetworkAdapterAddedEventArgs(descriptor));
                    }
                }
            }
        }

        /**
         * @brief try to enable AutoSwitchEnabled event
         * @param ethernetOnDockingStation ethernet adapter
         */
        private void TryToEnableAutoSwitch(NetworkAdapter ethernetOnDockingStation)
        {
            // Called with _lock held. A linked dock port starts the switch right away; otherwise
            // the port is only turned on if it is disabled, and the switch waits for a later
            // status-change event that reports a link.
            if (ethernetOnDockingStation.ConnectionStatus == NetworkAdapterConnectionStatus.Connected)
            {
                //
                // votes: switch to 1G on DS
                //
                this.EnableAutoSwitch();
            }
            else
            {
                var enabled = ethernetOnDockingStation.IsEnabled();
                if (enabled != null)
                {
                    if (!enabled.Value)
                    {
                        NetworkAdapter.Enable(ethernetOnDockingStation.DeviceId);
                        Debug.d("force to enable {0}", ethernetOnDockingStation.Caption);
                    }
                }
            }
        }

        /**
         * @brief enable AutoSwitchEnabled event
         */
        private void EnableAutoSwitch()
        {
            Debug.t("enable auto switch !!!");

            // A new id invalidates any callback of an earlier timer before the new timer is
            // created at the end of this method.
            this._onceTimerId++;

            this._autoSwitchEffective = true;
            //
            // Disable wifi or motherboard ethernet
            //
            this._onHoldAutoSwitchStatus = true;
            // Wi-Fi takes precedence: when it is present it is the adapter disabled, and the
            // onboard Ethernet is left alone; only without Wi-Fi is the onboard Ethernet disabled.
            var adapter = this._netAdapters.Find(x => x.DeviceId == this._wifiDeviceIdOnMotherboard);
            if (adapter != null)
            {
                // The state saved is the memento value remembered by RestoreWifiEnableStatus when
                // that restore had not yet taken effect, otherwise the current state, so the saved
                // state is not the one this class had forced.
                this.SaveNetworkAdapterEnableStatus("Wifi", (this._wifiOnMotherboardOriginalEnableStatus != null) ? this._wifiOnMotherboardOriginalEnableStatus.Value : adapter.IsEnabled().Value);
                NetworkAdapter.Disable(adapter.DeviceId);

                Debug.i("disable {0}", adapter.Caption);
            }
            else
            {
                adapter = this._netAdapters.Find(x => x.DeviceId == this._ethernetDeviceIdOnMotherboard);
                if (adapter != null)
                {
                    this.SaveNetworkAdapterEnableStatus("Ethernet", (this._ethernetOnMotherboardOriginalEnableStatus != null) ? this._ethernetOnMotherboardOriginalEnableStatus.Value : adapter.IsEnabled().Value);
                    NetworkAdapter.Disable(adapter.DeviceId);

                    Debug.i("disable {0}", adapter.Caption);
                }
                else
                {
                    // With neither onboard adapter tracked nothing is disabled: the hold is
                    // dropped and no MAC clone or check timer is started.
                    this._onHoldAutoSwitchStatus = false;

                    return;
                }
            }

            if (this._macCloneEnabled)
            {
                this.EnableMacClone();
            }

            // The check timer carries the id incremented at the top; its callback reverts the
            // switch if the dock link is still down when it fires.
            this._onceTimer = new System.Threading.Timer(this.CheckEthernetOnDockingStationConnectionStatus, this._onceTimerId, ONCE_TIMER_DUE_TIME, Timeout.Infinite);
        }

        /**
         * @brief disable AutoSwitchEnabled event
         */
        private void DisableAutoSwitch()
        {
            // Called with _lock held. The clone is removed first, then whichever onboard adapter
            // EnableAutoSwitch disabled is restored from its memento; Wi-Fi is chosen whenever it
            // is tracked, the same choice EnableAutoSwitch makes.
            Debug.t("disable auto switch !!!");

            this._autoSwitchEffective = false;
            this._onHoldAutoSwitchStatus = false;

            // 
            // Enable motherboard ethernet
            // Enable wifi
            //
            if (this._macCloneEnabled && !string.IsNullOrEmpty(this._macAddressOnMotherboard))
            {
                this.DisableMacClone();
            }

            var adapter = this._netAdapters.Find(x => x.DeviceId == this._wifiDeviceIdOnMotherboard);
            if (adapter != null)
            {
                this.RestoreWifiEnableStatus(adapter);
            }
            else
            {
                var adapter2 = this._netAdapters.Find(x => x.DeviceId == this._ethernetDeviceIdOnMotherboard);
                if (adapter2 != null)
                {
                    this.RestoreEthernetEnableStatus(adapter2);
                }
            }
        }

        /// <summary>
        /// Reads an ACPI firmware table, decodes its payload as UTF-8 and, when it holds a tagged
        /// auxiliary MAC entry, returns the 12 characters after the "_AUXMAC_#" marker provided a
        /// "#" follows them; every other case returns an empty string.
        /// </summary>
        public string GetDellMacPassThr()
        {
            string AUXMAC = string.Empty;

            // Four characters packed into a 32-bit id, with the first character in the top byte.
            uint tableid = ('T' << 24) + ('D' << 16) + ('S' << 8) + 'D';
            string id = FirmwareTables.UInt32ToString(tableid);
            Debug.i("=== '{0}' ACPI table 0x{1:X8} or '{2}'", id.Reverse(), tableid, id);

            var savedmac = FirmwareTables.GetAcpiTable(tableid);
            string MACString = Encoding.UTF8.GetString(savedmac.Payload, 0, savedmac.Payload.Length);

            if (MACString.Contains("AMAC"))
            {
                try
                {
                    // Example: for a payload containing "_AUXMAC_#112233445566#", position points
                    // just past the marker, the 13 characters taken are "112233445566#", the last
                    // one is "#", and "112233445566" is returned.
                    int position = MACString.IndexOf(@"_AUXMAC_#") + @"_AUXMAC_#".Length;
                    string _AUXMAC = MACString.Substring(position, 13);

                    string LastChar = _AUXMAC.Substring(12);
                    if (LastChar != "#")
                    {
                        return string.Empty;
                    }

                    AUXMAC = _AUXMAC.Substring(0, 12);
                }
                catch
                {
                    return string.Empty;
                }
            }

            return AUXMAC;
        }

        /**
         * @brief enable mac clone event
         */
        private void EnableMacClone()
        {
            // Called with _lock held. When both onboard Wi-Fi and Ethernet exist, EnableAutoSwitch
            // only disabled the Wi-Fi, so the onboard Ethernet whose MAC is being copied is
            // disabled here, after saving its state.
            Debug.t("enable mac clone !!!");

            NetworkAdapter adapter;
            if (!string.IsNullOrEmpty(this._wifiDeviceIdOnMotherboard) && !string.IsNullOrEmpty(this._ethernetDeviceIdOnMotherboard))
            {
                adapter = this._netAdapters.Find(x => x.DeviceId == this._ethernetDeviceIdOnMotherboard);

                this.SaveNetworkAdapterEnableStatus("Ethernet", (this._ethernetOnMotherboardOriginalEnableStatus != null) ? this._ethernetOnMotherboardOriginalEnableStatus.Value : adapter.IsEnabled().Value);
                NetworkAdapter.Disable(adapter.DeviceId);

                Debug.t("disable {0} for mac clone", adapter.Caption);
            }

            adapter = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);

            // The motherboard MAC is written to the dock port's registry setting, and the port is
            // disabled and re-enabled, which is how registry MAC changes are applied throughout
            // this class.
            NetworkAdapter.SetRegistryMac(adapter.DeviceId, this._macAddressOnMotherboard);

            NetworkAdapter.Disable(adapter.DeviceId);
            NetworkAdapter.Enable(adapter.DeviceId);

            Debug.i("{0}: SetRegistryMac({1})", adapter.Caption, this._macAddressOnMotherboard);

            // Each clone is recorded through the logger together with the MAC that was used.
            this._logger.WriteEntry(new MacCloneLogEntry(this._macAddressOnMotherboard));
        }

        /**
         * @brief disable mac clone event
         */
        private void DisableMacClone()
        {
            // Undoes EnableMacClone: clears the dock port's registry MAC, cycles the port, and,
            // when both onboard adapters exist, restores the onboard Ethernet from its memento.
            Debug.t("disable mac clone !!!");

            var adapter = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);

            NetworkAdapter.ClearRegistryMac(adapter.DeviceId);

            NetworkAdapter.Disable(adapter.DeviceId);
            NetworkAdapter.Enable(adapter.DeviceId);

            Debug.i("{0}: ClearRegistryMac", adapter.Caption);

            if (!string.IsNullOrEmpty(this._wifiDeviceIdOnMotherboard) && !string.IsNullOrEmpty(this._ethernetDeviceIdOnMotherboard))
            {
                this.RestoreEthernetEnableStatus(this._netAdapters.Find(x => x.DeviceId == this._ethernetDeviceIdOnMotherboard));
            }
        }

        /**
         * @brief timer event for returning from auto switch mode when checking that we are already in motherboard ethernet mode
         * @param state timer id
         */
        private void CheckEthernetOnDockingStationConnectionStatus(object state)
        {
            // The state is the id captured when the timer was created; a callback from a timer
            // replaced by a newer EnableAutoSwitch or MAC-clone change finds a different
            // _onceTimerId and does nothing.
            uint timerId = (uint)state;

            lock (this._lock)
            {
                if (this._autoSwitchEffective && timerId == this._onceTimerId)
                {
                    try
                    {
                        var adapter = this._netAdapters.Find(x => x.PnpDeviceId == this._ethernetPnpDeviceIdOnDockingStation);
                        // If the dock link is not up after the delay, the switch is reverted and
                        // the port is turned back on so a later reconnect can be detected.
                        if (adapter.ConnectionStatus != NetworkAdapterConnectionStatus.Connected)
                        {
                            this.DisableAutoSwitch();

                            var enabled = adapter.IsEnabled();
                            if (enabled != null)
                            {
                                if (!enabled.Value)
                                {
                                    NetworkAdapter.Enable(adapter.DeviceId);
                                    Debug.d("force to enable {0}", adapter.Caption);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The hold ends whether or not the link was up, so from now on
                        // status-change events revert the switch as soon as the dock link drops.
                        this._onHoldAutoSwitchStatus = false;
                    }
                }
            }
        }

        /**
         * @brief synchronously dispose timer
         * @param timer timer wanted to dispose
         */
        private void StopTimer(System.Threading.Timer timer)
        {
            // Timer.Dispose(WaitHandle) signals the handle once any running callback has
            // completed; it returns false when the timer was already disposed, and then there is
            // nothing to wait for. Callers must not hold _lock, since the callback takes it.
            using (ManualResetEvent waiter = new ManualResetEvent(false))
            {
                if (timer.Dispose(waiter))
                {
                    waiter.WaitOne();
                }
            }
        }

        /**
         * @brief save if the network adapter is enabled to memento
         * @param type (Ethernet or Wifi)
         * @param enabled ture -> enabled false -> disabled
         */
        private void SaveNetworkAdapterEnableStatus(string type, bool enabled)
        {
            // Writes "Enable" or "Disable" to Memento\<type>.tmp and then moves it over
            // Memento\<type>, so the final file is never partly written.
            var filename = Path.Combine(Application.StartupPath, string.Format("Memento\\{0}.tmp", type));
            using (FileStream stream = new FileStream(filename, FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(enabled ? "Enable" : "Disable");
                    // The writer's text goes to the stream, and Flush(true) writes it to disk
                    // before the rename.
                    writer.Flush();
                    stream.Flush(true);
                }
            }

            // Strips the ".tmp" extension: "...\Memento\Ethernet.tmp" becomes
            // "...\Memento\Ethernet".
            string ext_filename = filename.Substring(0, filename.LastIndexOf('.'));
            if (File.Exists(ext_filename))
            {
                // File.Move throws when the target already exists, so the old memento is deleted
                // first.
                File.Delete(ext_filename);
            }
            File.Move(filename, ext_filename);
        }

        /**
         * @brief restore previous ethernet enable status
         * @param adapter NetworkAdapter descriptor
         */
        private void RestoreEthernetEnableStatus(NetworkAdapter adapter)
        {
            // Applies the saved state and remembers it only while it differs from the state the
            // adapter reports. Example: memento "Disable" while the adapter still reports enabled
            // keeps false here, and EnableAutoSwitch and EnableMacClone then save false rather
            // than the current, forced-on state.
            bool? ret = this.RestoreNetworkAdapterEnableStatus(adapter);
            if (ret != null)
            {
                this._ethernetOnMotherboardOriginalEnableStatus = (ret == adapter.IsEnabled()) ? null : ret;
            }
            else
            {
                // Without a memento there is nothing to remember, and earlier remembered values
                // are dropped.
                this._ethernetOnMotherboardOriginalEnableStatus = null;
            }
        }

        /**
         * @brief restore previous enable status
         * @param adapter NetworkAdapter descriptor
         */
        private void RestoreWifiEnableStatus(NetworkAdapter adapter)
        {
            // Same as RestoreEthernetEnableStatus, for the field that EnableAutoSwitch reads for
            // Wi-Fi.
            bool? ret = this.RestoreNetworkAdapterEnableStatus(adapter);
            if (ret != null)
            {
                this._wifiOnMotherboardOriginalEnableStatus = (ret == adapter.IsEnabled()) ? null : ret;
            }
            else
            {
                this._wifiOnMotherboardOriginalEnableStatus = null;
            }
        }

        /**
         * @brief restore network adapter enable status from memento
         * @param adapter NetworkAdapter descriptor
         */
        private bool? RestoreNetworkAdapterEnableStatus(NetworkAdapter adapter)
        {
            string adapterType;
            // Only Ethernet and Wi-Fi adapters have mementos; other types return null without
            // changing anything.
            switch (adapter.Type)
            {
                case NetworkAdapterType.Ethernet:
                    {
                        adapterType = "Ethernet";

                        break;
                    }

                case NetworkAdapterType.Wifi:
                    {
                        adapterType = "Wifi";

                        break;
                    }

                default:
                    {
                        return (bool?)null;
                    }
            }

            // The saved state is applied with retries. On success the memento is deleted so it is
            // applied only once; the loaded value is returned whether or not applying it
            // succeeded.
            var enabled = this.LoadNetworkAdapterEnableStatus(adapterType);
            if (enabled != null)
            {
                bool ret;
                if ((bool)enabled)
                {
                    ret = this.EnableDisableNetworkAdapter(adapter.DeviceId, "Enable");
                }
                else
                {
                    ret = this.EnableDisableNetworkAdapter(adapter.DeviceId, "Disable");
                }

                if (ret)
                {
                    // This path has no ".tmp", matching the final name that
                    // SaveNetworkAdapterEnableStatus produces.
                    File.Delete(Path.Combine(Application.StartupPath, string.Format("Memento\\{0}", adapterType)));
                    Debug.d("restore {0} on motherboard enable status ({1})", adapterType, (bool)enabled ? "enabled" : "disabled");
                }
                else
                {
                    Debug.d("RestoreNetworkAdapterEnableStatus() - failed! Please find the error.");
                }
            }

            return enabled;
        }

        /**
         * @brief read back network adapter enable status from memento
         * @param type (Ethernet or Wifi)
         */
        private bool? LoadNetworkAdapterEnableStatus(string type)
        {
            // Returns true for exactly "Enable", false for exactly "Disable", and null when the
            // file is missing or holds anything else, including the same word with trailing
            // whitespace.
            var filename = Path.Combine(Application.StartupPath, string.Format("Memento\\{0}", type));
            if (!File.Exists(filename))
            {
                return (bool?)null;
            }

            using (StreamReader reader = new StreamReader(filename))
            {
                string status = reader.ReadToEnd();
                if (status == "Enable")
                {
                    return (bool?)true;
                }
                else if (status == "Disable")
                {
                    Debug.t("The Wifi is originated disabled? Now return false and dont resume it...");
                    return (bool?)false;
                }
            }

            return (bool?)null;
        }

        /**
         * @brief enable or disable a network adapter
         */
        public bool EnableDisableNetworkAdapter(string DeviceId, string OnorOff)
        {

            // Tries up to five times with a 30 ms sleep between attempts and returns whether the
            // last attempt succeeded. For example, two failures and then a success take three
            // calls and 60 ms of sleep.
            bool ret = false;

            int MaxRetryTime = 5;

            int x = 1;

            while (!ret)
            {
                // Any OnorOff other than "Enable" or "Disable" makes no call, so the loop runs
                // five passes with four sleeps and returns false.
                if (OnorOff == "Enable")
                {
                    ret = WDK.NET.NetworkAdapter.Enable(DeviceId);
                }
                else if (OnorOff == "Disable")
                {
                    ret = WDK.NET.NetworkAdapter.Disable(DeviceId);
                }

                // Checked before the sleep, so there is no wait after the final attempt or after a
                // success.
                if (ret || MaxRetryTime == x)
                {
                    break;
                }
                x++;

                System.Threading.Thread.Sleep(30);

            }

            return ret;

        }
    }
}
