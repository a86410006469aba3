// Replacement for the outside tween library (written from its callers): property tweens, flows and chains, ticked each frame by a hidden runner.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// This stub has only three ease types and eases linearly for any other value; the library offers
/// many more curves, such as sine, expo, elastic and bounce.
/// </summary>
public enum GoEaseType { Linear, QuadIn, CubicOut }

public enum GoTweenState { Running, Paused, Complete, Destroyed }

// Tweens that run on their own (not inside a flow or chain); Go.to makes one and plays it.
public static class Go
{
    static readonly List<AbstractGoTween> s_Tweens = new List<AbstractGoTween>();

    public static GoTween to(object target, float duration, GoTweenConfig config)
    {
        var tween = new GoTween(target, duration, config);
        tween.play();
        return tween;
    }

    internal static void Add(AbstractGoTween tween)
    {
        _ = LibraryRunner.Instance;
        if (!s_Tweens.Contains(tween)) s_Tweens.Add(tween);
    }

    internal static void Remove(AbstractGoTween tween) => s_Tweens.Remove(tween);

    internal static void Clear() => s_Tweens.Clear();

    // The runner updates before the scene's objects, as the callers expect (a window's start flow hides the window
    // only after the app's Start): a tween played during this frame moves from the next one.
    internal static void Tick(float deltaTime)
    {
        foreach (AbstractGoTween tween in s_Tweens.ToArray())
        {
            if (tween.state != GoTweenState.Running || !s_Tweens.Contains(tween) || tween.PlayFrame == Time.frameCount) continue;
            try { tween.Seek(tween.Elapsed + deltaTime, true); }
            catch (Exception e) { Debug.LogException(e); tween.destroy(); continue; }
            tween.AfterTick();
        }
    }
}

public abstract class AbstractGoTween
{
    Action<AbstractGoTween> m_OnBegin, m_OnComplete;
    internal AbstractGoTween Parent;
    internal float Elapsed;
    internal int PlayFrame = -1;
    internal bool Begun, Done;

    public GoTweenState state { get; protected set; } = GoTweenState.Paused;
    public bool autoRemoveOnComplete { get; set; } = true;
    internal float duration { get; set; }

    public void setOnBeginHandler(Action<AbstractGoTween> onBegin) => m_OnBegin = onBegin;
    public void setOnCompleteHandler(Action<AbstractGoTween> onComplete) => m_OnComplete = onComplete;

    public void play()
    {
        if (state == GoTweenState.Destroyed) return;
        if (state != GoTweenState.Running) PlayFrame = Time.frameCount;
        state = GoTweenState.Running;
        if (Parent == null) Go.Add(this);
    }

    public void pause()
    {
        if (state != GoTweenState.Destroyed) state = GoTweenState.Paused;
    }

    // Back to the start (the start values are read again when it begins) and playing.
    public void restart(bool skipDelay = true)
    {
        // skipDelay is ignored here because this stub has no start delay; in the library a tween
        // can wait for a configured delay before it starts, and this flag skips that delay.
        Rewind();
        PlayFrame = Time.frameCount;
        play();
    }

    // Jumps to a time without calling the begin and complete handlers; the play state stays as it is.
    public void goTo(float time)
    {
        if (time < Elapsed || Done) Rewind();
        Seek(time, false);
    }

    public void goToAndPlay(float time, bool skipDelay = true)
    {
        // As with restart, skipDelay has no effect in this stub because tweens here have no delay.
        goTo(time);
        play();
    }

    // Runs to the end at once, calling the handlers.
    public void complete()
    {
        if (Done || state == GoTweenState.Destroyed) return;
        Seek(duration, true);
        AfterTick();
    }

    public void destroy()
    {
        state = GoTweenState.Destroyed;
        Go.Remove(this);
    }

    internal virtual void Rewind() { Elapsed = 0f; Begun = Done = false; }

