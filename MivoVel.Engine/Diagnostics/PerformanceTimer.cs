/*
 * Stopwatch built on DateTime.Now ticks, which are 100-nanosecond units. Start records the start
 * point and Stop freezes the end point. Ticks reports elapsed time, live while the timer runs and
 * frozen after Stop, and the unit properties derive from it by integer division.
 */
using System;

namespace MivoVel.Engine.Diagnostics
{
    public class PerformanceTimer
    {
        long _ticks = 0;
        long _stopTicks = 0;
	    bool _running = false;
		
        public PerformanceTimer()
        {
        }

        public void Start()
        {
            _running = true;
            _ticks = _stopTicks = System.DateTime.Now.Ticks;
        }

        public void Stop()
        {
            _running = false;
            _stopTicks = System.DateTime.Now.Ticks;
        }

        public bool Running
        {
            get
            {
                return _running;
            }
        }

        /// <summary>
        /// Before any Start both marks are 0, so every property reads 0.
        /// </summary>
        public long Ticks
        {
            get
            {
                if (_running)
                {
                    return System.DateTime.Now.Ticks - _ticks;
                }
                else
                {
                    return _stopTicks - _ticks;
                }
            }
        }

        public long Milliseconds
        {
            get
            {
                // There are 10,000 ticks per millisecond. For example, 25,000,000 ticks gives 2500
                // ms, and Seconds then truncates that to 2.
                return Ticks / 10000;
            }
        }

        public long Seconds
        {
            get
            {
                return Ticks / 10000 / 1000;
            }
        }

        public long Minutes
        {
            get
            {
                return Ticks / 10000 / 1000 / 60;
            }
        }
    }
}
