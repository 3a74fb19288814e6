/*
 * Measures the time between the two most recent Point calls using the Stopwatch timestamp counter.
 * The constructor records the first point, and Point then writes alternately into two slots.
 * GetMSec takes the absolute difference of the two slots, so it reflects the last pair whatever
 * their order.
 */
using System;
using System.Runtime.InteropServices;

namespace Soldebex.GT
{
    /// <summary>
    /// Performance counter class
    /// </summary>
	public class PerfCounter
	{
        private bool m_Init;
        private long[] m_Points;
        private long m_Freq;
        private int m_Current;
        
        // Stopwatch reads the same high-resolution counter as Kernel32's QueryPerformanceCounter,
        // and also where Kernel32 is not there (Mono).
        private static bool QueryPerformanceCounter(out long lpPerformanceCount)
        {
            lpPerformanceCount = System.Diagnostics.Stopwatch.GetTimestamp();
            return true;
        }

        private static bool QueryPerformanceFrequency(out long lpFrequency)
        {
            lpFrequency = System.Diagnostics.Stopwatch.Frequency;
            return System.Diagnostics.Stopwatch.IsHighResolution;
        }

        public PerfCounter()
		{
            m_Points = new long[2];
            m_Freq = 1000000;

            // When Stopwatch is not high-resolution, m_Init is false: Point records nothing and
            // GetMSec returns 0.
            m_Init = QueryPerformanceFrequency(out m_Freq);
            m_Current = 0;
            Point();
		}

        public void Point()
        {
            if (!m_Init)
                return;
            QueryPerformanceCounter(out m_Points[m_Current]);
            m_Current = (m_Current + 1) % 2;
        }

        public double GetMSec()
        {
            if (!m_Init)
                return 0;

            double val = Convert.ToDouble(m_Points[1]) - Convert.ToDouble(m_Points[0]);
            // Ticks divided by ticks per second, times 1000: 5000 ticks at 1000000 per second
            // gives 5 ms.
            return 1000.0 * Math.Abs(val) / Convert.ToDouble(m_Freq); 
        }
	}
}
