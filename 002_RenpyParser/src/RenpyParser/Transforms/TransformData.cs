/*
 * Describes how a sprite should be transformed in two layers: one struct holds plain property
 * values, and a wrapper pairs each property with a Has flag and a compiled expression. Append
 * merges the properties a later transform sets over the current ones. Apply then evaluates each
 * flagged expression against an IContext and writes the result into the Applied values.
 * SetupTransformData seeds values from a GameObject's scale and sprite alphas, and fills unset
 * destination properties from a start transform. Every type here is a struct, so changes only
 * persist through ref parameters or reassignment.
 */
using System;
using GDX.Collections.Generic;
using SimpleExpressionEngine;
using UnityEngine;

namespace RenPyParser.Transforms
{
	/// <summary>
	/// Concrete values a transform produces once its expressions are evaluated; the wrapper's
	/// properties read and write these fields.
	/// </summary>
	[Serializable]
	public struct RenpyAppliedTransformData
	{
		public float XZoom;
		public float YZoom;
		public float Alpha;
		public float FixedAlpha;
		public float XPos;
		public float YPos;
		public float XAnchor;
		public float YAnchor;
		public float XTile;
		public float YTile;
		public float XOffset;
		public float YOffset;
		public float Rotate;
		public float Additive;

		/// <summary>
		/// A default-constructed struct has every field at zero, which means zero zoom and zero
		/// alpha. Call this first to get unit zoom, full opacity, X position and X anchor at 0.5, Y
		/// position and Y anchor at 1, and no offset, rotation or additive.
		/// </summary>
		public void Initialise()
		{
			XZoom = 1.0f;
			YZoom = 1.0f;
			Alpha = 1.0f;
			FixedAlpha = 1.0f;
			XPos = 0.5f;
			YPos = 1.0f;
			XAnchor = 0.5f;
			YAnchor = 1.0f;
			XTile = 0.5f;
			YTile = 0.5f;
			XOffset = 0.0f;
			YOffset = 0.0f;
			Rotate = 0.0f;
			Additive = 0.0f;
		}
		
		public static RenpyAppliedTransformData Clone(RenpyAppliedTransformData source)
		{
			return new RenpyAppliedTransformData
			{
				XZoom = source.XZoom,
				YZoom = source.YZoom,
				Alpha = source.Alpha,
				FixedAlpha = source.FixedAlpha,
				XPos = source.XPos,
				YPos = source.YPos,
				XAnchor = source.XAnchor,
				YAnchor = source.YAnchor,
				XTile = source.XTile,
				YTile = source.YTile,
				XOffset = source.XOffset,
				YOffset = source.YOffset,
				Rotate = source.Rotate,
				Additive = source.Additive
			};
		}
		
		/// <summary>
		/// Averages the buffered entries and adds that average to currentValue. For example, a
		/// buffer of {2, 4} with currentValue 10 gives an offset of 3, so the result is 13. A null
		/// or empty buffer returns currentValue unchanged, and the count check avoids dividing by
		/// zero.
		/// </summary>
		private static float GetBestEstimate(CircularBuffer<float> buffer, float currentValue)
		{
			if (buffer == null)
				return currentValue;

			int count = buffer.Count;
		
			float offset = 0.0f;
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					offset += buffer[i];
				}

				offset /= count;
			}

