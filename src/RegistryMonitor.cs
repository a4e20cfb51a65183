using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace ObdeDor
{
    /// <summary>
    /// What RegNotifyChangeKeyValue reports.
    /// </summary>
    [Flags]
    public enum RegNotifyChangeFilter
    {
        NAME = 1,
        ATTRIBUTES = 2,
        LAST_SET = 4,
        SECURITY = 8,
    }

    /// <summary>
    /// Raises Changed, on a background thread, each time the key (or a key below it) changes.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private const int KEY_NOTIFY = 0x0010;
        private const int KEY_QUERY_VALUE = 0x0001;
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, RegNotifyChangeFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        private readonly string _subKey;
        private readonly ManualResetEvent _terminate = new ManualResetEvent(false);
        private Thread _thread;

        public event EventHandler Changed;

        public RegNotifyChangeFilter Filter { get; set; } = RegNotifyChangeFilter.LAST_SET;

        public RegistryMonitor(RegistryHive hive, string subKey)
        {
            if (hive != RegistryHive.LocalMachine)
            {
                throw new ArgumentException("Only HKEY_LOCAL_MACHINE is watched.", "hive");
            }
            _subKey = subKey;
        }

        public void Start()
        {
            if (_thread != null)
            {
                return;
            }
            _terminate.Reset();
            _thread = new Thread(Watch) { IsBackground = true, Name = "RegistryMonitor" };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_thread != null)
            {
                _terminate.Set();
                _thread.Join();
                _thread = null;
            }
        }

        private void Watch()
        {
            IntPtr key;
            int result = RegOpenKeyEx(HKEY_LOCAL_MACHINE, _subKey, 0, KEY_NOTIFY | KEY_QUERY_VALUE, out key);
            if (result != 0)
            {
                Debug.w("RegistryMonitor: {0}", new Win32Exception(result).Message);
                return;
            }

            try
            {
                using (var changed = new AutoResetEvent(false))
                {
                    var waitHandles = new WaitHandle[] { changed, _terminate };
                    while (true)
                    {
                        result = RegNotifyChangeKeyValue(key, true, Filter, changed.SafeWaitHandle.DangerousGetHandle(), true);
                        if (result != 0)
                        {
                            Debug.w("RegistryMonitor: {0}", new Win32Exception(result).Message);
                            return;
                        }
                        if (WaitHandle.WaitAny(waitHandles) == 1)
                        {
                            return;
                        }
                        Changed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            finally
            {
                RegCloseKey(key);
            }
        }
    }
}
