/*
 * Checks IntegerUtility's wrap and clamp, LightTimer's stamps, with Dummy for an out-of-range
 * index, and MilliSecTimer counting from its latest Start.
 */
using System.Diagnostics;
using System.Threading;
using zalvano;
using Xunit;

public class HelperTests
{
	[Fact]
	public void IntegerUtilityWrapsAndClamps()
	{
		// 9 + 3 = 12 wraps to 2 and 0 - 1 wraps to 9, within 0 to 10; Clamp takes 10 to 9, so the
		// upper bound is excluded.
		Assert.Equal(2, IntegerUtility.Loop(9, 3, 0, 10));
		Assert.Equal(9, IntegerUtility.Loop(0, -1, 0, 10));
		Assert.Equal(5, IntegerUtility.Loop(4, 1, 0, 10));
		Assert.Equal(9, IntegerUtility.Clamp(10, 0, 10));
		Assert.Equal(0, IntegerUtility.Clamp(-1, 0, 10));
	}

	[Fact]
	public void LightTimerStartsAtZeroAndGivesTheDummyOutOfRange()
	{
		LightTimer timer = new LightTimer();
		Assert.Equal(0.0, timer.Start("start"));
		Thread.Sleep(5);
		Assert.True(timer.Count("later") > 0.0);
		Assert.Equal("start", timer.GetStamp(0).m_Caption);
		Assert.Equal("Dummy", timer.GetStamp(2).m_Caption);
		Assert.Equal("Dummy", timer.GetStamp(-1).m_Caption);
	}

	[Fact]
	public void MilliSecTimerCountsFromTheLastStart()
	{
		MilliSecTimer timer = new MilliSecTimer();
		Stopwatch outside = Stopwatch.StartNew();
		timer.Start();
		Thread.Sleep(30);
		long first = timer.GetTick();
		Thread.Sleep(30);
		long second = timer.GetTick();
		long bound = outside.ElapsedMilliseconds;
		Assert.True(first > 0);
		// outside starts before timer.Start, so its reading bounds each tick from above.
		Assert.InRange(second, first, bound);

		outside.Restart();
		timer.Start();
		long restarted = timer.GetTick();
		Assert.InRange(restarted, 0, outside.ElapsedMilliseconds);
	}
}
