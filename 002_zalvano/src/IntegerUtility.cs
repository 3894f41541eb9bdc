/*
 * Helpers that keep an integer in minimum..maximum-1 by wrapping or clamping.
 */
namespace zalvano
{
	public class IntegerUtility
	{
		public static int Loop(int num, int diff, int minimum, int maximum)
		{
			int loopi = num + diff;
			if (loopi < minimum)
			{
				// E.g. 1-3 with range 0..10 gives -2, then 10-2=8.
				loopi = minimum - loopi;
				loopi = maximum - loopi;
			}
			else if( loopi >= maximum)
			{
				loopi = loopi - maximum;
				loopi = minimum + loopi;
			}
			return loopi;
		}

		public static int Clamp(int num, int minimum, int maximum)
		{
			if (num < minimum)
			{
				num = minimum;
			}
			if( num >= maximum)
			{
				num = maximum - 1;
			}
			return num;
		}
	}
}
