/*
 * Resizes a displayed sprite to a target size as a transform step. Apply evaluates both size
 * expressions into SizeX and SizeY. Immediate then reads the sprite's current size and, for each
 * flagged axis, sets the zoom to target divided by current before reapplying the transform. Update
 * yields nothing, so the step finishes in Immediate.
 */
namespace RenpyParser
{
    using System;
    using System.Collections;
    using RenPyParser.Transforms;
    using SimpleExpressionEngine;
    using UnityEngine;
    using IDisplayable = RenPyParser.Transforms.IDisplayable;

    [Serializable]
    public class RenpySize : Line, ITransform, IApply
    {
        public string SizeData;
        public int SizeX { get; private set; }
        public int SizeY { get; private set; }
        public CompiledExpression SizeXExpr;
        public CompiledExpression SizeYExpr;
        public bool HasSizeY;
        public bool HasSizeX;

        public RenpySize(string data, CompiledExpression sizeXexpr, CompiledExpression sizeYexpr, bool hasSizeX, bool hasSizeY)
        {
            SizeData = data;
            SizeXExpr = sizeXexpr;
            SizeYExpr = sizeYexpr;
            // Both sizes stay zero until Apply evaluates the expressions.
            SizeX = 0;
            SizeY = 0;
            HasSizeX = hasSizeX;
            HasSizeY = hasSizeY;
        }

        public bool Complete { get; private set; }

        public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
        {
            Complete = false;

            Vector2 currentSize;
            currentSize.x = 0;
            currentSize.y = 0;

            ApplyTransformData.GetSpriteSize(gameObject, ref currentSize);

            if (HasSizeX)
            {
                // Example: SizeX 400 on a sprite 800 wide gives an XZoom of 0.5; the int is
                // promoted to float, so the division is not truncated.
                currentTransform.Transform.XZoom = (SizeX / currentSize.x);
                currentTransform.Transform.HasXZoom = true;
            }

            // An axis whose flag is off keeps whatever zoom the transform already had.
            if (HasSizeY)
            {
                currentTransform.Transform.YZoom = (SizeY / currentSize.y);
                currentTransform.Transform.HasYZoom = true;
            }

            // Applied after both zoom flags are set, so a single call updates both axes.
            RenPyParser.Transforms.ApplyTransformData.Apply(gameObject, currentTransform, false);
            Complete = true;

            return false;
        }

        public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
        {
            yield break;
        }

        public void Apply(IContext context)
        {
            // Both expressions are evaluated even when only one axis is flagged, and each result
            // is read as an int.
            this.SizeX = ExpressionRuntime.Execute(SizeXExpr, context).GetInt();
            this.SizeY = ExpressionRuntime.Execute(SizeYExpr, context).GetInt();
        }
    }
}
