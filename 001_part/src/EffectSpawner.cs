/*
 * Instantiates EffectPrefab at the object's position and rotation when the Update count reaches
 * DelayTime, then every LoopFrame-based interval, for Loop spawns in all. Loop 0 spawns nothing.
 */
using UnityEngine;

[System.Serializable]
public class EffectSpawner : MonoBehaviour {

	public GameObject EffectPrefab;
	public int DelayTime;
	public int Loop = 1;
	public int LoopFrame;
	public int EndFrame;

	GameObject setEffect;

	bool Loop_Setting = false;
	bool Regist = false;
	int repeat;
	bool wait = true;
	int LoopFC;
	int repeatDefault;

	public virtual void Effect_Setting()
	{
		if(LoopFC == DelayTime)
		{
			setEffect = (GameObject)Instantiate(EffectPrefab,transform.position,transform.rotation);
			if(Loop>1)
				Loop_Setting = true;
			// The jump to 2 makes the repeat<Loop+1 limit allow Loop spawns. With Loop 3, repeat
			// reads 2, 3 and 4 after the three spawns, and 4 fails the check.
			repeat+=2;
		}
		if(repeat>1 && Loop_Setting)
		{
			if(!Regist)
			{
				repeatDefault = LoopFC + LoopFrame;
				Regist = true;
			}
			if(LoopFC == repeatDefault)
			{
				setEffect = (GameObject)Instantiate(EffectPrefab,transform.position,transform.rotation);
				Regist = false;
				wait = true;
				repeat++;
				
			}
			
		}
	}
	
	public virtual void LoopFrameCount()
	{
		LoopFC +=1;
	}

	public virtual void Start () {
		if(Loop==0)
			wait = false;
	}
	
	public virtual void Update () {

		if(repeat<Loop+1 && wait)
			Effect_Setting();
		// Only the latest instance held in setEffect is destroyed, and further spawning stops.
		if(EndFrame > 0 && EndFrame == LoopFC)
		{
			Destroy(setEffect);
			wait = false;
		}
		LoopFrameCount();

	}
}
