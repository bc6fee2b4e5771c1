/*
 * Stand-in for MonoMod's hook generator endpoint manager (MonoMod.RuntimeDetour.HookGen), not
 * MonoMod's own code: nothing is detoured. It keeps each hook by method, and each stand-in method
 * that can be hooked calls itself through Chain, so every hook gets the original (or the next hook)
 * first; the hook added last runs outermost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var list))
                hooks[method] = list = new List<Delegate>();
            list.Add(hookDelegate);
        }

        /// <summary>
        /// The original wrapped in each hook added for the method, in the order added.
        /// </summary>
        internal static T Chain<T>(MethodBase method, T original) where T : Delegate
        {
            var chain = original;
            if (hooks.TryGetValue(method, out var list))
                foreach (var hook in list)
                {
                    var parameters = typeof(T).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                    var arguments = parameters.Prepend<Expression>(Expression.Constant(chain, typeof(T)));
                    chain = Expression.Lambda<T>(Expression.Invoke(Expression.Constant(hook), arguments), parameters).Compile();
                }
            return chain;
        }
    }
}
