/*
 * Runs one timed transition of a picture's transform data over a set duration along a chosen
 * easing curve. The call order is Apply, then Prime, then the Update coroutine: Apply fills
 * Destination from the script context, and Prime picks the easing function. Each frame, Update
 * turns elapsed time into a 0..1 fraction, eases it, and blends each field present in the
 * destination from its starting value. It writes the results back into the shared CurrentTransform
 * and sets Complete after the last frame.
 */
using System;
using System.Collections;
using RenPyParser;
using SimpleExpressionEngine;
using UnityEngine;

namespace RenPyParser.Transforms
{
	[Serializable]
	public class RenpyEasedTransform : RenpyParser.Line, IEquatable<RenpyEasedTransform>, ITransform, IApply
	{
		/// <summary>
		/// Length of the transition in seconds, matched against the sum of Time.deltaTime in
		/// Update.
		/// </summary>
		public float Duration;

		public EaseType Type;

		public RenpyTransformData TransformData;

		/// <summary>
		/// Filled only by Apply, so it stays empty until a context has been applied.
		/// </summary>
		[NonSerialized] public RenpyTransformData Destination;
		/// <summary>
		/// Chosen by Prime; every Lerp helper calls it, so Update fails if Prime has not run.
		/// </summary>
		[NonSerialized] private Func<float, float> _func;

		public string TransformCommand;

		public enum EaseType
		{
			Linear,
			Ease,
			EaseIn,
			EaseOut,
			EaseInBounce,
			EaseOutBounce,
			EaseInQuadratic,
			EaseOutQuadratic,
			EaseCubic,
			EaseInCubic,
			EaseOutCubic,
			EaseInQuart,
			EaseOutQuart,
			EaseInQuint,
			EaseOutQuint,
			EaseInElastic,
			EaseOutElastic,
			Immediate
		}

		public bool Complete { get; private set; }

		public RenpyEasedTransform(string transformCommand, float duration, EaseType type, ref RenpyTransformData transform)
		{
			this.TransformCommand = transformCommand;
			Duration = duration;
			Type = type;
			this.TransformData = transform;
		}


		/// <summary>
		/// Maps Type to its easing function; any value without a case here reaches the default and
		/// throws.
		/// </summary>
		public void Prime()
		{
			switch (Type)
			{
				case EaseType.Linear:
					_func = Linear;
					break;
				case EaseType.EaseIn:
					_func = EaseIn;
					break;
				case EaseType.Ease:
					_func = Ease;
					break;
				case EaseType.EaseOut:
					_func = EaseOut;
					break;
				case EaseType.EaseInBounce:
					_func = EaseInBounce;
					break;
				case EaseType.EaseOutBounce:
					_func = EaseOutBounce;
					break;
				case EaseType.EaseInQuadratic:
					_func = EaseInQuad;
					break;
				case EaseType.EaseOutQuadratic:
					_func = EaseOutQuad;
					break;
				case EaseType.EaseCubic:
					_func = EaseCubic;
					break;
				case EaseType.EaseInCubic:
					_func = EaseInCubic;
					break;
				case EaseType.EaseOutCubic:
					_func = EaseOutCubic;
					break;
				case EaseType.EaseInQuart:
					_func = EaseInQuart;
					break;
				case EaseType.EaseOutQuart:
					_func = EaseOutQuart;
					break;
				case EaseType.EaseInQuint:
					_func = EaseInQuint;
					break;
				case EaseType.EaseOutQuint:
					_func = EaseOutQuint;
					break;
				case EaseType.EaseInElastic:
					_func = EaseInElastic;
					break;
				case EaseType.EaseOutElastic:
					_func = EaseOutElastic;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(Type), Type, null);
			}
		}

		/// <summary>
		/// Each zoom axis is blended only when the destination has it, so the other axis keeps its
		/// current value.
		/// </summary>
		private void LerpZoom(float t, ref RenpyTransformData start, ref RenpyTransformData destination, ref RenpyTransformData current)
		{
			if (destination.HasXZoom)	current.XZoom = Lerp(start.XZoom, destination.XZoom, _func(t));
			if (destination.HasYZoom)	current.YZoom = Lerp(start.YZoom, destination.YZoom, _func(t));
		}

