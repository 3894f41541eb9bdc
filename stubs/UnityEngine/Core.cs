// Stand-in for the Unity engine's core services (the host's part, not rebuilt here): Debug.Log to
// standard output, Resources holding the assets the host adds at their paths, the frame counter the
// host advances, Vector3 and Quaternion.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}
	}

	public static class Time
	{
		public static int frameCount { get; set; }
	}

	internal static class Engine
	{
		internal static void Report(string what)
		{
			Debug.Log("frame " + Time.frameCount + ": " + what);
		}
	}

	public static class Resources
	{
		private static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

		// The host's stand-in for an imported asset under a Resources folder.
		public static void Add(string path, Object asset)
		{
			s_Assets[path] = asset;
		}

		public static Object Load(string path, Type systemTypeInstance)
		{
			Object asset;
			if (s_Assets.TryGetValue(path, out asset) && systemTypeInstance.IsInstanceOfType(asset))
				return asset;
			return null;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
		}
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
	}
}
