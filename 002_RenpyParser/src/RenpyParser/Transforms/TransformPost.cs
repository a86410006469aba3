/*
 * Defines the contracts for visual changes to game objects. IApply is a step run against a
 * context. ITransform can finish at once through Immediate or over several frames through an
 * IEnumerator. ITransition adds from and to values and textures on top of that. ITransformable
 * exposes an object, its current transform and its block runner, and IPostRenderable is prepared
 * with such a target before PostRender is called.
 */
using RenPyParser.VGPrompter.DataHolders;
using SimpleExpressionEngine;

namespace RenPyParser.Transforms
{
    using UnityEngine;
    using System;
    using System.Collections;

    public interface IApply
    {
        void Apply(IContext context);
    }

    public interface IPostRenderable
    {
        void Prepare(ITransformable transformable);
        void PostRender(bool showingNavigation);
    }

    public interface ITransform : IApply
    {
        bool Immediate(GameObject gameObject, CurrentTransform currentTransform);
        /// <summary>
        /// Update returns an IEnumerator, so it can be run as a Unity coroutine that yields across
        /// frames, and Complete exposes whether the work has finished.
        /// </summary>
        IEnumerator Update(GameObject gameObject, CurrentTransform currentTransform);

        bool Complete { get; }
    }
    
    /// <summary>
    /// some RenpyImageItems have the ability to be semi-animated, the idea is it has a list of entry and exit transformations that
    /// can be continually "upped up" to be completed, at which point it finished.
    /// </summary>
    public interface ITransition : ITransform, IApply
    {
        float FromValue { get; set; }
        float ToValue { get; set; }
        
        Texture From { get; set; }
        Texture To { get; set; }
        
        bool IsStashSceneTransition { get; set; }
        bool ShouldMoveContentOffScreenRenderAfter { get; set; }
        
        void Initialize(RenpyExecutionContext context);
    }
    
    public interface ITransformable
    {
        CurrentTransform Transform { get; }
        GameObject Object { get; }
        
        BlockRunner BlockRunner { get; }
        
        string Name { get; }
        
        bool IsHiding { get; }
    }
}