			return currentValue + offset;
		}

		public void Estimate()
		{
		}
	};
	
	/// <summary>
	/// A Has flag marks which properties this transform sets, and the matching Expr is what Apply
	/// evaluates for that property. Applied caches the latest evaluated values.
	/// </summary>
	[Serializable]
	public struct RenpyTransformData
	{
		public RenpyAppliedTransformData Applied;
		public bool HasXPos;
		public bool HasYPos;
		public bool HasAlpha;
		public bool HasFixedAlpha;
		public bool HasXOffset;
		public bool HasYOffset;
		public bool HasXAnchor;
		public bool HasYAnchor;
		public bool HasXTile;
		public bool HasYTile;
		public bool HasXZoom;
		public bool HasYZoom;
		public bool HasRotate;
		public bool HasAdditive;
		public CompiledExpression XPosExpr;
		public CompiledExpression YPosExpr;
		public CompiledExpression XZoomExpr;
		public CompiledExpression YZoomExpr;
		public CompiledExpression AlphaExpr;
		public CompiledExpression XOffsetExpr;
		public CompiledExpression YOffsetExpr;
		public CompiledExpression XAnchorExpr;
		public CompiledExpression YAnchorExpr;
		public CompiledExpression XTileExpr;
		public CompiledExpression YTileExpr;
		public CompiledExpression RotateExpr;
		public CompiledExpression AdditiveExpr;
		
		/// <summary>
		/// Copies the flags and the Applied values but none of the Expr fields, so the clone's
		/// expressions are left at their default values.
		/// </summary>
		public static RenpyTransformData Clone(RenpyTransformData source)
		{
			return new RenpyTransformData 
			{
				HasXPos = source.HasXPos,
				HasYPos = source.HasYPos,
				HasAlpha = source.HasAlpha,
				HasFixedAlpha = source.HasFixedAlpha,
				HasXOffset = source.HasXOffset,
				HasYOffset = source.HasYOffset,
				HasXAnchor = source.HasXAnchor,
				HasYAnchor = source.HasYAnchor,
				HasXTile = source.HasXTile,
				HasYTile = source.HasYTile,
				HasXZoom = source.HasXZoom,
				HasYZoom = source.HasYZoom,
				HasRotate = source.HasRotate,
				HasAdditive = source.HasAdditive,
				Applied = RenpyAppliedTransformData.Clone(source.Applied)
			};
		}

		/// <summary>
		/// These properties read and write straight through to Applied, so a write updates the
		/// cached value without changing any flag or expression.
		/// </summary>
		public float XPos
		{
			get{ return Applied.XPos; }
			set{ Applied.XPos = value; }
		}
		public float YPos
		{
			get{ return Applied.YPos; }
			set{ Applied.YPos = value; }
		}
		public float XZoom
		{
			get{ return Applied.XZoom; }
			set{ Applied.XZoom = value; }
		}
		public float YZoom
		{
			get{ return Applied.YZoom; }
			set{ Applied.YZoom = value; }
		}
		public float Alpha
		{
			get{ return Applied.Alpha; }
			set{ Applied.Alpha = value; }
		}
		public float FixedAlpha
		{
			get{ return Applied.FixedAlpha; }
			set{ Applied.FixedAlpha = value; }
		}
		public float XOffset
		{
			get{ return Applied.XOffset; }
			set{ Applied.XOffset = value; }
		}
		public float YOffset
		{
			get{ return Applied.YOffset; } 
			set{ Applied.YOffset = value; }
		}
		public float XAnchor
		{
			get{ return Applied.XAnchor; }
			set{ Applied.XAnchor = value; }
		}
		public float YAnchor
		{
			get{ return Applied.YAnchor; }
			set{ Applied.YAnchor = value; } 
		}
		public float XTile
		{
			get{ return Applied.XTile; }
			set{ Applied.XTile = value; }
		}
		public float YTile
		{
			get{ return Applied.YTile; }
			set{ Applied.YTile = value; }
		}
		public float Rotate
		{
			get{ return Applied.Rotate; }
			set{ Applied.Rotate = value; }
		}
		public float Additive
		{
			get{ return Applied.Additive; }
			set{ Applied.Additive = value; }
		}

		/// <summary>
		/// There is no fixed-alpha parameter, so HasFixedAlpha starts false; only Append or a
		/// direct assignment can set it. Applied starts from the Initialise defaults.
		/// </summary>
		public RenpyTransformData(CompiledExpression xpos, CompiledExpression ypos, CompiledExpression xzoom, CompiledExpression yzoom, CompiledExpression alpha, CompiledExpression xoffset, CompiledExpression yoffset, CompiledExpression xanchor, CompiledExpression yanchor, CompiledExpression xtile, CompiledExpression ytile, CompiledExpression rotate, CompiledExpression additive, bool hasXpos, bool hasYpos, bool hasAlpha, bool hasXOffset, bool hasYOffset, bool hasXAnchor, bool hasYAnchor, bool hasXTile, bool hasYTile, bool hasXZoom, bool hasYZoom, bool hasRotate, bool hasAdditive)
		{
			XPosExpr = xpos;
			YPosExpr = ypos;
			XZoomExpr = xzoom;
			YZoomExpr = yzoom;
			AlphaExpr = alpha;
			XOffsetExpr = xoffset;
			YOffsetExpr = yoffset;
			XAnchorExpr = xanchor;
			YAnchorExpr = yanchor;
			XTileExpr = xtile;
			YTileExpr = ytile;
			RotateExpr = rotate;
			AdditiveExpr = additive;

			HasXPos = hasXpos;
			HasYPos = hasYpos;
			HasAlpha = hasAlpha;
			HasXOffset = hasXOffset;
			HasYOffset = hasYOffset;
			HasXAnchor = hasXAnchor;
			HasYAnchor = hasYAnchor;
			HasXTile = hasXTile;
			HasYTile = hasYTile;
			HasXZoom = hasXZoom;
			HasYZoom = hasYZoom;
			HasRotate = hasRotate;
			HasAdditive = hasAdditive;
			HasFixedAlpha = false;

			Applied = new RenpyAppliedTransformData();
			Applied.Initialise();
		}
		
		/// <summary>
		/// Later wins: each property that d flags replaces this transform's expression and sets its
		/// flag. Properties d leaves unflagged keep their current values. Append never clears a
		/// flag.
		/// </summary>
		public void Append(RenpyTransformData d)
		{
			// Fixed alpha has no expression, so the value itself is copied into Applied.
			if (d.HasFixedAlpha)
			{
				HasFixedAlpha = true;
				FixedAlpha = d.FixedAlpha;
			}

			if (d.HasAlpha)
			{
				HasAlpha = true;
				AlphaExpr = d.AlphaExpr;
			}

			if (d.HasXZoom)
			{
				HasXZoom = true;
				XZoomExpr = d.XZoomExpr;
			}

			if (d.HasYZoom)
			{
				HasYZoom = true;
				YZoomExpr = d.YZoomExpr;
			}

			if (d.HasXPos)
			{
				HasXPos = true;
				XPosExpr = d.XPosExpr;
			}
	
			if (d.HasYPos)
			{
				HasYPos = true;
				YPosExpr = d.YPosExpr;
			}

			if (d.HasXOffset)
			{
				HasXOffset = true;
				XOffsetExpr = d.XOffsetExpr;
			}
			
			if (d.HasYOffset)
			{
				HasYOffset = true;
				YOffsetExpr = d.YOffsetExpr;
			}

			if (d.HasXAnchor)
			{
				  HasXAnchor = true;
				  XAnchorExpr = d.XAnchorExpr;
			}

			if (d.HasYAnchor)
			{
				  HasYAnchor = true;
				  YAnchorExpr = d.YAnchorExpr;
			}

			if (d.HasXTile)
			{
				 HasXTile = true;
				  XTileExpr = d.XTileExpr;
			}
			
			if (d.HasYTile)
			{
				 HasYTile = true;
				  YTileExpr = d.YTileExpr;
			}

			if (d.HasRotate)
			{
				 HasRotate = true;
				  RotateExpr = d.RotateExpr;
			}

			if (d.HasAdditive)
			{
				 HasAdditive = true;
				  AdditiveExpr = d.AdditiveExpr;
			}
		}

		/// <summary>
		/// Properties without a flag keep whatever value Applied already held. The order of the
		/// steps does not matter, because each expression writes only its own field.
		/// </summary>
		public void Apply(IContext context)
		{
			// An unset fixed alpha goes back to fully opaque on every Apply.
			if (!HasFixedAlpha)
				FixedAlpha = 1.0f;

			// Only the zoom properties also skip an empty expression. Every other flagged
			// expression is executed unconditionally.
			if (HasXZoom && !XZoomExpr.IsEmpty())
				Applied.XZoom = ExpressionRuntime.Execute(XZoomExpr, context).GetFloat();

			if (HasYZoom && !YZoomExpr.IsEmpty())
				Applied.YZoom = ExpressionRuntime.Execute(YZoomExpr, context).GetFloat();

			if (HasAlpha)
				Applied.Alpha = ExpressionRuntime.Execute(AlphaExpr, context).GetFloat();

			// Positions go through Normalize, so whole-number results are scaled by the matching
			// ApplyTransformData.k_Screen component.
			if (HasXPos)
				Applied.XPos = Normalize(ExpressionRuntime.Execute(XPosExpr, context).GetFloat(),
					ApplyTransformData.k_Screen.x);

			if (HasYPos)
				Applied.YPos = Normalize(ExpressionRuntime.Execute(YPosExpr, context).GetFloat(),
					ApplyTransformData.k_Screen.y);
			
			if (HasXAnchor)
				Applied.XAnchor = ExpressionRuntime.Execute(XAnchorExpr, context).GetFloat();

			if (HasYAnchor)
				Applied.YAnchor = ExpressionRuntime.Execute(YAnchorExpr, context).GetFloat();

			if (HasXOffset)
				Applied.XOffset = ExpressionRuntime.Execute(XOffsetExpr, context).GetFloat();

			if (HasYOffset)
				Applied.YOffset = ExpressionRuntime.Execute(YOffsetExpr, context).GetFloat();

			if (HasXTile)
				Applied.XTile = ExpressionRuntime.Execute(XTileExpr, context).GetFloat();

			if (HasYTile)
				Applied.YTile = ExpressionRuntime.Execute(YTileExpr, context).GetFloat();

			if (HasRotate)
				Applied.Rotate = ExpressionRuntime.Execute(RotateExpr, context).GetFloat();

			if (HasAdditive)
				Applied.Additive = ExpressionRuntime.Execute(AdditiveExpr, context).GetFloat();
		}

		/// <summary>
		/// When p is a whole number (its distance from its floor is below Mathf.Epsilon) and lies
		/// outside [-1, 1], it is divided by q. With q = 1920, p = 960 gives 0.5. Values such as
		/// 0.25, 1.0, -1.0 and 1.5 come back unchanged, so 1.0 remains a fraction rather than
		/// becoming one unit of q.
		/// </summary>
		internal static float Normalize(float p, float q)
		{
			if (Mathf.Abs(Mathf.Floor(p) - p) < Mathf.Epsilon)
				if(p > 1.0f || p < -1.0f)
					return p/q;
			return p;
		}

		/// <summary>
		/// Flags zoom, alpha, position and anchor with constant expressions that match the
		/// Initialise defaults. Tile, rotate, additive and offsets get expressions but stay
		/// unflagged, so Apply does not evaluate them.
		/// </summary>
		public void DefaultExpr()
		{
			HasXZoom = true;
			XZoomExpr = One;
			HasYZoom = true;
			YZoomExpr = One;
			HasAlpha = true;
			AlphaExpr = One;
			HasXPos = true;
			XPosExpr = Half;
			HasYPos = true;
			YPosExpr = One;
			HasXAnchor = true;
			XAnchorExpr = Half;
			HasYAnchor = true;
			YAnchorExpr = One;
			XTileExpr = Half;
			HasXTile = false;
			YTileExpr = Half;
			HasYTile = false;
			RotateExpr = Zero;
			HasRotate = false;
			AdditiveExpr = Zero;
			HasAdditive = false;
			YOffsetExpr = Zero;
			HasYOffset = false;
			XOffsetExpr = Zero;
			HasXOffset = false;
		}

		/// <summary>
		/// Each constant is compiled once and shared by every instance.
		/// </summary>
		private static readonly CompiledExpression One = Parser.Compile("1.0");
		private static readonly CompiledExpression Half = Parser.Compile("0.5");
		private static readonly CompiledExpression Zero = Parser.Compile("0.0");
	}
	
	
	public static class SetupTransformData
	{
		/// <summary>
		/// Seeds only zoom and alpha from the scene object. Position, anchor, offset, tile,
		/// rotation and additive are left as they are.
		/// </summary>
		public static void Setup(GameObject gameObject, ref RenpyTransformData transform)
		{
			SetupZoom(gameObject, ref transform);
			SetupAlpha(gameObject, ref transform);
		}

		/// <summary>
		/// Each property the destination does not flag takes start's current Applied value. Tile,
		/// rotate and additive are not handled here.
		/// </summary>
		public static void SetupDefaults(ref RenpyTransformData start, ref RenpyTransformData destination)
		{
			if (!destination.HasXPos)
				destination.XPos = start.XPos;

			if (!destination.HasYPos)
				destination.YPos = start.YPos;

			if (!destination.HasXOffset)
				destination.XOffset = start.XOffset;

			if (!destination.HasYOffset)
				destination.YOffset = start.YOffset;

			if (!destination.HasXAnchor)
				destination.XAnchor = start.XAnchor;

			if (!destination.HasYAnchor)
				destination.YAnchor = start.YAnchor;

			if (!destination.HasXZoom)
				destination.XZoom = start.XZoom;

			if (!destination.HasYZoom)
				destination.YZoom = start.YZoom;

			if (!destination.HasAlpha)
				destination.Alpha = start.Alpha;

			if (!destination.HasFixedAlpha)
				destination.FixedAlpha = start.FixedAlpha;
		}

		/// <summary>
		/// Only the x and y components of localScale are read; z is ignored.
		/// </summary>
		public static void SetupZoom(GameObject gameObject, ref RenpyTransformData transform)
		{
			Vector3 scale = gameObject.transform.localScale;
			transform.XZoom = scale.x;
			transform.YZoom = scale.y;
		}

		/// <summary>
		/// Sets alpha to the mean alpha of every SpriteRenderer returned by
		/// GetComponentsInChildren, which includes one on the object itself. For example, renderers
		/// with alphas 1.0 and 0.5 give 0.75. With no renderers the count stays 0, the division is
		/// skipped, and alpha stays 0.
		/// </summary>
		public static void SetupAlpha(GameObject gameObject, ref RenpyTransformData transform)
		{
			transform.Alpha = 0.0f;
			SpriteRenderer[] arr = gameObject.GetComponentsInChildren<SpriteRenderer>();
			int i = 0;
			foreach(var sr in arr)
			{
				transform.Alpha += sr.color.a;
				i++;
			}
			if (i > 0)
				transform.Alpha /= i;
		}
	}
}
