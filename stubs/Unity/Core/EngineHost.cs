// The engine stand-in's frame loop: the host calls RunFrame to run one frame the way Unity does
// (Start, Update, Invoke, coroutines, LateUpdate, OnGUI, end of frame, destruction).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal sealed class Invocation
        {
            internal MonoBehaviour owner;
            internal string methodName;
            internal float at;
            internal float repeatRate;
        }

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        private static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly List<Action> frameStartActions = new List<Action>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static bool endOfFramePhase;
        private static bool inFrame;

        /// <summary>Runs one frame of deltaTime seconds (scaled by Time.timeScale).</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            inFrame = true;
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.running += Time.deltaTime;

            foreach (Action action in frameStartActions.ToArray())
            {
                frameStartActions.Remove(action);
                action();
            }
            RunPendingStarts();
            // No FixedUpdate pass runs in this stub's frame, whereas Unity calls FixedUpdate on
            // active behaviours on its own fixed time step.
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.startCalled && !b.destroyed && b.isActiveAndEnabled) Call(b, "Update");
            }
            RunInvokes();
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (ReadyToResume(c)) Step(c);
            }
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.startCalled && !b.destroyed && b.isActiveAndEnabled) Call(b, "LateUpdate");
            }
            // OnGUI is called once per frame here, while Unity calls it possibly several times per
            // frame, once for each GUI event such as layout and repaint.
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.startCalled && !b.destroyed && b.isActiveAndEnabled) Call(b, "OnGUI");
            }
            endOfFramePhase = true;
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!c.stopped && !c.waitingForCoroutine && c.yielded is WaitForEndOfFrame && (c.yieldFrame < Time.frameCount || c.yieldedInsideFrame)) Step(c);
            }
            endOfFramePhase = false;
            // Delayed destruction happens here only after the end-of-frame coroutines, whereas
            // Unity destroys objects after the current Update loop and before rendering.
            foreach (KeyValuePair<Object, float> pair in pendingDestroy.ToArray())
            {
                if (pair.Value <= Time.time)
                {
                    pendingDestroy.Remove(pair);
                    DestroyNow(pair.Key);
                }
            }
            inFrame = false;
        }

        internal static void AtNextFrameStart(Action action) { frameStartActions.Add(action); }

        private static void RunPendingStarts()
        {
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (MonoBehaviour b in pendingStart.ToArray())
                {
                    if (b.destroyed || b.startCalled) { pendingStart.Remove(b); continue; }
                    if (!b.isActiveAndEnabled) continue;
                    pendingStart.Remove(b);
                    b.startCalled = true;
                    progress = true;
                    object result = Call(b, "Start");
                    if (result is IEnumerator routine && !b.destroyed) StartCoroutine(b, routine, null);
                }
            }
        }

        private static void RunInvokes()
        {
            foreach (Invocation i in invokes.ToArray())
            {
                if (i.at > Time.time || !invokes.Contains(i)) continue;
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                if (i.repeatRate > 0f) i.at += i.repeatRate; else invokes.Remove(i);
                if (i.owner.gameObject.activeInHierarchy) CallMessage(i.owner, i.methodName, null);
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            invokes.Add(new Invocation { owner = owner, methodName = methodName, at = Time.time + time, repeatRate = repeatRate });
        }

        // Life cycle ---------------------------------------------------------------------------

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.awakeCalled)
            {
                b.awakeCalled = true;
                Call(b, "Awake");
                if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            }
            if (b.enabledFlag && !b.onEnableCalled)
            {
                b.onEnableCalled = true;
                Call(b, "OnEnable");
            }
            if (b.enabledFlag && !b.startCalled && !pendingStart.Contains(b)) pendingStart.Add(b);
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (!b.gameObject.activeInHierarchy || !b.awakeCalled) return;
            if (b.enabledFlag) Activate(b);
            else if (b.onEnableCalled)
            {
                b.onEnableCalled = false;
                Call(b, "OnDisable");
            }
        }

        // Awake and OnEnable (or OnDisable, with the coroutines stopped) through a newly (in)active tree.
        internal static void PropagateActive(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.destroyed) continue;
                if (nowActive)
                {
                    if (go.activeInHierarchy) Activate(b);
                }
                else
                {
                    if (b.onEnableCalled)
                    {
                        b.onEnableCalled = false;
                        Call(b, "OnDisable");
                    }
                    Stop(co => co.owner == b);
                }
            }
            foreach (Transform child in ((Transform)go.components[0]).children.ToArray())
            {
                if (child.gameObject.activeSelf) PropagateActive(child.gameObject, nowActive);
            }
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) PropagateActive(go, false);
                DestroyTree(go);
                Transform t = go.transform;
                if (t.parentTransform != null) t.parentTransform.children.Remove(t);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.go.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go.components.ToArray()) DestroyComponent(c);
            go.destroyed = true;
            gameObjects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.onEnableCalled)
                {
                    b.onEnableCalled = false;
                    Call(b, "OnDisable");
                }
                Stop(co => co.owner == b);
                invokes.RemoveAll(i => i.owner == b);
                if (b.awakeCalled) Call(b, "OnDestroy");
                behaviours.Remove(b);
                pendingStart.Remove(b);
            }
            c.destroyed = true;
        }

        // Messages -------------------------------------------------------------------------------

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            (Type, string, int) key = (type, name, parameterCount);
            if (methodCache.TryGetValue(key, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition) { found = m; break; }
                }
            }
            methodCache[key] = found;
            return found;
        }

        private static object Call(MonoBehaviour b, string message)
        {
            MethodInfo m = FindMethod(b.GetType(), message, 0);
            return m == null ? null : Invoke(b, m, null);
        }

        internal static bool CallMessage(MonoBehaviour b, string message, object value)
        {
            MethodInfo m = FindMethod(b.GetType(), message, 1);
            if (m != null) Invoke(b, m, new[] { value });
            else if ((m = FindMethod(b.GetType(), message, 0)) != null) Invoke(b, m, null);
            else return false;
            return true;
        }

        internal static void SendToAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.destroyed && b.isActiveAndEnabled) Call(b, message);
            }
        }

        // An exception in a script is logged and the frame goes on, as in Unity.
        private static object Invoke(MonoBehaviour b, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // Coroutines -----------------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { owner = owner, routine = routine, methodName = methodName };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Predicate<Coroutine> match)
        {
            foreach (Coroutine c in coroutines.FindAll(match))
            {
                c.stopped = true;
                coroutines.Remove(c);
            }
        }

        private static bool ReadyToResume(Coroutine c)
        {
            if (c.stopped || c.finished || c.waitingForCoroutine || c.yieldFrame >= Time.frameCount) return false;
            if (c.yielded is WaitForEndOfFrame) return false;
            if (c.yielded is WaitForSeconds) return Time.time >= c.resumeAt;
            if (c.yielded is AsyncOperation op) return op.isDone;
            return true;
        }

        // Runs the coroutine to its next yield; a nested IEnumerator runs inside it, and a
        // finished coroutine resumes at once those that waited for it.
        private static void Step(Coroutine c)
        {
            while (true)
            {
                if (c.stopped || c.owner.destroyed) return;
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.stopped = true;
                    coroutines.Remove(c);
                    return;
                }
                if (c.stopped) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0) continue;
                    c.finished = true;
                    coroutines.Remove(c);
                    foreach (Coroutine waiter in c.waiters.ToArray())
                    {
                        waiter.waitingForCoroutine = false;
                        Step(waiter);
                    }
                    return;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine child)
                {
                    if (child.finished) continue;
                    c.waitingForCoroutine = true;
                    child.waiters.Add(c);
                    return;
                }
                c.yielded = y;
                c.yieldFrame = Time.frameCount;
                c.yieldedInsideFrame = inFrame && !endOfFramePhase;
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
        }
    }
}
