// Stand-in for UnityEngine.Events (not Unity itself): UnityEvent with listeners added in code
// (a scene's persistent listeners are wired by the host the same way).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<Delegate> calls = new List<Delegate>();
        protected void Add(Delegate d) => calls.Add(d);
        protected void Remove(Delegate d) => calls.Remove(d);
        protected void Fire(params object[] args)
        {
            foreach (var d in calls.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { UnityHost.ReportException(e.InnerException); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        /// <summary>
        /// Only listeners added in code can be removed here, and this UnityEvent has no
        /// RemoveListener, unlike Unity's, which has RemoveListener and RemoveAllListeners.
        /// </summary>
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() => Fire();
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Fire(arg0, arg1);
    }
}