		private void LerpAlpha(float t, ref RenpyTransformData start, ref RenpyTransformData destination, ref RenpyTransformData current)
		{
			// Called only when the destination has an alpha value; the check is in Update.
			current.Alpha = Lerp(start.Alpha, destination.Alpha, _func(t));
		}

		private void LerpRotate(float t, ref RenpyTransformData start, ref RenpyTransformData destination, ref RenpyTransformData current)
		{
			current.Rotate = Lerp(start.Rotate, destination.Rotate, _func(t));
		}


		/// <summary>
		/// Each position, anchor and offset field is gated by its own Has flag, so only fields the
		/// script set are animated.
		/// </summary>
		private void LerpPosition(float t, ref RenpyTransformData start, ref RenpyTransformData destination, ref RenpyTransformData current)
		{
			if (destination.HasXPos)	    current.XPos =  Lerp(start.XPos, destination.XPos, _func(t));
			if (destination.HasYPos) 	    current.YPos =  Lerp(start.YPos, destination.YPos, _func(t));
			if (destination.HasXAnchor)     current.XAnchor =  Lerp(start.XAnchor, destination.XAnchor, _func(t));
			if (destination.HasYAnchor)     current.YAnchor =  Lerp(start.YAnchor, destination.YAnchor, _func(t));
			if (destination.HasXOffset)	    current.XOffset = Lerp(start.XOffset, destination.XOffset, _func(t));
			if (destination.HasYOffset)     current.YOffset = Lerp(start.YOffset, destination.YOffset, _func(t));
		}



		/// <summary>
		/// Linear blend from s to f, for example s=0, f=10, t=0.25 gives 2.5.
		/// </summary>
		private static float Lerp(float s, float f, float t)
		{
			return s * (1 - t) + f * t;
		}

		private static float Linear(float t)
		{
			return t;
		}


		private static float Ease(float t)
		{
			// Half a cosine wave: 0 at t=0, 0.5 at t=0.5 and 1 at t=1.
			return 0.5f - Mathf.Cos(Mathf.PI * t) / 2;
		}

		public static float EaseIn(float t)
		{
			return Mathf.Cos((1 - t) * Mathf.PI / 2);
		}

		public static float EaseOut(float t)
		{
			return 1 - Mathf.Cos(t * Mathf.PI / 2);
		}

		private static float EaseOutCubic(float t)
		{
			return EaseOutPow(t, 3);
		}

		private static float EaseInCubic(float t)
		{
			return EaseInPow(t, 3);
		}

		private static float EaseOutQuad(float t)
		{
			return EaseOutPow(t, 2);
		}

		private static float EaseInQuad(float t)
		{
			return EaseInPow(t, 2);
		}

		private static float EaseOutQuint(float t)
		{
			return EaseOutPow(t, 5);
		}

		private static float EaseOutQuart(float t)
		{
			return EaseOutPow(t, 4);
		}

		private static float EaseInQuart(float t)
		{
			return EaseInPow(t, 4);
		}

		private static float EaseInQuint(float t)
		{
			return EaseInPow(t, 5);
		}

		/// <summary>
		/// At t=0.5 with pow 2 this gives 0.25, so the curve starts slowly.
		/// </summary>
		private static float EaseOutPow(float t, float pow)
		{
			return Mathf.Pow(t, pow);
		}

		/// <summary>
		/// Mirror of EaseOutPow: at t=0.5 with pow 2 this gives 0.75, so the curve starts fast.
		/// </summary>
		private static float EaseInPow(float t, float pow)
		{
			return 1 - Mathf.Pow(1 - t, pow);
		}

