// Stand-in for MonoMod.RuntimeDetour: hooks are handed on to Lib.Harmony, which patches the target method so
// that every call of it runs the newest hook; each hook's orig calls the next one, the last the method itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using MonoMod.RuntimeDetour.HookGen;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// Only stores the method and the hook. MonoMod's Hook applies itself on construction by
        /// default, but here nothing is patched until Apply is called.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => HookEndpointManager.Add(from, to);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // The method whose next call is the chain's own call of the original, which the prefix lets through.
        [ThreadStatic]
        private static MethodBase calledThrough;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Insert(0, hook);
        }

        public static void Remove(MethodBase method, Delegate hook) => hooks[method].Remove(hook);

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (calledThrough == __originalMethod)
            {
                calledThrough = null;
                return true;
            }
            Delegate[] chain = hooks[__originalMethod].ToArray();
            if (chain.Length == 0)
            {
                return true;
            }
            Call(__originalMethod, chain, 0, __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray());
            return false;
        }

        private static void Call(MethodBase method, Delegate[] chain, int index, object[] args)
        {
            if (index == chain.Length)
            {
                calledThrough = method;
                method.Invoke(method.IsStatic ? null : args[0], BindingFlags.DoNotWrapExceptions, null, method.IsStatic ? args : args.Skip(1).ToArray(), null);
                return;
            }
            MethodInfo invoke = chain[index].GetType().GetMethod("Invoke");
            Type origType = invoke.GetParameters()[0].ParameterType;
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Action<object[]> next = nextArgs => Call(method, chain, index + 1, nextArgs);
            Expression body = Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            Delegate orig = Expression.Lambda(origType, body, parameters).Compile();
            invoke.Invoke(chain[index], BindingFlags.DoNotWrapExceptions, null, args.Prepend(orig).ToArray(), null);
        }
    }
}
