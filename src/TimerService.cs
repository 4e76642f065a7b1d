/*
 * Raises the Windows multimedia timer resolution to 1 ms when the type is first used, so the
 * Thread.Sleep calls in Wait can wake close to the requested time.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Tordevex.Sounds
{
    public class TimerService
    {
        internal const string WINMM = "winmm.dll";

        private const uint RESOLUTION = 1;

        [DllImport(WINMM)]internal static extern uint timeBeginPeriod(uint period);
        
        [DllImport(WINMM)]internal static extern uint timeEndPeriod(uint period);

        static TimerService()
        {
            timeBeginPeriod(RESOLUTION);
        }            

        ~TimerService()
        {
            // Each finalized instance ends a period request with the same 1 ms resolution.
            timeEndPeriod(RESOLUTION);
        }

        public static void Wait(Int32 milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public static void Wait(TimeSpan span)
        {
            Thread.Sleep(span);
        }
    }
}
