// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony does not have.
using System.Linq;
using System.Runtime.Loader;

namespace HarmonyLib {
    public static class HarmonyExtensions {
        /// <summary>
        /// Removes this instance's patches from the methods of this machine's load context only:
        /// every machine's plugin patches under the same id, with one shared Harmony.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) {
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(typeof(HarmonyExtensions).Assembly);
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
                if (AssemblyLoadContext.GetLoadContext(method.DeclaringType.Assembly) == context && Harmony.GetPatchInfo(method).Owners.Contains(harmony.Id))
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
        }
    }
}