    // Moves this tween's own clock to time (clamped to its duration) and applies the values.
    internal void Seek(float time, bool fire)
    {
        if (Done) return;
        time = Mathf.Clamp(time, 0f, duration);
        if (!Begun)
        {
            Begun = true;
            if (fire) m_OnBegin?.Invoke(this);
            OnBegin();
        }
        Elapsed = time;
        Apply(time, fire);
        if (time >= duration && !Done)
        {
            Done = true;
            if (!fire) return;
            state = GoTweenState.Complete;      // the handler may still pause or restart it
            m_OnComplete?.Invoke(this);
        }
    }

    internal void AfterTick()
    {
        if (!Done) return;
        if (state == GoTweenState.Running) state = GoTweenState.Complete;
        if (autoRemoveOnComplete) Go.Remove(this);
    }

    internal virtual void OnBegin() { }
    internal abstract void Apply(float time, bool fire);
}

public class GoTween : AbstractGoTween
{
    readonly object m_Target;
    readonly GoTweenConfig m_Config;
    readonly List<(MemberInfo member, float[] from, float[] to)> m_Live = new List<(MemberInfo, float[], float[])>();

    public GoTween(object target, float duration, GoTweenConfig config, Action<AbstractGoTween> onComplete = null)
    {
        m_Target = target;
        this.duration = duration;
        m_Config = config ?? new GoTweenConfig();
        if (onComplete != null) setOnCompleteHandler(onComplete);
    }

    // Reads the start values; a property the target does not have is left out.
    internal override void OnBegin()
    {
        m_Live.Clear();
        if (IsGone()) return;
        foreach (GoTweenConfig.Prop prop in m_Config.Props)
        {
            MemberInfo member = Find(m_Target.GetType(), prop.Name);
            if (member == null) continue;
            float[] from = ToFloats(Get(member));
            float[] to = ToFloats(prop.Value);
            if (from == null || to == null || from.Length != to.Length) continue;
            if (prop.IsRelative) for (int i = 0; i < to.Length; i++) to[i] += from[i];
            m_Live.Add((member, from, to));
        }
    }

    internal override void Apply(float time, bool fire)
    {
        if (IsGone()) return;
        float t = Ease(m_Config.EaseType, duration > 0f ? time / duration : 1f);
        foreach (var (member, from, to) in m_Live)
        {
            float[] v = new float[from.Length];
            for (int i = 0; i < v.Length; i++) v[i] = from[i] + (to[i] - from[i]) * t;
            Set(member, FromFloats(v, Get(member)));
        }
    }

    bool IsGone() => m_Target == null || (m_Target is UnityEngine.Object o && o == null);

    static float Ease(GoEaseType ease, float t)
    {
        switch (ease)
        {
            case GoEaseType.QuadIn: return t * t;
            case GoEaseType.CubicOut: t -= 1f; return t * t * t + 1f;
            default: return t;
        }
    }

    static MemberInfo Find(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null; t = t.BaseType)
        {
            PropertyInfo p = t.GetProperty(name, flags);
            if (p != null && p.CanRead && p.CanWrite) return p;
            FieldInfo f = t.GetField(name, flags);
            if (f != null) return f;
        }
        return null;
    }

    object Get(MemberInfo m) => m is PropertyInfo p ? p.GetValue(m_Target) : ((FieldInfo)m).GetValue(m_Target);

    void Set(MemberInfo m, object value)
    {
        if (m is PropertyInfo p) p.SetValue(m_Target, value);
        else ((FieldInfo)m).SetValue(m_Target, value);
    }

    static float[] ToFloats(object value)
    {
        switch (value)
        {
            case float f: return new[] { f };
            case Vector2 v: return new[] { v.x, v.y };
            case Vector3 v: return new[] { v.x, v.y, v.z };
            case Color c: return new[] { c.r, c.g, c.b, c.a };
            default: return null;
        }
    }

    // Back to the member's own type (taken from its current value).
    static object FromFloats(float[] v, object like)
    {
        switch (like)
        {
            case Vector2 _: return new Vector2(v[0], v[1]);
            case Vector3 _: return new Vector3(v[0], v[1], v[2]);
            case Color _: return new Color(v[0], v[1], v[2], v[3]);
            default: return v[0];
        }
    }
}

