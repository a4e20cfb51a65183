/*
 * Runs the application's main window as a tray icon whose context menu switches _dockWorks's
 * auto-switch and mac-clone settings on and off, and runs a recurring update and patch check. The
 * constructor wires _dockWorks events and builds the menu items. Loaded reads the menu-visibility
 * flags from the registry, builds the menu and applies the current configuration. Events from
 * _dockWorks, the registry monitor and docking insert or removal are all moved onto the
 * dispatcher. There they update shared flags and each item's Enabled state and Tag, which the
 * custom renderer reads to keep disabled icons in colour. Update checks run on the thread pool
 * every 12 hours and when the about window first opens; they may extract a downloaded patch into
 * the Models folder and then relaunch the program elevated.
 */
using System.Diagnostics;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using static ObdeDor.Native;
using Application = System.Windows.Application;
using Point = System.Drawing.Point;

namespace ObdeDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only in MainWindow_Loaded and set to null again in MainWindow_Closed;
        /// OnAutoSwitchConfigurationChanged checks for null before setting its image.
        /// </summary>
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Created in the constructor so the handlers wired there always find these items non-null,
        /// even before Loaded adds them to the menu.
        /// </summary>
        private ToolStripMenuItem _autoSwitchMenuItem;
        private ToolStripMenuItem _macCloneMenuItem;
        private ToolStripSeparator _exitSeparator;
        private ToolStripMenuItem _exitMenuItem;

        private DockWorks _dockWorks;
        /// <summary>
        /// Policy read from the registry values AutoSwitchShowMenu, PassThroughShowMenu and
        /// ExitShowMenu; they decide whether items may be enabled or shown, separately from whether
        /// each feature is on.
        /// </summary>
        private Boolean _autoSwitchShowMenu;
        private Boolean _passThroughShowMenu;
        private Boolean _exitShowMenu;

        /// <summary>
        /// Cached copies of _dockWorks's flags, refreshed only by the On...ConfigurationChanged
        /// methods; menu clicks toggle a feature by writing the inverse of these caches.
        /// </summary>
        private Boolean _autoSwitchEnabled;
        private Boolean _macCloneEnabled;
        /// <summary>
        /// Set and cleared only inside the dispatcher callbacks of the docking inserted and removed
        /// handlers; while false, both feature items stay disabled.
        /// </summary>
        private Boolean _hasDockingStationInserted;

        /// <summary>
        /// Set in MainWindow_Closing so registry callbacks already queued on the dispatcher do
        /// nothing once shutdown has begun.
        /// </summary>
        private Boolean _windowClosing;
        private KAboutWindow AboutWindow;

        /// <summary>
        /// Version of the installed patch, filled by GetCurrPatchVer in the constructor before the
        /// first update check compares against it.
        /// </summary>
        private static Version vCurrPatchVer;

        /// <summary>
        /// Written by the background update check and cleared by Check_update_action once the about
        /// window has shown the result.
        /// </summary>
        private Boolean _existUpdate { get; set;}

        /// <summary>
        /// Writes one entry of four lines: a header with the local time and date, the message
        /// indented after a colon, and a dashed separator.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            w.Write("Log Entry : ");
            w.WriteLine($"{DateTime.Now.ToLongTimeString()} {DateTime.Now.ToLongDateString()}");
            w.WriteLine("  :{0}", logMessage);
            w.WriteLine("-------------------------------");
        }

        /// <summary>
        /// Copies every remaining line of the reader to the console until ReadLine returns null at
        /// the end of the stream.
        /// </summary>
        public static void DumpLog(StreamReader r)
        {
            string line;
            while ((line = r.ReadLine()) != null)
            {
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// Builds a log folder under the common application data folder, creating it on first use,
        /// and appends one entry to log.txt there; File.AppendText creates the file when missing,
        /// and the using block closes it after each entry.
        /// </summary>
        public void MyLoggerTxt(string strLog)
        {
            string strLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Melvebex\\Dockworks\\";
            if (Directory.Exists(strLogPath) == false)
            {
                Directory.CreateDirectory(strLogPath);
            }

            using (StreamWriter w = File.AppendText(strLogPath + "log.txt"))
            {
                Log(strLog, w);
            }
        }
        /// <summary>
        /// Lets the base renderer draw each item first. For a disabled item tagged with
        /// TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE, it then paints the image again on top, so the red
        /// or green light keeps its own colours. It is installed through ToolStripManager.Renderer,
        /// so every strip using the manager's renderer gets this behaviour.
        /// </summary>
        private class CutomToolStripMenuRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
            {
                base.OnRenderItemImage(e);
                if (e.Item is ToolStripMenuItem)
                {
                    Rectangle r = e.ImageRectangle;
                    Image image = e.Image;
                    // The Tag test is reference equality with the sentinel object; enabled items
                    // and items with any other Tag keep the base drawing unchanged.
                    if ((r != Rectangle.Empty) && (image != null) &&
                        (e.Item.Tag == TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE) && (!e.Item.Enabled))
                    {
                        // With scaling off, the source rectangle is the top-left region of the
                        // image at the slot's size, so the image is drawn unscaled and cropped;
                        // otherwise it is stretched to fill r.
                        if (e.Item.ImageScaling == ToolStripItemImageScaling.None)
                        {
                            e.Graphics.DrawImage(image, r, new Rectangle(Point.Empty, r.Size), GraphicsUnit.Pixel);
                            return;
                        }
                        e.Graphics.DrawImage(image, r);
                    }
                }
            }
        }

        /// <summary>
        /// Watches the product's key under HKEY_LOCAL_MACHINE. It is created with the window,
        /// started only in MainWindow_Loaded and disposed in MainWindow_Closing.
        /// </summary>
        private RegistryMonitor _registryMonitor = new RegistryMonitor(RegistryHive.LocalMachine, EnvironmentHelper.DockWorksRegistryKeyPath);

        /// <summary>
        /// Two distinct objects used only as identity markers in ToolStripItem.Tag; only the first
        /// changes rendering, and the second marks an item as not forced.
        /// </summary>
        private static readonly object TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE = new object();
        private static readonly object TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE = new object();

        public MainWindow()
        {
            InitializeComponent();

            _dockWorks = new DockWorks();
            _dockWorks.AutoSwitchConfigurationChanged += DockWorks_AutoSwitchConfigurationChanged;
            _dockWorks.MacCloneConfigurationChanged += DockWorks_MacCloneConfigurationChanged;
            _dockWorks.ISDockWorksAskedStop += CloseMyselfByOtherApps;
            _dockWorks.DockingStationInserted += DockWorks_DockingStationInserted;
            _dockWorks.DockingStationRemoved += DockWorks_DockingStationRemoved;
            // Initial copies only; the text and lights for these states are applied in Loaded
            // through the On...ConfigurationChanged calls.
            _autoSwitchEnabled = _dockWorks.IsAutoSwitchEnabled;
            _macCloneEnabled = _dockWorks.IsMacCloneEnabled;

            //: nootiification menu ///////////////////////
            ToolStripManager.Renderer = new CutomToolStripMenuRenderer();

            // Both feature items start with the red light and no text until the configuration is
            // applied.
            _autoSwitchMenuItem = new ToolStripMenuItem();
            _autoSwitchMenuItem.Image = Properties.Resources.RedLight;
            _autoSwitchMenuItem.Click += AutoSwitchMenuItem_Click;

            _macCloneMenuItem = new ToolStripMenuItem();
            _macCloneMenuItem.Image = Properties.Resources.RedLight;
            _macCloneMenuItem.Click += MacCloneMenuItem_Click;

            _exitSeparator = new ToolStripSeparator();
            _exitMenuItem = new ToolStripMenuItem();
            // Menu texts come from WPF application resources; FindResource throws if a key is
            // missing from the loaded dictionaries.
            _exitMenuItem.Text = (string)Application.Current.FindResource("str_EXIT_DOCKWORKS");
            _exitMenuItem.Click += CloseMenuItem_Click;

            // Must run before the immediate update check below, which compares the remote patch
            // version against vCurrPatchVer.
            GetCurrPatchVer();
            if (EnvironmentHelper.CanManualUpgrade)
            {
                // Update check
                DispatcherTimer updateTimer = new DispatcherTimer();
                // Besides the ticks every 12 hours, the direct call below starts one check right
                // away at startup.
                updateTimer.Interval = TimeSpan.FromHours(12);
                updateTimer.Tick += CheckUpdateTimer_Tick;
                updateTimer.Start();
                CheckUpdateTimer_Tick(this, null);
            }

            // Only changes to values of the watched key raise Changed with this filter.
            _registryMonitor.Filter = RegNotifyChangeFilter.LAST_SET;
            _registryMonitor.Changed += RegistryMonitor_Changed;
        }

        /// <summary>
        /// Rereads five registry values and applies them on the dispatcher. The three *ShowMenu
        /// values only control enabling and visibility. The two *Default values are written into
        /// _dockWorks as the actual feature states, so a registry edit replaces whatever was chosen
        /// from the tray. Each value must be a string Boolean.Parse accepts, True or False in any
        /// case; a missing or non-string value throws inside the queued callback.
        /// </summary>
        private void RegistryMonitor_Changed(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                if (!_windowClosing)
                {
                    using (RegistryKey reg = EnvironmentHelper.OpenDockWorksRegistryKey(false))
                    {

                        _autoSwitchShowMenu = Boolean.Parse(reg.GetValue("AutoSwitchShowMenu") as String);
                        _passThroughShowMenu = Boolean.Parse(reg.GetValue("PassThroughShowMenu") as String);
                        _exitShowMenu = Boolean.Parse(reg.GetValue("ExitShowMenu") as String);

                        _autoSwitchMenuItem.Enabled = _hasDockingStationInserted && _autoSwitchShowMenu;
                        _autoSwitchMenuItem.Invalidate();
                        // Mac-clone needs three conditions: a docking station, PassThroughShowMenu
                        // and auto-switch already on. Example: docked, both show flags true,
                        // auto-switch off gives an enabled auto-switch item and a disabled
                        // mac-clone item.
                        _macCloneMenuItem.Enabled = _hasDockingStationInserted && _passThroughShowMenu && _autoSwitchEnabled;
                        _macCloneMenuItem.Invalidate();
                        _exitSeparator.Visible = _exitShowMenu;
                        _exitMenuItem.Visible = _exitShowMenu;

                        _dockWorks.IsAutoSwitchEnabled = Boolean.Parse(reg.GetValue("AutoSwitchDefault") as String);
                        _dockWorks.IsMacCloneEnabled = Boolean.Parse(reg.GetValue("PassThroughDefault") as String);
                    }
                }
            }));
        }

        

        /// <summary>
        /// Uses SourceInitialized because the window's HWND exists from this point;
        /// WindowInteropHelper.Handle is IntPtr.Zero before it.
        /// </summary>
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            _dockWorks.Start(new WindowInteropHelper(this).Handle);


        }

        /// <summary>
        /// Walks the taskbar's window tree: each FindWindowEx searches the previous result's
        /// children for the next class name, and every later step is skipped once a lookup returns
        /// zero. Returns true only when the whole chain Shell_TrayWnd, TrayNotifyWnd, SysPager,
        /// ToolbarWindow32 is found.
        /// </summary>
        private Boolean IsSysTrayReady()
        {
            IntPtr systray = FindWindow("Shell_TrayWnd", null);
            if (systray.ToInt32() != 0)
            {
                systray = FindWindowEx(systray, 0, "TrayNotifyWnd", null);
            }
            if (systray.ToInt32() != 0)
            {
                systray = FindWindowEx(systray, 0, "SysPager", null);
            }
            if (systray.ToInt32() != 0)
            {
                systray = FindWindowEx(systray, 0, "ToolbarWindow32", null);
            }
            if (systray.ToInt32() != 0)
            {
                return true;
            }
            return false;
        }

        
        /// <summary>
        /// Moves the check onto the thread pool so the dispatcher thread never waits on the
        /// network. The timer, startup and the about menu all enter here, and no guard stops two
        /// checks from running at once.
        /// </summary>
        private void CheckUpdateTimer_Tick(object sender, EventArgs e)
        {
            Task.Run(() => Check_update());
            
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {

            // Callbacks from the monitor are posted to the dispatcher, and this handler runs on
            // the dispatcher, so any change noticed now is applied only after Loaded has finished
            // building the menu.
            _registryMonitor.Filter = RegNotifyChangeFilter.LAST_SET;
            _registryMonitor.Start();
            RegistryKey reg;

            _notifyIcon = new NotifyIcon();
            _notifyIcon.ContextMenuStrip = new ContextMenuStrip();

            // Same three values as RegistryMonitor_Changed, read once for the initial menu; a
            // missing value makes Boolean.Parse throw during Loaded.
            using (reg = EnvironmentHelper.OpenDockWorksRegistryKey(false))
            {
                _autoSwitchShowMenu = Boolean.Parse(reg.GetValue("AutoSwitchShowMenu") as String);
                _passThroughShowMenu = Boolean.Parse(reg.GetValue("PassThroughShowMenu") as String);
                _exitShowMenu = Boolean.Parse(reg.GetValue("ExitShowMenu") as String);
            }

            ToolStripMenuItem aboutMenuItem = new ToolStripMenuItem();
            ToolStripSeparator seperator1 = new ToolStripSeparator();

            // The flag reflects only docking events whose dispatcher callbacks have already run;
            // the two branches set the same state as the inserted and removed handlers.
            if (_hasDockingStationInserted)
            {
                _autoSwitchMenuItem.Tag = TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE;
                _autoSwitchMenuItem.Enabled = _autoSwitchShowMenu;
                _macCloneMenuItem.Tag = _autoSwitchEnabled ? TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE : TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _macCloneMenuItem.Enabled = _passThroughShowMenu && _autoSwitchEnabled;
            }
            else
            {
                _autoSwitchMenuItem.Tag = TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _autoSwitchMenuItem.Enabled = false;
                _macCloneMenuItem.Tag = TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _macCloneMenuItem.Enabled = false;
            }

            // Final menu order: auto-switch, mac-clone, separator, about, exit separator, exit.
            _notifyIcon.ContextMenuStrip.Items.Add(_autoSwitchMenuItem);
            _notifyIcon.ContextMenuStrip.Items.Add(_macCloneMenuItem);
            _notifyIcon.ContextMenuStrip.Items.Add(seperator1);

            aboutMenuItem.Text = (string)Application.Current.FindResource("str_ABOUT_DOCKWORKS");
            
            aboutMenuItem.Click += AboutMenuItem_Click;

            _notifyIcon.ContextMenuStrip.Items.Add(aboutMenuItem);

            // Hidden items are still added, so RegistryMonitor_Changed can show them later just by
            // changing Visible.
            if (!_exitShowMenu)
            {
                _exitSeparator.Visible = false;
                _exitMenuItem.Visible = false;
            }
            _notifyIcon.ContextMenuStrip.Items.Add(_exitSeparator);
            _notifyIcon.ContextMenuStrip.Items.Add(_exitMenuItem);
            _notifyIcon.Click += NotifyIcon_Click;

            // Apply configuration
            OnAutoSwitchConfigurationChanged();
            OnMacCloneConfigurationChanged();

            _notifyIcon.Visible = true;
        }

        //: notify
        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            // The default behavior of winform NotifcationIcon is to show the ContextMenuStrip when right-(or left) clicked.
            // But the ObdeDor original behavior is to show the ContextMenuStrip when single left clicked.
            // Here we ignore the right-click but catch the click events and then show the ContextMenuStrip.
            if (((MouseEventArgs)e).Button == MouseButtons.Right)
            {
                Console.WriteLine("icon_Click(): right clicking.. \n");
                return;
            }
            else
            {
                Console.WriteLine("icon_Click() \n");
                // ShowContextMenu is a non-public NotifyIcon method found by reflection, so this
                // depends on that private member existing in the WinForms version in use; the cast
                // above relies on Click passing MouseEventArgs.
                typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_notifyIcon, null);
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Records the quit as UserQuited set to the string True under the key
                // OpenLivingKey returns, creating that key through NewLivingKey when it is absent;
                // any registry failure is swallowed so closing always goes on.
                RegistryKey reg = EnvironmentHelper.OpenLivingKey(true);
                if (reg == null)
                {
                    reg = EnvironmentHelper.NewLivingKey(true);
                }
                reg.SetValue("UserQuited", "True", RegistryValueKind.String);
                reg.Dispose();
            }
            catch
            {
            }
            // Set before the monitor is disposed, so a registry callback still waiting on the
            // dispatcher skips its work.
            _windowClosing = true;
            _registryMonitor.Dispose();
            if (AboutWindow != null)
            {
                AboutWindow.Close();
            }
            // _dockWorks is stopped last, after the registry watching and the about window are
            // gone.
            _dockWorks.Stop();
        }

        /// <summary>
        /// Raised by _dockWorks through ISDockWorksAskedStop; Close is posted to the dispatcher and
        /// takes the same Closing and Closed path as the exit menu item.
        /// </summary>
        private void CloseMyselfByOtherApps(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                Close();
            }));
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Hiding and disposing removes the icon from the notification area; nulling it makes
            // OnAutoSwitchConfigurationChanged skip the icon if an event still arrives.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        private void AutoSwitchMenuItem_Click(object sender, EventArgs e)
        {
            // Writes the inverse of the cached flag. The text, light and cache change only when
            // _dockWorks raises AutoSwitchConfigurationChanged, not here.
            _dockWorks.IsAutoSwitchEnabled = !_autoSwitchEnabled;
        }

        private void MacCloneMenuItem_Click(object sender, EventArgs e)
        {
            // Same toggle pattern for mac-clone; the item's look is updated by
            // OnMacCloneConfigurationChanged.
            _dockWorks.IsMacCloneEnabled = !_macCloneEnabled;
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
        
        
            // The about window is created once and then reused. An update check starts only on
            // that first creation, after AboutWindow is assigned, so Check_update finds the window
            // and fills in its update notice.
            if (AboutWindow == null)
            {
                AboutWindow = new KAboutWindow();
                
                if (EnvironmentHelper.CanManualUpgrade)
                {
                    CheckUpdateTimer_Tick(this, null);
                }
            }

            
            AboutWindow.Show();
        }

        private void CloseMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void DockWorks_AutoSwitchConfigurationChanged(object sender, EventArgs e)
        {
            // _dockWorks may raise this on any thread; the update runs inline when already on the
            // dispatcher thread and is posted otherwise, because the menu items and icon belong to
            // the UI thread.
            if (Dispatcher.CheckAccess())
            {
                OnAutoSwitchConfigurationChanged();
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    OnAutoSwitchConfigurationChanged();
                }));
            }
        }

        private void DockWorks_MacCloneConfigurationChanged(object sender, EventArgs e)
        {
            // Same thread handling as the auto-switch handler, for the mac-clone state.
            if (Dispatcher.CheckAccess())
            {
                OnMacCloneConfigurationChanged();
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
                {
                    OnMacCloneConfigurationChanged();
                }));
            }

        }

        /// <summary>
        /// Refreshes the cache and the auto-switch item, then works out the mac-clone item's
        /// availability again, since that item is only usable while auto-switch is on. The tray
        /// shows the colour icon file when auto-switch is on and the grey one when it is off.
        /// </summary>
        private void OnAutoSwitchConfigurationChanged()
        {
            _autoSwitchEnabled = _dockWorks.IsAutoSwitchEnabled;
            if (_autoSwitchEnabled)
            {
                _autoSwitchMenuItem.Text = (string)Application.Current.FindResource("str_DISABLE_WIFI_AUTOSWITCH");
                _autoSwitchMenuItem.Image = Properties.Resources.GreenLight;
                // When docked, the Tag keeps the mac-clone light coloured even if
                // PassThroughShowMenu leaves the item disabled.
                _macCloneMenuItem.Tag = _hasDockingStationInserted ? TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE : TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _macCloneMenuItem.Enabled = _hasDockingStationInserted && _passThroughShowMenu;
                _macCloneMenuItem.Invalidate();
                if (_notifyIcon != null)
                    using (var strm = Application.GetResourceStream(new Uri("./Images/DockWorks-formal-ico.ico", UriKind.RelativeOrAbsolute)).Stream)
                    {
                        _notifyIcon.Icon = new Icon(strm);
                    }

            }
            else
            {
                _autoSwitchMenuItem.Text = (string)Application.Current.FindResource("str_ENABLE_WIFI_AUTOSWITCH");
                _autoSwitchMenuItem.Image = Properties.Resources.RedLight;
                // Turning auto-switch off always disables mac-clone and removes its colour
                // override whatever the docking state; mac-clone's own setting is left untouched.
                _macCloneMenuItem.Tag = TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _macCloneMenuItem.Enabled = false;
                _macCloneMenuItem.Invalidate();
                if (_notifyIcon != null)
                    using (var strm = Application.GetResourceStream(new Uri("./Images/DockWorks-formal-ico_gray.ico", UriKind.RelativeOrAbsolute)).Stream)
                    {
                        _notifyIcon.Icon = new Icon(strm);
                    }

            }
        }

        private void OnMacCloneConfigurationChanged()
        {
            // Only text and light change here; whether the item is enabled is decided by the
            // auto-switch, docking and registry paths. The text gets the same two-space-and-dash
            // prefix in both states.
            _macCloneEnabled = _dockWorks.IsMacCloneEnabled;
            _macCloneMenuItem.Text = _macCloneEnabled ? "  -" + (string)Application.Current.FindResource("str_DISABLE_MAC_PASSTHROUGH") : "  -" + (string)Application.Current.FindResource("str_ENABLE_MAC_PASSTHROUGH");
            _macCloneMenuItem.Image = _macCloneEnabled ? Properties.Resources.GreenLight : Properties.Resources.RedLight;
        }

        private void DockWorks_DockingStationInserted(object sender, EventArgs e)
        {
            // Always posted, never run inline. When docked, the auto-switch item is enabled per
            // AutoSwitchShowMenu; mac-clone is coloured only while auto-switch is on and enabled
            // only if PassThroughShowMenu also allows it. Both keep coloured lights even when a
            // show flag leaves them disabled.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                _hasDockingStationInserted = true;
                _autoSwitchMenuItem.Tag = TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE;
                _autoSwitchMenuItem.Enabled = _autoSwitchShowMenu;
                _autoSwitchMenuItem.Invalidate();
                _macCloneMenuItem.Tag = _autoSwitchEnabled ? TOOLSTRIP_MENUITEM_FORCE_COLOR_IMAGE : TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _macCloneMenuItem.Enabled = _passThroughShowMenu && _autoSwitchEnabled;
                _macCloneMenuItem.Invalidate();
            }));
        }

        private void DockWorks_DockingStationRemoved(object sender, EventArgs e)
        {
            // Undocking disables both items and removes the colour override, so their lights fall
            // back to the base renderer's disabled drawing; Invalidate repaints them so an open
            // menu shows the change.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                _hasDockingStationInserted = false;
                _autoSwitchMenuItem.Tag = TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _autoSwitchMenuItem.Enabled = false;
                _autoSwitchMenuItem.Invalidate();
                _macCloneMenuItem.Tag = TOOLSTRIP_MENUITEM_NOT_FORCE_COLOR_IMAGE;
                _macCloneMenuItem.Enabled = false;
                _macCloneMenuItem.Invalidate();
            }));
        }
        private void Check_update_action()
        {
            // Called inside Check_update's dispatcher callback after the notice is set; it writes
            // a console trace and clears the flag when an update was found.
            if( this._existUpdate)
            {
                Console.WriteLine("_existUpdate is-true");
                this._existUpdate = false;
            }
        }
        /// <summary>
        /// Runs on a thread pool thread. It fetches the remote versions and, when the about window
        /// exists, updates its notice through a synchronous dispatcher Invoke. If the remote patch
        /// is newer, it extracts the patch and relaunches when extraction succeeds. Network errors
        /// and every other exception end the check with a console line, and a later tick tries
        /// again.
        /// </summary>
        private void Check_update()
        {
            Version remoteVersion=null;

            try
            {
                // The initial true is always overwritten by the out argument before it is read.
                bool needPatch = true;
                _existUpdate = Check_update_core(out remoteVersion, out needPatch);
                if (AboutWindow != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        AboutWindow.NotifyUpdateText.Visibility = (_existUpdate == true) ? Visibility.Visible : Visibility.Collapsed;
                        string strAValiable = (string)Application.Current.FindResource("str_A_NEWER_VERSION_IS_NOW_AVAILABLE_WITH_VERSION");
                        // Any {0} in the resource text receives the remote version, for example
                        // 2.4.0.
                        AboutWindow.NotifyUpdateText.Text = String.Format(strAValiable, remoteVersion);
                        Check_update_action();
                    });
                }
                // check whether to update patch
                if (needPatch == true && UpgradePatch())
                {
                    // This runs on the pool thread, so the relaunch and Environment.Exit happen
                    // from there without passing through Close or the Closing handler.
                    RestartMyself();
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine("ex.Message - Check_update() - System.Net.WebException");
            }
            catch (Exception ex)
            {
                Console.WriteLine("ex.Message - Check_update() -  Exception");
            }
        }

        /// <summary>
        /// Reads a semicolon-separated version file: field 0 is the latest application version, and
        /// when at least three fields exist, field 2 is the latest patch version; field 1 is not
        /// read. The local version comes from the uninstall entry, or from the executing assembly
        /// when none is found. Example: 2.4.0;x;1.7 against installed 2.3.5 and patch 1.2 returns
        /// true with needUpgradePatch true; 2.3.5 alone returns false with needUpgradePatch false.
        /// A malformed field makes the Version constructor throw, and Check_update catches it.
        /// </summary>
        public static bool Check_update_core(out Version remoteVersion, out bool needUpgradePatch)
        {
           
            needUpgradePatch = false;

            WebClient wc = new WebClient();

            string[] v = wc.DownloadString(EnvironmentHelper.MelvebexWorksVersionUri()).Split(new char[] { ';' });

            Version rv = new Version(v[0]);

            Version cv = GetVersionFromUninstallReg();

            //Current application version
            if (cv == null)
            {     
                cv = Assembly.GetExecutingAssembly().GetName().Version;
            }
            remoteVersion = rv;

            if (v.Length > 2)
            {
                // Version compares component by component, so 1.10 counts as newer than 1.9.
                if (new Version(v[2]) > vCurrPatchVer)
                {
                    needUpgradePatch = true;
                }
            }
            
            // check whether to update/patch dockworks 
            if (rv > cv)
            {
                return true;
            }
            return false;
        }
        

        /// <summary>
        /// Scans the uninstall entries under HKEY_LOCAL_MACHINE, using the WOW6432Node branch on a
        /// 64-bit OS. Returns the DisplayVersion of the first subkey whose DisplayName equals the
        /// fixed product name, or null when none matches. A subkey whose DisplayVersion won't
        /// parse, or which throws while being read, is skipped and the search goes on.
        /// </summary>
        public static Version GetVersionFromUninstallReg()
        {
            Version retval = null;
            string ProdName;
            RegistryKey key;

            if (Environment.Is64BitOperatingSystem)
            {
                ProdName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            }
            else
            {
                ProdName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            }

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ProdName);
            using (key)
            {
                foreach (string sk in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(sk))
                    {
                        try
                        {
                            if ("DockWorks" == (string)subkey.GetValue("DisplayName"))
                            {
                                retval = new Version((string)subkey.GetValue("DisplayVersion"));
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            continue;
                        }
                    }
                }
            }

            return retval;
        }
        /// <summary>
        /// Reads the first line of info.txt in the Models folder beside the executable as the
        /// installed patch version. Read errors are written through Debug.w, and read then stays
        /// null so the default below applies.
        /// </summary>
        private static void GetCurrPatchVer()
        {
            string patchPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Models");
            DirectoryInfo di = new DirectoryInfo(patchPath);
            string read = null;
            try
            {
                if (di.Exists)
                {
                    using (StreamReader sr = new StreamReader(di.FullName + "\\info.txt"))
                    {
                        read = sr.ReadLine();
                    }

                }
            }
            catch (Exception ex)
            {
                Debug.w("{0}", ex.ToString());
            }
            // Without the info file, any patch is newer.
            vCurrPatchVer = new Version(read ?? "0.0");
        }
        /// <summary>
        /// Downloads the patch archive to a fixed file name in the temp folder, waits for it, then
        /// extracts its entries into the Models folder beside the executable, overwriting files
        /// already there. Returns true only when extraction finishes without an exception.
        /// </summary>
        public static bool UpgradePatch()
        {
            WebClient wc = new WebClient();
            string tmpFile = Path.GetTempPath() + "\\DockWorksPatch.zip";

            string patchPath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Models");
            DirectoryInfo di = new DirectoryInfo(patchPath);
            try
            {
                wc.DownloadFileAsync(new Uri(EnvironmentHelper.DockWorksPatchUri()), tmpFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Download patch file failed...");
            }

            // Polls every 100 ms and gives up after 100 polls, about 10 seconds; a download still
            // running then returns false and no file is extracted.
            int count = 0;
            while (wc.IsBusy == true)
            {
                Thread.Sleep(100);
                count++;
                if (count == 100)
                {
                    return false;
                }
            }
            // A failed download leaves no archive to read: nothing is patched.
            try
            {
                using (ZipArchive zip2 = ZipFile.Open(tmpFile, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip2.Entries)
                    {
                        // An entry whose path leads out of Models/ is not extracted.
                        string target = Path.GetFullPath(Path.Combine(di.FullName, entry.FullName));
                        // Adding the separator to the folder path stops a sibling such as
                        // ModelsOld from passing the prefix test; case is ignored, as in Windows
                        // paths. Example: an entry named ../x.bin resolves beside Models and is
                        // skipped.
                        if (!target.StartsWith(di.FullName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // An entry with an empty Name is a directory entry, so only its folder is
                        // created.
                        if (entry.Name.Length > 0)
                        {
                            entry.ExtractToFile(target, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Extract patch file failed...");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts ObdeDor.exe from a fixed folder under Program Files (x86) with the /restart
        /// argument and the runas verb, which asks Windows to run it elevated. Process.Start throws
        /// when the launch fails, for example when the elevation prompt is declined; the empty
        /// catch then skips Environment.Exit and this instance keeps running.
        /// </summary>
        public static void RestartMyself()
        {
            var processInfo = new ProcessStartInfo();
            processInfo.UseShellExecute = true;
            processInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Melvebex\\DockWorks";
            processInfo.FileName = "ObdeDor.exe";
            processInfo.Arguments = "/restart";
            processInfo.Verb = "runas";

            // The program ends only once its new instance has started.
            try
            {
                Process.Start(processInfo);
                Environment.Exit(0);
            }
            catch
            {
            }
        }
    }
}
