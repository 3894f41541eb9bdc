// Stand-in for the Unity engine's animation types (the host's part, not rebuilt here): it keeps what
// the scripts set and reports each Play, speed change and clip-pair override through Debug.Log.
namespace UnityEngine
{
	public class AnimationClip : Object
	{
		/// <summary>
		/// Settable here, unlike Unity, where AnimationClip.length is read-only.
		/// </summary>
		public float length { get; set; }
	}

	public class AnimationClipPair
	{
		public AnimationClip originalClip;
		public AnimationClip overrideClip;
	}

	public class RuntimeAnimatorController : Object
	{
	}

	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		private AnimationClipPair[] m_Clips;

		/// <summary>
		/// Unlike Unity's, which takes a RuntimeAnimatorController, this takes the original clips,
		/// each starting with no override.
		/// </summary>
		public AnimatorOverrideController(params AnimationClip[] originalClips)
		{
			m_Clips = new AnimationClipPair[originalClips.Length];
			for (int i = 0; i < originalClips.Length; i++)
				m_Clips[i] = new AnimationClipPair { originalClip = originalClips[i] };
		}

		public AnimationClipPair[] clips
		{
			get { return m_Clips; }
			set
			{
				m_Clips = value;
				foreach (AnimationClipPair pair in value)
					Engine.Report("override " + Name(pair.originalClip) + " -> " + Name(pair.overrideClip));
			}
		}

		private static string Name(Object obj)
		{
			return obj == null ? "null" : obj.name;
		}
	}

	public class Animator : Behaviour
	{
		private float m_Speed = 1.0f;

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		public float speed
		{
			get { return m_Speed; }
			set
			{
				m_Speed = value;
				Engine.Report(name + " Animator.speed = " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
		}

		public void Play(string stateName, int layer, float normalizedTime)
		{
			Engine.Report(name + " Animator.Play(\"" + stateName + "\", " + layer + ", " +
				normalizedTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
		}
	}
}
