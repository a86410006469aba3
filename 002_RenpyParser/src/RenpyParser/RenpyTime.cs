/*
 * Waits, as a transform step, until a set time has passed since the current block started. Apply
 * evaluates the time expression into UntilElapsed, which is 1 second until then. Update reads the
 * block start time from the "blockstarttime" variable and waits only for whatever time remains.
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
    public class RenpyTime : Line, ITransform, IApply
    {
        public string TimeData;
        public float UntilElapsed { get; private set; }

        public CompiledExpression expression;

        public RenpyBlock Parent;

        public bool Complete { get; private set; }

        public RenpyTime(string timeData, CompiledExpression untilExpr)
        {
            TimeData = timeData;
            expression = untilExpr;
            // Used when Apply has not run, so an unapplied line waits until one second after the
            // block started.
            UntilElapsed = 1.0f;
        }
        
        public void Apply(IContext context)
        {
            UntilElapsed = ExpressionRuntime.Execute(expression, context).GetFloat();
        }

        public override bool IsValid()
        {
            // Valid only for a positive time, so an expression that yields zero or less makes the
            // line invalid.
            return UntilElapsed > 0;
        }

        public bool Immediate(GameObject gameObject, CurrentTransform currentTransform)
        {
            return true;
        }

        public IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform)
        {
            Complete = false;

            float startTime = Renpy.CurrentContext.GetVariableFloat("blockstarttime");
            float currentTime = Time.time - startTime;
            // Example: UntilElapsed 3, a block start of 10 and a Time.time of 11.2 give a
            // 1.8-second wait; once the time has passed, Complete is set without any wait.
            float delta = UntilElapsed - currentTime;

            if (delta > 0)
            {
                yield return new WaitForSeconds(delta);
            }

            Complete = true;
        }
    }
}
