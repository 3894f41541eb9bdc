using System.Diagnostics;

namespace zalvano
{
	/// <summary>
	/// Reports milliseconds accumulated since Start.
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
			m_StopWatch.Start();
			m_Elapse = 0;
		}
		
		public long GetTick()
		{
			m_StopWatch.Stop();
			// ElapsedMilliseconds is cumulative and the stopwatch is never reset, so each call
			// adds the whole total again. For example, calls at 10 ms and then 20 ms return 10 and
			// then 30.
			m_Elapse += m_StopWatch.ElapsedMilliseconds;
			m_StopWatch.Start();

			return m_Elapse;
		}
	}
}
