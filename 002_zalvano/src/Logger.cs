/*
 * Sends debug and warning text alike to Unity's Debug.Log.
 */
namespace zalvano
{
	public class Logger
	{
		public static void MLNLOG_DEBUG(string str)
		{
			UnityEngine.Debug.Log(str);
		}

		public static void MLNLOG_WARNING(string str)
		{
			UnityEngine.Debug.Log(str);
		}
	}
}
