/*
 * Wraps a Stopwatch that Start restarts from zero.
 */
using System.Diagnostics;

namespace zalvano
{
	/// <summary>
	/// Reports the milliseconds since the last Start.
	/// </summary>
	public class MilliSecTimer
	{
		private long m_Elapse;
		private Stopwatch m_StopWatch;
		
		public MilliSecTimer()
		{
			m_StopWatch = new Stopwatch();
			m_Elapse = 0;
		}
		
		public void Start ()
		{
			m_StopWatch.Restart();
			m_Elapse = 0;
		}
		
		public long GetTick()
		{
			// Stop and Start keep the running total, so repeated calls return growing counts since
			// Start.
			m_StopWatch.Stop();
			m_Elapse = m_StopWatch.ElapsedMilliseconds;
			m_StopWatch.Start();

			return m_Elapse;
		}
	}
}
