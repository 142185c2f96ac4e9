/*
 * Times intervals with the Windows performance counter: Start stores the counter, Stop or
 * ReadElapseTime stores the end value, and the duration members divide the tick difference by the
 * counter frequency read at construction or Reset.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
namespace cytaVel
{
	public class HiPerfTimer
	{
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(
			out long lpPerformanceCount);

		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(
			out long lpFrequency);

		/// <summary>
		/// Raw counter ticks; the duration members read whatever was last stored in them.
		/// </summary>
		private long startTime, stopTime;
		private long freq;

		// Constructor
		public HiPerfTimer()
		{
			startTime = 0;
			stopTime  = 0;

			// freq is ticks per second and the divisor in every duration; if it cannot be read,
			// construction fails with Win32Exception.
			if (QueryPerformanceFrequency(out freq) == false)
			{
				// high-performance counter not supported
				throw new Win32Exception();
			}
		}

        public void Reset()
        {
            startTime = 0;
            stopTime = 0;

            if (QueryPerformanceFrequency(out freq) == false)
            {
                // high-performance counter not supported
                throw new Win32Exception();
            }
        }
        
		// Start the timer
		public void Start()
		{
			// lets do the waiting threads there work
			Thread.Sleep(0);

			QueryPerformanceCounter(out startTime);
		}

		// Stop the timer
		public void Stop()
		{
			QueryPerformanceCounter(out stopTime);
		}

        /// <summary>
        /// Also overwrites stopTime, so later Duration reads reflect this call; 3,000 ticks at
        /// 1,000,000 per second gives 3 ms.
        /// </summary>
        public double ReadElapseTime()
        {
            QueryPerformanceCounter(out stopTime);

            return (1000.0 * (double)(stopTime - startTime) / (double)freq);
        }
        
		// Returns the duration of the timer (in seconds)
		public double Duration
		{
			get
			{
				// Before Start both values are 0, so this returns 0.
				return (double)(stopTime - startTime) / (double) freq;
			}
		}

        public double DurationInMilliseconds
        {
            get
            {
                return (1000.0 * (double)(stopTime - startTime) / (double)freq);
            }
        }
	}
}
