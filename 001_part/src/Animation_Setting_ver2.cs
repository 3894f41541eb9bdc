/*
 * Times animation with the same frame counter, but instead of playing a state it points every clip
 * of the object's AnimatorOverrideController at one loaded from Resources under Model/Animations/
 * plus AnimationPrefab. The first swap happens at count DelayTime, which also sets the Animator
 * speed. Later swaps follow every LoopFrame counts until Loop swaps are done. Start also reads the
 * same clip to fill Anim_Length in frames.
 */
using UnityEngine;

[System.Serializable]
public class Animation_Setting_ver2 : MonoBehaviour {
	
	public string AnimationPrefab;
	public int DelayTime;
	public int Loop;
	public int LoopFrame;
	public float Speed;
	public int Anim_Length;
	
	Animator enemyAnimator;
	
	bool Loop_Setting;
	bool On;
	bool Regist;
	int repeat;
	bool wait;
	int LoopFC;
	int repeatDefault;

	AnimatorOverrideController runtimeAnimController;
	AnimationClipPair[] originalPairs;
	AnimationClipPair[] clipPairs;
	AnimationClip newClip;

	string clipPath;
	bool change = false;
	
	public Animation_Setting_ver2(){
		Loop = 1;
		Speed = 1.0f;
		wait = true;
	}

	public virtual void Anim_Clip_Chanege()
	{
		enemyAnimator = GetComponent<Animator>();
		// The cast throws if the Animator's controller is not an AnimatorOverrideController.
		runtimeAnimController = (AnimatorOverrideController)enemyAnimator.runtimeAnimatorController;
		originalPairs = runtimeAnimController.clips;
		if (change == false) {
			foreach (AnimationClipPair originalPair in originalPairs) {
				clipPath = "Model/Animations/" + AnimationPrefab;
				newClip = Resources.Load (clipPath, typeof(AnimationClip)) as AnimationClip;
				originalPair.overrideClip = newClip;
			}
			// Writing the array back through clips applies the overrides. change then blocks
			// further swaps until Animation_Setting clears it at a repeat.
			runtimeAnimController.clips = originalPairs;
			change = true;
		}
	}

	public virtual void Animation_Setting()
	{
		if(LoopFC == DelayTime)
		{
			enemyAnimator.speed = Speed;
			Anim_Clip_Chanege();
			On = true;
			if(Loop>0)
				Loop_Setting = true;
			repeat++;
		}
		if(Loop_Setting)
		{
			if(!Regist)
			{
				repeatDefault = LoopFC + LoopFrame;
				Regist = true;
			}
			if(LoopFC == repeatDefault)
			{
				// Without clearing change here, Anim_Clip_Chanege would skip the reapply.
				change = false;
				Anim_Clip_Chanege();
				Regist = false;
				wait = true;
				repeat++;
				
			}
			
		}
	}
	
	public virtual void LoopFrameCount()
	{
		LoopFC++;
	}

	public virtual void AnimLength()
	{
		clipPath = "Model/Animations/" + AnimationPrefab;
		newClip = Resources.Load (clipPath, typeof(AnimationClip)) as AnimationClip;
		// Converts seconds to frames at 30 per second, truncating, so a 2.5 s clip gives 75. A
		// failed load leaves newClip null, and this line then throws.
		Anim_Length = (int)(newClip.length * 30);
	}

	public virtual void Start () {
		enemyAnimator = GetComponent<Animator>();
		AnimLength ();
	}
	
	public virtual void Update () {
		
		if(repeat<Loop && wait)
			Animation_Setting();
		LoopFrameCount();
		
	}
}
