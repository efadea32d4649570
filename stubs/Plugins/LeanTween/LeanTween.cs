// Stand-in for the LeanTween library's LeanTween: a hidden component whose Update drives the tweens on the engine's frames.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LeanTween : MonoBehaviour
{
    private static readonly List<LTDescr> tweens = new List<LTDescr>();
    private static LeanTween runner;
    private static float pendingTime;
    private static int frame;

    public static int lazyUpateSkipFrames = 1;

    public static LTDescr move(GameObject gameObject, Vector3 to, float time) =>
        Add(gameObject, to, time, t => t.position, (t, v) => t.position = v);

    public static LTDescr moveX(GameObject gameObject, float to, float time) =>
        Add(gameObject, new Vector3(to, 0f, 0f), time, t => new Vector3(t.position.x, 0f, 0f), (t, v) => t.position = new Vector3(v.x, t.position.y, t.position.z));

    public static LTDescr moveY(GameObject gameObject, float to, float time) =>
        Add(gameObject, new Vector3(to, 0f, 0f), time, t => new Vector3(t.position.y, 0f, 0f), (t, v) => t.position = new Vector3(t.position.x, v.x, t.position.z));

    public static LTDescr moveLocal(GameObject gameObject, Vector3 to, float time) =>
        Add(gameObject, to, time, t => t.localPosition, (t, v) => t.localPosition = v);

    public static LTDescr scale(GameObject gameObject, Vector3 to, float time) =>
        Add(gameObject, to, time, t => t.localScale, (t, v) => t.localScale = v);

    public static LTDescr rotateLocal(GameObject gameObject, Vector3 to, float time)
    {
        LTDescr d = Add(gameObject, to, time, t => t.localEulerAngles, (t, v) => t.localEulerAngles = v);
        d.rotation = true;
        return d;
    }

    public static LTDescr moveSpline(GameObject gameObject, Vector3[] to, float time)
    {
        LTDescr d = Add(gameObject, to[to.Length - 1], time, t => t.position, (t, v) => t.position = v);
        d.spline = to;
        return d;
    }

    public static void cancel(GameObject gameObject)
    {
        foreach (LTDescr d in tweens)
            if (ReferenceEquals(d.target, gameObject))
                d.cancel();
    }

    public static bool isTweening(GameObject gameObject) => tweens.Exists(d => ReferenceEquals(d.target, gameObject) && !d.cancelled);

    private static LTDescr Add(GameObject gameObject, Vector3 to, float time, Func<Transform, Vector3> get, Action<Transform, Vector3> set)
    {
        if (runner == null)
        {
            var go = new GameObject("~LeanTween");
            DontDestroyOnLoad(go);
            runner = go.AddComponent<LeanTween>();
        }
        var d = new LTDescr(gameObject, to, time, get, set);
        // No tween limit here: the list grows as needed, while LeanTween holds 400 tweens by
        // default and logs an error when more are added.
        tweens.Add(d);
        return d;
    }

    private void Update()
    {
        pendingTime += Time.deltaTime;
        if (++frame % Math.Max(1, lazyUpateSkipFrames) != 0)
            return;
        float dt = pendingTime;
        pendingTime = 0f;
        tweens.RemoveAll(d => d.Step(dt));
    }
}
