/*
 * Records labelled time stamps, in seconds since Start, into a list for later lookup or a text
 * dump. Start clears the list and zeroes the Stopwatch, so its own stamp is 0; each later Count
 * adds the cumulative time.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace zalvano
{
	public class LightTimer
	{
		public class RegistStamp
		{
			public double m_Time;
			public double m_AverageTime;
			public string m_Caption;
		}
		
		private int m_Counter;
		private List<RegistStamp> m_RegistList;
		/// <summary>
		/// Returned by GetStamp for any index outside the recorded range, so callers never get
		/// null.
		/// </summary>
		private RegistStamp mDummyStamp;
		private Stopwatch m_StopWatch;
		
		//*******************
		// function
		//*******************
		// initialize
		public LightTimer()
		{
			m_StopWatch = new Stopwatch();
			m_RegistList = new List<RegistStamp>();
			mDummyStamp = new RegistStamp();
			mDummyStamp.m_AverageTime = mDummyStamp.m_Time = 0.0;
			mDummyStamp.m_Caption = "Dummy";
			m_Counter = 0;
		}
		
		// initialize and start
		public double Start (string regStr)
		{
			m_RegistList.Clear();
			m_Counter = 0;
			m_StopWatch.Reset();

			return Count(regStr);
		}
		
		// regist with current timing
		public double Count (string regStr)
		{
			// The watch is stopped while the stamp is recorded so the bookkeeping is not counted
			// in later stamps.
			m_StopWatch.Stop();
			double data = Regist(regStr);
			m_StopWatch.Start();

			return data;
		}
		
		public string DumpString()
		{
			String dumpString = "";
			for(int i=0;i<m_Counter;i++)
			{
				dumpString += "["+m_RegistList[i].m_Caption+"] : ";
				dumpString += m_RegistList[i].m_Time.ToString()+"\n";
			}

			return dumpString;
		}
		
		public RegistStamp GetStamp(int assign)
		{
			if(0 <= assign && assign < m_Counter)
			{
				return m_RegistList[assign];
			}
			return mDummyStamp;
		}
		
		double Regist (string regStr)
		{
			RegistStamp newStamp = new RegistStamp();
			
			// Ticks divided by ticks per second gives seconds.
			double ts = (m_StopWatch.ElapsedTicks/(double)Stopwatch.Frequency);
			newStamp.m_Time = ts;
			newStamp.m_Caption = regStr;
			
			m_RegistList.Add(newStamp);
			m_Counter ++;
			
			return ts;
		}
	}
}
