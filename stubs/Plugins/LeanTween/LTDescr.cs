// Stand-in for the LeanTween library's LTDescr and LeanTweenType: one tween, eased from its start value to its end value over its time.
using System;
using UnityEngine;

public enum LeanTweenType { linear, easeInQuad, easeOutQuad, easeOutQuart, easeInOutSine, easeInBack, easeOutBack, easeOutBounce, easeInOutBounce }

public class LTDescr
{
    internal readonly GameObject target;
    internal bool rotation;
    internal bool cancelled;
    internal Vector3[] spline;
    private readonly Func<Transform, Vector3> get;
    private readonly Action<Transform, Vector3> set;
    private readonly float time;
    private Vector3 from, to;
    private float delay, passed;
    private bool started;
    private LeanTweenType easeType = LeanTweenType.linear;

    internal LTDescr(GameObject target, Vector3 to, float time, Func<Transform, Vector3> get, Action<Transform, Vector3> set)
    {
        this.target = target;
        this.to = to;
        this.time = time;
        this.get = get;
        this.set = set;
    }

    public LTDescr setEase(LeanTweenType easeType)
    {
        this.easeType = easeType;
        return this;
    }

    public LTDescr setDelay(float delay)
    {
        this.delay = delay;
        return this;
    }

    public void cancel() => cancelled = true;

    // Advances by dt; true once the tween is over (ended, cancelled, or its object destroyed).
    internal bool Step(float dt)
    {
        if (cancelled || target == null)
            return true;
        if (delay > 0f)
        {
            delay -= dt;
            if (delay > 0f)
                return false;
            dt = -delay;
        }
        if (!started)
        {
            started = true;
            from = get(target.transform);
            if (rotation)
                to = new Vector3(Closest(from.x, to.x), Closest(from.y, to.y), Closest(from.z, to.z));
        }
        passed += dt;
        float ratio = time > 0f ? Math.Min(1f, passed / time) : 1f;
        float eased = Ease(easeType, ratio);
        set(target.transform, spline != null ? Spline(spline, eased) : from + (to - from) * eased);
        return ratio >= 1f;
    }

    private static float Closest(float from, float to)
    {
        float d = (to - from) % 360f;
        return from + (d > 180f ? d - 360f : d < -180f ? d + 360f : d);
    }

    // Catmull-Rom through the points; the first and last points only shape the curve.
    private static Vector3 Spline(Vector3[] p, float ratio)
    {
        if (p.Length < 4)
            return p[p.Length - 1];
        // Each segment between the inner points gets an equal share of the ratio, whatever its
        // length, so the speed changes along the path; LeanTween's splines move at constant speed
        // by default.
        float u = Math.Clamp(ratio, 0f, 1f) * (p.Length - 3);
        int i = Math.Min((int)u, p.Length - 4);
        float t = u - i, t2 = t * t, t3 = t2 * t;
        Vector3 a = p[i], b = p[i + 1], c = p[i + 2], d = p[i + 3];
        return (b * 2f + (c - a) * t + (a * 2f - b * 5f + c * 4f - d) * t2 + (b * 3f - a - c * 3f + d) * t3) * 0.5f;
    }

    private static float Ease(LeanTweenType type, float t)
    {
        const float c1 = 1.70158f, c3 = c1 + 1f;
        switch (type)
        {
            case LeanTweenType.easeInQuad: return t * t;
            case LeanTweenType.easeOutQuad: return 1f - (1f - t) * (1f - t);
            case LeanTweenType.easeOutQuart: return 1f - (float)Math.Pow(1f - t, 4);
            case LeanTweenType.easeInOutSine: return (1f - (float)Math.Cos(Math.PI * t)) / 2f;
            case LeanTweenType.easeInBack: return c3 * t * t * t - c1 * t * t;
            case LeanTweenType.easeOutBack: return 1f + c3 * (t - 1f) * (t - 1f) * (t - 1f) + c1 * (t - 1f) * (t - 1f);
            case LeanTweenType.easeOutBounce: return OutBounce(t);
            case LeanTweenType.easeInOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f;
            default: return t;
        }
    }

    private static float OutBounce(float t)
    {
        const float n = 7.5625f, d = 2.75f;
        if (t < 1f / d) return n * t * t;
        if (t < 2f / d) return n * (t -= 1.5f / d) * t + 0.75f;
        if (t < 2.5f / d) return n * (t -= 2.25f / d) * t + 0.9375f;
        return n * (t -= 2.625f / d) * t + 0.984375f;
    }
}
