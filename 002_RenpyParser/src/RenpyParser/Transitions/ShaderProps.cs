/*
 * Caches integer IDs for the shader properties used by transition materials, so materials can be
 * set by ID rather than by name. Init must run once before any property is read; until then every
 * ID is 0.
 */
using UnityEngine;

namespace RenPyParser.Transitions
{
	public static class ShaderProps
	{
		public static int FromTex { get; private set; }
		public static int ToTex { get; private set; }
		public static int AlphaTex { get; private set; }
		public static int UvScale { get; private set; }
		public static int Alpha { get; private set; }
		public static int Ramplen { get; private set; }
		public static int T { get; private set; }
		public static int AnimatedMaskColor { get; private set; }
		public static int AnimatedMaskInvert { get; private set; }
		public static int UvTransform { get; private set; }
		
		
		/// <summary>
		/// Each string must match the property name declared in the shaders; PropertyToID returns
		/// the same ID for the same name for the rest of the session.
		/// </summary>
		public static void Init()
		{
			FromTex = Shader.PropertyToID("_FromTex");
			ToTex = Shader.PropertyToID("_ToTex");
			AlphaTex = Shader.PropertyToID("_AlphaTex");
			UvScale = Shader.PropertyToID("_UVScale");
			Ramplen = Shader.PropertyToID("_Ramplen");
			Alpha = Shader.PropertyToID("_Alpha");
			T = Shader.PropertyToID("_T");
			AnimatedMaskInvert = Shader.PropertyToID("_AnimatedMaskInvert");
			AnimatedMaskColor = Shader.PropertyToID("_AnimatedMaskColor");
			UvTransform = Shader.PropertyToID("_UVTransform");
		}
	}
}
