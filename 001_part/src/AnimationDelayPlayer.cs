/*
 * Counts Update calls in LoopFC and plays the Animator state named AnimationPrefabName from its
 * start when the count reaches DelayTime. It then replays the state at LoopFrame-based intervals
 * until Loop plays have happened.
 */
using UnityEngine;

[System.Serializable]
public class AnimationDelayPlayer : MonoBehaviour {

	public string AnimationPrefabName;
	public int DelayTime;
	public int Loop;
	public int LoopFrame;

	Animator enemyAnimator;

	bool Loop_Setting;
	bool On;
	bool Regist;
	int repeatDefault;
	int repeat;
	bool wait;
	int LoopFC;


	public AnimationDelayPlayer(){
		Loop = 1;
		wait = true;
	}

	public virtual void Animation_Setting()
	{
		// Example with DelayTime 10, LoopFrame 20 and Loop 3: plays happen at counts 10, 30 and
		// 51. After each replay the next target is set on the following call, so later gaps are
		// LoopFrame plus one.
		if(LoopFC == DelayTime)
		{
			enemyAnimator.Play(AnimationPrefabName, -1, 0);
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
				enemyAnimator.Play(AnimationPrefabName, -1, 0);
				Regist = false;
				wait = true;
				repeat = repeat+1;
				
			}
			
		}
	}

	public virtual void LoopFrameCount()
	{
		LoopFC++;
	}

	public virtual void Start () {
		enemyAnimator = GetComponent<Animator>();
	}

	public virtual void Update () {

		if(repeat<Loop && wait)
			Animation_Setting();
		LoopFrameCount();

	}
}
