/*
 * A timed or click-to-continue pause that can also free unused assets. Apply evaluates the pause
 * expression into Duration before the pause runs. Update then waits that many seconds, or waits
 * for a click, submit input or an active monkey test when the duration is zero. If UnloadAssets is
 * set, it re-warms assets into a shared static list, clears the transform cache and forces garbage
 * collection around unloading unused Unity assets.
 */
namespace RenpyParser
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using RenPyParser;
    using RenPyParser.AssetManagement;
    using RenPyParser.Assets;
    using RenPyParser.Transforms;
    using SimpleExpressionEngine;
    using UnityEngine;
    using UnityEngine.Scripting;
    using UnityPS;
    using ITransform = RenPyParser.Transforms.ITransform;

    [Serializable]
    public class RenpyPause : Line, ITransform, IApply
    {
        public string PauseData;
        public CompiledExpression expression;
        public bool UnloadAssets;

        [NonSerialized]
        private static List<UnityEngine.Object> s_WarmedObjects = new List<UnityEngine.Object>();

        [NonSerialized]
        private IEnumerable<IAssetWarmer> m_AssetWarmers;

        public float Duration { get; private set; }

        public bool Complete { get; private set; }

        protected void SetAssetWarmers(IEnumerable<IAssetWarmer> warmers)
        {
            m_AssetWarmers = warmers;
        }

        public RenpyPause(string pauseData, CompiledExpression expr)
        {
            PauseData = pauseData;
            expression = expr;
            UnloadAssets = false;
        }

        public override bool IsValid()
        {
            // Duration is zero until Apply sets it, so the line is valid only after a positive
            // duration has been applied.
            return Duration > 0;
        }

        public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
        {
            return true;
        }

        public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
        {
            Complete = false;
            // Durations at or below float.Epsilon count as zero and wait for input; e.g. Duration
            // 1.5 waits 1.5 seconds, while Duration 0 waits for a click.
            if (Duration > float.Epsilon)
            {
                yield return new WaitForSeconds(Duration);
            }
            else
            {
                yield return new WaitForInputAndPause(() => Input.GetMouseButtonUp(0) || Renpy.Input.SubmitInputDetected || RenpyMainBase.MonkeyTestActive);
            }
            if (UnloadAssets)
            {
                // Cleared before warming, so only this round's warmed objects are held.
                s_WarmedObjects.Clear();
                
                if (m_AssetWarmers != null)
                {
                    foreach (IAssetWarmer warmer in m_AssetWarmers)
                    {
                        // Each warmer gets the shared list and runs to completion before the next
                        // one starts.
                        yield return warmer.Warm(s_WarmedObjects);
                    }
                }

                // Cleared before the collections, so the transform cache holds no references to
                // assets that would otherwise be unloaded.
                ApplyTransformData.ClearCache();

                // Collecting before the unload drops managed references, so
                // Resources.UnloadUnusedAssets can find more unreferenced assets. The incremental
                // collector stays disabled until both collections and the unload are done.
                GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                yield return Resources.UnloadUnusedAssets();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;

                // Some of the warmed assets were unloaded by us, release our references to them.
                s_WarmedObjects.Clear();
            }

            Complete = true;
        }

        public void ForceUnload()
        {
            s_WarmedObjects.Clear();
            ApplyTransformData.ClearCache();
            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
        }

        public void Apply(IContext context)
        {
            // Evaluated against the given context, so the pause length can come from script
            // variables.
            DataValue d = ExpressionRuntime.Execute(expression, context);

            if (d.GetDataType() == DataType.String)
            {
                // A string result is parsed as a float, and text that cannot be parsed logs an
                // error.
                if(!float.TryParse(d.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float ret))
                {
                    Debug.LogError("Pause cannot interpret " + d.GetString());
                }
                this.Duration = ret;
            }
            else
            {
                this.Duration = d.GetFloat();
            }
        }
    }
}