public class GoTweenConfig
{
    internal sealed class Prop { public string Name; public object Value; public bool IsRelative; }

    /// <summary>
    /// Only property targets and the ease type are kept. The library's config also takes settings
    /// such as a start delay, iterations, loop type and begin or complete handlers.
    /// </summary>
    internal readonly List<Prop> Props = new List<Prop>();
    internal GoEaseType EaseType = GoEaseType.Linear;

    GoTweenConfig Add(string name, object value, bool isRelative)
    {
        Props.Add(new Prop { Name = name, Value = value, IsRelative = isRelative });
        return this;
    }

    public GoTweenConfig position(Vector3 endValue, bool isRelative = false) => Add("position", endValue, isRelative);
    public GoTweenConfig localPosition(Vector3 endValue, bool isRelative = false) => Add("localPosition", endValue, isRelative);
    public GoTweenConfig anchoredPosition(Vector2 endValue, bool isRelative = false) => Add("anchoredPosition", endValue, isRelative);
    public GoTweenConfig scale(float endValue, bool isRelative = false) => Add("localScale", new Vector3(endValue, endValue, endValue), isRelative);
    public GoTweenConfig scale(Vector3 endValue, bool isRelative = false) => Add("localScale", endValue, isRelative);
    public GoTweenConfig colorProp(string propertyName, Color endValue, bool isRelative = false) => Add(propertyName, endValue, isRelative);
    public GoTweenConfig floatProp(string propertyName, float endValue, bool isRelative = false) => Add(propertyName, endValue, isRelative);

    public GoTweenConfig setEaseType(GoEaseType easeType)
    {
        EaseType = easeType;
        return this;
    }
}

/// <summary>
/// This stub's config is empty and is ignored by the collections. The library's collection config
/// carries settings such as iterations and loop type for a flow or chain.
/// </summary>
public class GoTweenCollectionConfig { }

// Tweens placed on a timeline; a new collection is registered with Go and starts paused.
public abstract class AbstractGoTweenCollection : AbstractGoTween
{
    readonly List<(float start, AbstractGoTween tween)> m_Items = new List<(float, AbstractGoTween)>();

    protected AbstractGoTweenCollection(GoTweenCollectionConfig config)
    {
        Go.Add(this);
    }

    protected void Add(float startTime, AbstractGoTween tween)
    {
        Go.Remove(tween);
        tween.Parent = this;
        int i = m_Items.Count;
        while (i > 0 && m_Items[i - 1].start > startTime) i--;
        m_Items.Insert(i, (startTime, tween));
        duration = Mathf.Max(duration, startTime + tween.duration);
    }

    internal override void Rewind()
    {
        base.Rewind();
        foreach (var item in m_Items) item.tween.Rewind();
    }

    // In start order, so a tween that starts later reads the values left by the earlier ones.
    internal override void Apply(float time, bool fire)
    {
        foreach (var (start, tween) in m_Items)
            if (time >= start && tween.state != GoTweenState.Destroyed) tween.Seek(time - start, fire);
    }
}

public class GoTweenFlow : AbstractGoTweenCollection
{
    public GoTweenFlow() : this(new GoTweenCollectionConfig()) { }
    public GoTweenFlow(GoTweenCollectionConfig config) : base(config) { }

    public GoTweenFlow insert(float startTime, AbstractGoTween tween)
    {
        Add(startTime, tween);
        return this;
    }
}

public class GoTweenChain : AbstractGoTweenCollection
{
    public GoTweenChain(GoTweenCollectionConfig config) : base(config) { }

    public GoTweenChain append(AbstractGoTween tween)
    {
        Add(duration, tween);
        return this;
    }
}
