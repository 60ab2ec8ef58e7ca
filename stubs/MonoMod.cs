// Stand-in for MonoMod's HookGen endpoint manager, which the registry does not serve: Add and Remove of hooks on
// instance methods with no parameters, detoured for real with Harmony. While a hook is added it runs in place of the
// method and gets orig, which runs the hook added before it or, for the first, the method's own body.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen {
	public static class HookEndpointManager {
		static readonly Harmony harmony = new("MonoMod.RuntimeDetour.HookGen");
		static readonly Dictionary<MethodBase, List<Delegate>> hooks = new();
		// The method whose next call runs its own body.
		[ThreadStatic] static MethodBase bypass;

		public static void Add(MethodBase method, Delegate hook) {
			if(!hooks.TryGetValue(method, out List<Delegate> list)) {
				hooks[method] = list = new();
				harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
			}
			list.Add(hook);
		}

		// Takes off a hook equal to the one given.
		public static void Remove(MethodBase method, Delegate hook) => hooks.GetValueOrDefault(method)?.Remove(hook);

		static bool Prefix(MethodBase __originalMethod, object __instance) {
			if(__originalMethod.Equals(bypass)) {
				bypass = null;
				return true;
			}
			List<Delegate> list = hooks[__originalMethod];
			if(list.Count == 0) {
				return true;
			}
			Call(__originalMethod, list.Count - 1, __instance);
			return false;
		}

		static void Call(MethodBase method, int index, object self) {
			if(index < 0) {
				bypass = method;
				method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
				return;
			}
			Delegate hook = hooks[method][index];
			Action<object> next = obj => Call(method, index - 1, obj);
			Delegate orig = Delegate.CreateDelegate(hook.Method.GetParameters()[0].ParameterType, next.Target, next.Method);
			hook.DynamicInvoke(orig, self);
		}
	}
}
