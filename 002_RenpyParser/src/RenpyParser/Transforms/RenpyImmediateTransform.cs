/*
 * Applies a transform at once, with no animation. Apply fills Destination from the script context.
 * Immediate then fills in defaults, copies Destination into the shared CurrentTransform, applies
 * tiling and the transform to the GameObject, and makes the object active.
 */
using System;
using System.Collections;
using RenPyParser;
using SimpleExpressionEngine;
using UnityEngine;

namespace RenPyParser.Transforms
{
	[Serializable]
	public class RenpyImmediateTransform : RenpyParser.Line, IEquatable<RenpyImmediateTransform>, ITransform, IApply
	{


		public RenpyTransformData TransformData;


		[NonSerialized]
		public RenpyTransformData Destination;


		public bool Complete { get; private set; }

		public string TransformCommand;

		public RenpyImmediateTransform(string transformCommand)
		{
			this.TransformCommand = transformCommand;
		}

		public override bool IsValid()
		{
			// Valid only when the command text is non-empty.
			return TransformCommand.Length > 0;
		}

		public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
		{
			// Defaults are filled before the copy below, so fields the script did not set take
			// values rather than staying unset.
			SetupTransformData.SetupDefaults(ref currentTransform.Transform, ref Destination);

			currentTransform.Transform = Destination;

			if (currentTransform.Transform.HasXTile || currentTransform.Transform.HasYTile) {
					// Tiling is applied only when the resulting data has an X or Y tile value.
					ApplyTransformData.ApplyTile(gameObject, ref currentTransform.Transform);
			}

			ApplyTransformData.Apply(gameObject, currentTransform, false);

			Complete = true;

			// The object is activated only after its transform is set.
			gameObject.SetActive(true);

            return false;
          }

        public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
          {
            // Ends at once, because Immediate has already done all the work.
            yield break;
        }


        public void Apply(IContext context)
		{
			Destination = TransformData;
			Destination.Apply(context);
        }

		public bool Equals(RenpyImmediateTransform other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// Equality and the hash use TransformData alone, so two commands with equal data count
			// as equal.
			return TransformData.Equals(other.TransformData);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((RenpyImmediateTransform)obj);
		}

		public override int GetHashCode()
		{
			return TransformData.GetHashCode();
		}
	}
}
