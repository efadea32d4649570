// Stand-in for Unity's UnityEngine.MonoBehaviour: scripts with coroutines and Invoke, driven by EngineHost.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awakeCalled;
        internal bool onEnableCalled;
        internal bool startCalled;

        public bool useGUILayout { get; set; } = true;

        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(IEnumerator routine) { return EngineHost.StartCoroutine(this, routine, null); }

        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = EngineHost.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator routine = (IEnumerator)m.Invoke(this, value == null ? null : new[] { value });
            return EngineHost.StartCoroutine(this, routine, methodName);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) EngineHost.Stop(c => c == routine && c.owner == this); }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) EngineHost.Stop(c => c.routine == routine && c.owner == this); }
        public void StopCoroutine(string methodName) { EngineHost.Stop(c => c.methodName == methodName && c.owner == this); }
        public void StopAllCoroutines() { EngineHost.Stop(c => c.owner == this); }

        public void Invoke(string methodName, float time) { EngineHost.AddInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { EngineHost.AddInvoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { EngineHost.invokes.RemoveAll(i => i.owner == this); }
        public void CancelInvoke(string methodName) { EngineHost.invokes.RemoveAll(i => i.owner == this && i.methodName == methodName); }
        public bool IsInvoking() { return EngineHost.invokes.Exists(i => i.owner == this); }
        public bool IsInvoking(string methodName) { return EngineHost.invokes.Exists(i => i.owner == this && i.methodName == methodName); }
    }
}
