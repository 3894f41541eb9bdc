// Does the engine's part for the three MonoBehaviours, and no more: builds their GameObjects, sets
// their fields as the Inspector would, calls Start once and then Update once a frame.
using UnityEngine;

class Program
{
	const int FRAMES = 80;

	static void Main()
	{
		// AnimationDelayPlayer
		var attacker = new GameObject("Attacker");
		attacker.AddComponent<Animator>();
		var delayPlayer = attacker.AddComponent<AnimationDelayPlayer>();
		delayPlayer.AnimationPrefabName = "Attack";
		delayPlayer.DelayTime = 10;
		delayPlayer.LoopFrame = 20;
		delayPlayer.Loop = 3;

		// Animation_Setting_ver2, with a 2.5 s clip imported under Resources/Model/Animations
		Resources.Add("Model/Animations/Dance", new AnimationClip { name = "Dance", length = 2.5f });
		var dancer = new GameObject("Dancer");
		dancer.AddComponent<Animator>().runtimeAnimatorController = new AnimatorOverrideController(
			new AnimationClip { name = "Idle", length = 1f }, new AnimationClip { name = "Walk", length = 1f });
		var setting = dancer.AddComponent<Animation_Setting_ver2>();
		setting.AnimationPrefab = "Dance";
		setting.DelayTime = 5;
		setting.LoopFrame = 30;
		setting.Loop = 2;
		setting.Speed = 1.5f;

		// EffectSpawner
		var spawnerObject = new GameObject("Spawner");
		spawnerObject.transform.position = new Vector3(1f, 2f, 3f);
		var spawner = spawnerObject.AddComponent<EffectSpawner>();
		spawner.EffectPrefab = new GameObject("Spark");
		spawner.DelayTime = 3;
		spawner.LoopFrame = 10;
		spawner.Loop = 3;
		spawner.EndFrame = 40;

		MonoBehaviour[] scripts = { delayPlayer, setting, spawner };
		foreach (var script in scripts)
			Send(script, "Start");
		Debug.Log("Animation_Setting_ver2.Anim_Length = " + setting.Anim_Length);

		for (Time.frameCount = 0; Time.frameCount < FRAMES; Time.frameCount++)
			foreach (var script in scripts)
				Send(script, "Update");
	}

	// The engine calls a script's Start and Update by name.
	static void Send(MonoBehaviour script, string message)
	{
		script.GetType().GetMethod(message).Invoke(script, null);
	}
}
