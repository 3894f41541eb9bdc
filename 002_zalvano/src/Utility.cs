/*
 * Static helpers: log wrappers that pass the message to Unity's Debug.Log, hex formatting, a
 * shared LightTimer, and clock readings counted from the tick value in m_BaseTicks.
 */
using System;
using UnityEngine;

namespace zalvano
{
	public class Utility
	{
		public static void DNALOG_DNA_DEBUG_RT(string str, params object[] param)
		{
			// Only str reaches the log; param is not formatted in.
			Debug.Log(str);
		}
		
		public static void DNALOG_DNA_NOTICE_RT(string str, params object[] param)
		{
			Debug.Log(str);
		}
		
		public static void DNALOG_DNA_WARNING_RT(string str, params object[] param)
		{
			Debug.Log(str);
		}
		
		public static void ZALVANO_TRACE_LOG(string str, params object[] param)
		{
			Debug.Log(str);
		}
		
		public static void THREAD_SAFE_LOCK(int mtx)
		{
		}
		
		public static void THREAD_SAFE_UNLOCK(int mtx)
		{
		}
		
		public static void THREAD_SAFE_CANCELABLE_LOCK(int mtx)
		{
		}
		
		public static void THREAD_SAFE_CANCELABLE_UNLOCK()
		{
		}
		
		public static void THREAD_SAFE_RWLOCK_LOCK_WRITE(int mtx)
		{
		}
		
		public static void THREAD_SAFE_RWLOCK_UNLOCK(int mtx)
		{
		}
		
		public static void THREAD_SAFE_RWLOCK_LOCK_READ(int mtx)
		{
		}
		
		public static string ByteToHex(ref byte[] bt)
		{
			string hexString = "";
			for (int i = 0; i < bt.Length; i++)
			{
				// Two uppercase digits per byte, e.g. {0x0A, 0xFF} gives "0AFF"; an empty array
				// gives an empty string.
				hexString += string.Format("{0:X2}", bt[i]);
			}
			return hexString;
		}
		
		public static string ToHex(uint value)
		{
			// Lowercase without padding, e.g. 255 gives "ff".
			return value.ToString("x");
		}
		
		public static string ToHex(ulong value)
		{
			return value.ToString("x");
		}
		
		protected static long m_BaseTicks = new DateTime(1970,1,1).Ticks;
		private static LightTimer m_LibraryTimer = null;
		
		// 開発支援用　計測ユーティリティ
		public static LightTimer LibraryTimer
		{
			get 
			{ 
				// Created on first access and shared by every later caller.
				if (null == m_LibraryTimer)
				{
					m_LibraryTimer = new LightTimer();
				}
				return m_LibraryTimer; 
			}
		}
		
		public static ulong GetNanoSecond()
		{
			// DateTime ticks are 100-nanosecond units read from the local clock, minus
			// m_BaseTicks.
			return (ulong)(DateTime.Now.Ticks - m_BaseTicks);			
		}
		
		// マイクロ秒
		public static ulong GetMicroSecond()
		{
			// Ten ticks per microsecond, e.g. 25,000,000 ticks gives 2,500,000, and GetSecond then
			// gives 2.
			return GetNanoSecond()/10ul;		
		}
		
		// 秒
		public static ulong GetSecond()
		{
			return GetMicroSecond()/(1000*1000);		
		}
	}
}
