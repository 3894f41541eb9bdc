/*
 * Runs MonoBehaviour scripts frame by frame in-process and checks what they did from the lines the
 * engine writes to Console. Run redirects standard output, invokes Start and then Update once per
 * frame through reflection, advances Time.frameCount itself, and restores the writer even when a
 * script throws. FramesOf keeps the report lines that contain a text and parses a frame number
 * from each. Because Console.Out is shared by the whole process, parallel test runs are turned
 * off.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The tests read what the engine stand-in reports on standard output, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UnityScriptTests
{
	// Calls Start once and Update once a frame, as the host does; returns the engine's reports.
	static string[] Run(int frames, MonoBehaviour script)
	{
		var output = new StringWriter();
		TextWriter original = Console.Out;
		Console.SetOut(output);
		try
		{
			Time.frameCount = 0;
			script.GetType().GetMethod("Start").Invoke(script, null);
			// frameCount is set before each Update, so a script sees 0 through frames − 1.
			for (; Time.frameCount < frames; Time.frameCount++)
				script.GetType().GetMethod("Update").Invoke(script, null);
		}
		finally
		{
			Console.SetOut(original);
		}
		// RemoveEmptyEntries drops the empty piece after the final newline.
		return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
	}

	static int[] FramesOf(string[] reports, string what)
	{
		// Splitting on both space and colon, the piece at index 1 must be the frame number.
		return reports.Where(r => r.Contains(what)).Select(r => int.Parse(r.Split(' ', ':')[1])).ToArray();
	}

	[Fact]
	public void AnimationDelayPlayerPlaysOnTheLoopScheduleUntilLoopPlays()
	{
		var go = new GameObject("Attacker");
		go.AddComponent<Animator>();
		var player = go.AddComponent<AnimationDelayPlayer>();
		player.AnimationPrefabName = "Attack";
		player.DelayTime = 10;
		player.LoopFrame = 20;
		player.Loop = 3;

		string[] reports = Run(150, player);

		// The first play is at delay 10, then 30 and 51; after three plays, none follow within 150
		// frames.
		Assert.Equal(new[] { 10, 30, 51 }, FramesOf(reports, "Animator.Play(\"Attack\", -1, 0)"));
	}

	[Fact]
	public void AnimationSettingSetsSpeedAndOverridesEveryPairAtDelayAndLoop()
	{
		Resources.Add("Model/Animations/Dance", new AnimationClip { name = "Dance", length = 2.5f });
		var go = new GameObject("Dancer");
		var animator = go.AddComponent<Animator>();
		var controller = new AnimatorOverrideController(new AnimationClip { name = "Idle" }, new AnimationClip { name = "Walk" });
		animator.runtimeAnimatorController = controller;
		var setting = go.AddComponent<Animation_Setting_ver2>();
		setting.AnimationPrefab = "Dance";
		setting.DelayTime = 5;
		setting.LoopFrame = 30;
		setting.Loop = 2;
		setting.Speed = 1.5f;

		string[] reports = Run(100, setting);

		Assert.Equal(75, setting.Anim_Length);
		Assert.Equal(new[] { 5 }, FramesOf(reports, "Animator.speed = 1.5"));
		// Every override pair is replaced at delay frame 5 and again at 5 + 30 = 35, and with Loop
		// 2 no more follow within 100 frames.
		Assert.Equal(new[] { 5, 35 }, FramesOf(reports, "override Idle -> Dance"));
		Assert.Equal(new[] { 5, 35 }, FramesOf(reports, "override Walk -> Dance"));
		Assert.All(controller.clips, pair => Assert.Equal("Dance", pair.overrideClip.name));
	}

	static EffectSpawner Spawner(int loop)
	{
		var go = new GameObject("Spawner");
		go.transform.position = new Vector3(1f, 2f, 3f);
		var spawner = go.AddComponent<EffectSpawner>();
		spawner.EffectPrefab = new GameObject("Spark");
		spawner.DelayTime = 3;
		spawner.LoopFrame = 10;
		spawner.Loop = loop;
		spawner.EndFrame = 40;
		return spawner;
	}

	[Fact]
	public void EffectSpawnerSpawnsOnScheduleAndDestroysTheLatestAtEndFrame()
	{
		string[] reports = Run(80, Spawner(3));

		// Spawns are at 3, 13 and 24, at the spawner's position, and one Destroy comes at EndFrame
		// 40: four reports in all.
		Assert.Equal(new[] { 3, 13, 24 }, FramesOf(reports, "Instantiate Spark -> Spark(Clone) at (1.00, 2.00, 3.00)"));
		Assert.Equal(new[] { 40 }, FramesOf(reports, "Destroy Spark(Clone)"));
		Assert.Equal(4, reports.Length);

		// Loop 0 spawns nothing.
		Assert.Empty(FramesOf(Run(80, Spawner(0)), "Instantiate"));
	}
}
