using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Keeps the PC from sleeping while any engine runs. Acquire and Release are counted; from the
    /// first Acquire to the last Release the system idle timer is reset every 30 seconds. Where the
    /// system has no SetThreadExecutionState (Mono on Linux) nothing is done.
    /// </summary>
    internal static class SleepManager
    {
        // ES_SYSTEM_REQUIRED without ES_CONTINUOUS only resets the idle timer. Unlike a continuous
        // state it is not tied to the calling thread, so Acquire and Release may run on any thread.
        private const uint EsSystemRequired = 0x00000001;
        private static readonly object Sync = new object();
        private static int _count;
        private static Timer _timer;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        internal static void Acquire()
        {
            lock (Sync)
            {
                _count++;
                if (_count == 1 && Environment.OSVersion.Platform == PlatformID.Win32NT)
                    _timer = new Timer(ResetIdleTimer, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
            }
        }

        internal static void Release()
        {
            lock (Sync)
            {
                if (_count <= 0) return;
                _count--;
                if (_count == 0 && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private static void ResetIdleTimer(object state)
        {
            try
            {
                SetThreadExecutionState(EsSystemRequired);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