		private static float EaseInBounce(float t)
		{
			// Four parabolic arcs split at 1/a, 2/a and 2.5/a. The subtracted constants make each
			// later arc equal 1 at its edges, so t=0 gives 0 and t=1 gives 1.
			float a = 2.75f;
			float b = Mathf.Pow(a, 2f);
			if (t < 1 / a)
			{
				return b * t * t;
			}
			if (t < 2 / a)
			{
				return 1 + b * (Mathf.Pow(t - 1.5f / a, 2) - Mathf.Pow(-0.5f / a, 2f));
			}
			if (t < 2.5f / a)
			{
				return 1 + b * (Mathf.Pow(t - 2.25f / a, 2) - Mathf.Pow(-0.25f / a, 2f));
			}
			return 1 + b * (Mathf.Pow(t - 2.625f / a, 2) - Mathf.Pow(-0.125f / a, 2f));
		}

		private static float EaseOutBounce(float t)
		{
			return 1 - EaseInBounce(1 - t);
		}

		private static float EaseInElastic(float t)
		{
			// A sine wave with period 0.3 whose size shrinks as 2^(-10t).
			return 1 + Mathf.Pow(2, -10 * t) * Mathf.Sin(((t - 0.3f / 4) * (2 * Mathf.PI) / 0.3f));
		}

		private static float EaseOutElastic(float t)
		{
			return 1 - EaseInElastic(1 - t);
		}

		/// <summary>
		/// Joins two halves of the cubic curve. For example, t=0.25 gives EaseOutCubic(0.5)/2 =
		/// 0.0625, and the second half mirrors it around (0.5, 0.5).
		/// </summary>
		private static float EaseCubic(float t)
		{
			if (t < 0.5)
			{
				return EaseOutCubic(t * 2f) / 2;
			}
			return 1 - EaseOutCubic((1 - t) * 2) / 2;
		}


		/// <summary>
		/// Compares only TransformData, Duration and Type; TransformCommand and Destination are
		/// ignored.
		/// </summary>
		public bool Equals(RenpyEasedTransform other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			return TransformData.Equals(other.TransformData) && Duration.Equals(other.Duration) && Type == other.Type;
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((RenpyEasedTransform)obj);
		}

		public override int GetHashCode()
		{
			// Uses the same three fields as Equals, mixed with the multiplier 397, so equal
			// objects hash alike.
			return (TransformData.GetHashCode() * 397 ^ Duration.GetHashCode()) * 397 ^ (int)Type;
		}

		public override bool IsValid()
		{
			return true;
		}

		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			// Changes nothing; all the work of this transform is done in Update.
			return true;
		}

		public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
		{
			Complete = false;

			// Get current values
			RenpyTransformData start = currentTransform.Transform;
			// Start is read once before the loop, so every frame blends from the values at the
			// start rather than from the previous frame.
			RenpyTransformData destination = Destination;

			// Fills in defaults for fields that one side lacks, so the blends have values at both
			// ends.
			SetupTransformData.SetupDefaults(ref start, ref destination);

			float t = 0;
			while (true)
			{
				t += Time.deltaTime;

				// Clamped so the last frame lands exactly on the destination. For example, with
				// Duration 1 and frames of 0.4 s, t is 0.4, 0.8, 1.2 and a is 0.4, 0.8, 1.
				float a = Mathf.Clamp(t / Duration, 0, 1);

				if (destination.HasAlpha)	LerpAlpha(a, ref start, ref destination, ref currentTransform.Transform);
				if (destination.HasXZoom || destination.HasYZoom) 	LerpZoom(a, ref start, ref destination, ref currentTransform.Transform);
				if (destination.HasRotate)  LerpRotate(a, ref start, ref destination, ref currentTransform.Transform);

				LerpPosition(a, ref start, ref destination, ref currentTransform.Transform);

				// Checked after blending, so the frame that passes Duration still applies a=1
				// before finishing.
				if (t > Duration)
				{
					Complete = true;
					yield break;
				}

				yield return null;
			}
		}


		public void Apply(IContext context)
		{
			Destination = TransformData;
			Destination.Apply(context);
		}
	}
}
