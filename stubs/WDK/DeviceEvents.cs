// Stand-in for the WDK device library: it plays the devices in memory.
using System;
using System.Collections.Generic;
using System.Threading;

namespace WDK
{
    /// <summary>
    /// Delivers the events of the played devices in order on one background thread, never
    /// inside the call that caused them, as Windows does.
    /// </summary>
    public static class DeviceEvents
    {
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static Thread _thread;
        private static bool _busy;

        internal static void Post(Action action)
        {
            lock (_queue)
            {
                _queue.Enqueue(action);
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "WDK device events" };
                    _thread.Start();
                }
                System.Threading.Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// Blocks until every event posted so far, and every event that they caused, is delivered.
        /// </summary>
        public static void Flush()
        {
            lock (_queue)
            {
                while (_queue.Count > 0 || _busy)
                {
                    System.Threading.Monitor.Wait(_queue);
                }
            }
        }

        private static void Run()
        {
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    _busy = false;
                    System.Threading.Monitor.PulseAll(_queue);
                    while (_queue.Count == 0)
                    {
                        System.Threading.Monitor.Wait(_queue);
                    }
                    action = _queue.Dequeue();
                    _busy = true;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }
    }
}
