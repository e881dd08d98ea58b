// Stand-in for the host's patch manager: it calls each [PatchShim] class's static Patch(PatchContext),
// then applies the prefixes and suffixes gathered there with Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Torch.Utils;

namespace Torch.Managers.PatchManager
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PatchShimAttribute : Attribute
    {
    }

    public class MethodRewritePattern
    {
        public List<MethodInfo> Prefixes { get; } = new List<MethodInfo>();
        public List<MethodInfo> Suffixes { get; } = new List<MethodInfo>();
    }

    public class PatchContext
    {
        internal readonly Dictionary<MethodBase, MethodRewritePattern> Patterns = new Dictionary<MethodBase, MethodRewritePattern>();

        public MethodRewritePattern GetPattern(MethodBase method)
        {
            if (!Patterns.TryGetValue(method, out var pattern))
                Patterns[method] = pattern = new MethodRewritePattern();
            return pattern;
        }
    }

    public class PatchManager
    {
        private readonly Harmony _harmony = new Harmony("torch.patchmanager");

        /// <summary>Patches applied before by this manager are taken off first, so each applies once.</summary>
        public void ApplyPatches(Assembly assembly)
        {
            _harmony.UnpatchAll(_harmony.Id);
            var context = new PatchContext();
            foreach (var shim in assembly.GetLoadableTypes().Where(t => t.GetCustomAttribute<PatchShimAttribute>() != null))
                shim.GetMethod("Patch", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(null, new object[] { context });

            foreach (var pattern in context.Patterns)
            {
                foreach (var prefix in pattern.Value.Prefixes)
                    _harmony.Patch(pattern.Key, prefix: new HarmonyMethod(prefix));
                foreach (var suffix in pattern.Value.Suffixes)
                    _harmony.Patch(pattern.Key, postfix: new HarmonyMethod(suffix));
            }
        }
    }
}

namespace Torch.Utils
{
    public static class ReflectionExtensions
    {
        /// <summary>The WPF pages' types can't load on this machine; the host goes on with the others.</summary>
        internal static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public static T GetPrivateField<T>(this object obj, string fieldName) =>
            (T)obj.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);
    }
}
