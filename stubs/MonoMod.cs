// Stand-in for MonoMod.RuntimeDetour's Hook, which can't be had here (it patches method bodies at run time).
// Here a Hook goes into a registry keyed by the method; a stand-in method whose body may be hooked runs
// itself through Hook.Invoke, which wraps its plain body in the live hooks (the last added outermost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public partial class Hook : IDisposable
    {
        static readonly Dictionary<RuntimeMethodHandle, List<Hook>> hooks = new();
        readonly RuntimeMethodHandle method; readonly Type origType; readonly Func<Delegate, Delegate> wrap;
        public bool IsApplied { get; private set; }

        /// <summary>Applies at once. `to` takes the original (a delegate of the method's signature, with the
        /// instance first) followed by the method's arguments.</summary>
        public Hook(MethodBase from, Delegate to)
        {
            method = from.MethodHandle;
            var ps = to.Method.GetParameters();
            origType = ps[0].ParameterType;
            // wrap(inner) = (args) => to(inner, args): compiled once per hook.
            var inner = Expression.Parameter(typeof(Delegate));
            var args = ps.Skip(1).Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var call = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(to), new Expression[] { Expression.Convert(inner, origType) }.Concat(args)), args);
            wrap = Expression.Lambda<Func<Delegate, Delegate>>(call, inner).Compile();
            if (!hooks.TryGetValue(method, out var list)) hooks[method] = list = new List<Hook>();
            list.Add(this); IsApplied = true;
        }

        public void Dispose() { if (IsApplied && hooks.TryGetValue(method, out var list)) list.Remove(this); IsApplied = false; }

        /// <summary>For stand-in methods: `original` (the method's plain body, instance first) wrapped in the
        /// method's live hooks; with none, `original` itself.</summary>
        public static TDelegate Invoke<TDelegate>(MethodBase method, TDelegate original) where TDelegate : Delegate
        {
            if (!hooks.TryGetValue(method.MethodHandle, out var list) || list.Count == 0) return original;
            Delegate d = original;
            foreach (var h in list.ToList()) d = h.wrap(As(d, h.origType));
            return (TDelegate)As(d, typeof(TDelegate));
        }

        static Delegate As(Delegate d, Type type)
        {
            if (type.IsInstanceOfType(d)) return d;
            var ps = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            return Expression.Lambda(type, Expression.Invoke(Expression.Constant(d), ps), ps).Compile();
        }
    }
}
