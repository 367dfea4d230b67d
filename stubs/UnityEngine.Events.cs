// Stand-in for the Unity engine's events (UnityEngine.Events: UnityEventBase, UnityEvent, UnityEvent<T0>), which
// can't be had here. Persistent listeners (set in the editor in the game; here by the host with
// AddPersistentListener) name a target object and a method; Invoke calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public abstract partial class UnityEventBase
    {
        readonly List<(Object target, string method)> persistent = new List<(Object, string)>();
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        /// <summary>The editor's part: a listener saved with the event (the host's set-up).</summary>
        public void AddPersistentListener(Object target, string methodName) => persistent.Add((target, methodName));
        /// <summary>Calls each live persistent target's method, with the arguments if it takes them.</summary>
        protected void InvokePersistent(params object[] args)
        {
            foreach (var (target, method) in persistent.ToList())
            {
                if (!target) continue;
                var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length)
                    ?? target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                m?.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void Invoke() => InvokePersistent();
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 arg0) => InvokePersistent(arg0);
    }
}
