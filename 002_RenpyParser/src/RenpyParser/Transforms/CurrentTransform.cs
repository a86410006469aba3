/*
 * Holds the live transform state of one displayed item: its transform data, the Layer it belongs
 * to, its z-order and sort key, and whether the data has been evaluated.
 */
using RenPyParser;
using RenPyParser.Sprites;
using SimpleExpressionEngine;
using UnityEngine;

namespace RenPyParser.Transforms{
    [System.Serializable]
    public class CurrentTransform{
        public RenpyTransformData Transform;
        public Layer Layer = null;
        
        public int ZOrder;
        public int SortKey;
        public bool Initialized;

        public CurrentTransform(Layer layer){
            ZOrder = 1;
            SortKey = 0;
            this.Layer = layer;
            Initialized = false;
        }
        
        /// <summary>
        /// Copies the transform data through Clone but shares the same Layer reference.
        /// </summary>
        public CurrentTransform(CurrentTransform source){
            ZOrder = source.ZOrder;
            SortKey = source.SortKey;
            this.Layer = source.Layer;
            this.Initialized = source.Initialized;
            this.Transform = RenpyTransformData.Clone(source.Transform);
        }

        public void Initialize(SimpleExpressionEngine.IContext context){
            Transform.DefaultExpr();
            Transform.Apply(context);
            Initialized = true;
        }

        /// <summary>
        /// Restores defaults and re-evaluates them with NullContext, so the transform ends up
        /// initialized rather than blank.
        /// </summary>
        public void Reset(){
            Transform.Applied.Initialise();
            Transform.DefaultExpr();
            ZOrder = 1;
            SortKey = 0;
            Initialize(NullContext.Null);
        }
    }
}
