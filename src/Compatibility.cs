/*
 * Connects another loaded plugin's berserker death protection to the rescue flow, and filters the
 * local player's input while they are locked. CaptainCompatibility finds two of that plugin's
 * methods by reflection and patches them so they stand aside while the player is downed, forced to
 * die or in the Dead phase. It also exposes TryPreventDeath, which calls the death-prevention
 * check directly. DownedInputGuard blocks key, button and drop calls for a locked player. A
 * per-thread scope counter lets ReadSurrender and the engine's input update read keys anyway, and
 * InputPolicy names the keys and buttons that stay usable.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AttackRescue {
internal static class CaptainCompatibility {
    internal const string Id = "CaptainSkillTree.SkillTreeMod";
    /// <summary>
    /// Holds the other plugin's prefix only after both patches succeed; while it is null,
    /// TryPreventDeath returns false.
    /// </summary>
    static MethodInfo deathFallback;

    internal static void Install(Harmony harmony) {
        // Cleared first, so an Install that finds no plugin, or that throws, leaves no method from
        // an earlier call.
        deathFallback = null;
        if (!Chainloader.PluginInfos.ContainsKey(Id)) return;
        var assembly = Chainloader.PluginInfos[Id].Instance.GetType().Assembly;
        var skills = assembly.GetType("CaptainSkillTree.SkillTree.BerserkerSkills");
        var death = assembly.GetType("CaptainSkillTree.SkillTree.BerserkerSkills+Berserker_Player_OnDeath_Invincibility_Patch");
        var prevent = death == null ? null : AccessTools.Method(death, "Prefix", new[] { typeof(Player) });
        var passive = skills == null ? null : AccessTools.Method(skills, "CheckBerserkerPassiveSkill", new[] { typeof(Player), typeof(bool) });
        // Both methods are checked before either patch is applied, so an unsupported API throws
        // without leaving one method patched.
        if (prevent == null || prevent.ReturnType != typeof(bool) || !prevent.IsStatic || passive == null)
            throw new InvalidOperationException("Unsupported CaptainSkillTree berserker API; compatibility could not be installed.");
        harmony.Patch(prevent, prefix: new HarmonyMethod(typeof(CaptainCompatibility), nameof(DeathFallbackPrefix)));
        harmony.Patch(passive, prefix: new HarmonyMethod(typeof(CaptainCompatibility), nameof(PassiveCheckPrefix)));
        deathFallback = prevent;
        Plugin.Log.LogInfo("CaptainSkillTree berserker compatibility enabled.");
    }
    /// <summary>
    /// True only for the local player while the plugin instance exists and is Active, and then only
    /// if ForceDeath is set, the player is downed, or their network state is in the Dead phase; a
    /// null state counts as not dead.
    /// </summary>
    static bool Suppress(Player player) {
        var instance = Plugin.Instance;
        if (!(instance && instance.Active && player == Player.m_localPlayer)) return false;
        var state = instance.Net.For(player);
        return instance.ForceDeath || Plugin.Downed(player)
            || (state != null && state.Phase == RescuePhase.Dead);
    }
    /// <summary>
    /// While suppressed, the other plugin's prefix is skipped and reports true, the same value
    /// TryPreventDeath reads as "death not prevented".
    /// </summary>
    static bool DeathFallbackPrefix(Player __0, ref bool __result) {
        if (!Suppress(__0)) return true;
        __result = true;
        return false;
    }
    static bool PassiveCheckPrefix(Player __0) { return !Suppress(__0); }
    /// <summary>
    /// The other plugin's prefix returns false when it blocks a death, so the negation returns true
    /// exactly when that plugin saved the player. Suppressed players and any exception both yield
    /// false, and the exception is logged.
    /// </summary>
    internal static bool TryPreventDeath(Player player) {
        if (deathFallback == null || Suppress(player)) return false;
        try {
            return !(bool)deathFallback.Invoke(null, new object[] { player });
        } catch (Exception exception) {
            Plugin.Log.LogError("CaptainSkillTree death fallback failed; continuing rescue handling: " + exception);
            return false;
        }
    }
}

internal static class DownedInputGuard {
    /// <summary>
    /// Per-thread nesting depth; while it is above zero, the key and button prefixes pass every
    /// call through.
    /// </summary>
    [ThreadStatic] static int rescueInputScope;
    internal static bool ReadSurrender() {
        // The old value is restored rather than decremented, so nesting and exceptions leave the
        // counter as it was found.
        int old = rescueInputScope; rescueInputScope++;
        try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }
        finally { rescueInputScope = old; }
    }
    internal static void Install(Harmony harmony) {
        // The engine's InternalUpdate runs inside a scope, so its own polling is never blocked;
        // the finalizer restores the count even if it throws.
        harmony.Patch(AccessTools.Method(typeof(ZInput), "InternalUpdate"), prefix: new HarmonyMethod(typeof(DownedInputGuard), nameof(EnterRescueInput)),
            finalizer: new HarmonyMethod(typeof(DownedInputGuard), nameof(LeaveRescueInput)));
        // Each key query is patched in three overloads: Unity by KeyCode, Unity by key name, and
        // ZInput by KeyCode with a bool.
        foreach (var method in new[] { "GetKey", "GetKeyDown", "GetKeyUp" }) {
            harmony.Patch(AccessTools.Method(typeof(UnityEngine.Input), method, new[] { typeof(KeyCode) }), Hook(nameof(KeyCodePrefix)));
            harmony.Patch(AccessTools.Method(typeof(UnityEngine.Input), method, new[] { typeof(string) }), Hook(nameof(KeyNamePrefix)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), method, new[] { typeof(KeyCode), typeof(bool) }), Hook(nameof(KeyCodePrefix)));
        }
        foreach (var method in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
            harmony.Patch(AccessTools.Method(typeof(ZInput), method, new[] { typeof(string) }), Hook(nameof(ButtonPrefix)));
        harmony.Patch(AccessTools.Method(typeof(Humanoid), "DropItem"), Hook(nameof(DropPrefix)));
    }
    /// <summary>
    /// VeryHigh priority puts these prefixes ahead of other prefixes on the same methods.
    /// </summary>
    static HarmonyMethod Hook(string method) => new HarmonyMethod(typeof(DownedInputGuard), method) { priority = Priority.VeryHigh };
    static bool LocalLocked() => Plugin.Locked(Player.m_localPlayer);
    static void EnterRescueInput(out int __state) { __state = rescueInputScope; rescueInputScope++; }
    /// <summary>
    /// Returning the exception unchanged lets it propagate; the finalizer only restores the scope.
    /// </summary>
    static Exception LeaveRescueInput(Exception __exception, int __state) { rescueInputScope = __state; return __exception; }
    static bool KeyCodePrefix(KeyCode __0, ref bool __result) {
        // Outside a scope, a locked player gets false for every key except Escape and Tab, and the
        // original is skipped.
        if (!LocalLocked() || rescueInputScope > 0 || __0 == KeyCode.Escape || __0 == KeyCode.Tab) return true;
        __result = false; return false;
    }
    static bool KeyNamePrefix(string __0, ref bool __result) {
        if (!LocalLocked() || rescueInputScope > 0 || InputPolicy.AllowedKeyName(__0)) return true;
        __result = false; return false;
    }
    static bool ButtonPrefix(string __0, ref bool __result) {
        // For example, while the player is locked, GetButton("Jump") returns false, while
        // GetButton("Menu") reaches the original.
        if (!LocalLocked() || rescueInputScope > 0 || InputPolicy.AllowedButton(__0)) return true;
        __result = false; return false;
    }
    static bool DropPrefix(Humanoid __instance, ref bool __result) {
        // Applies to any locked Player, not only the local one.
        if (!(__instance is Player player) || !Plugin.Locked(player)) return true;
        __result = false; return false;
    }
}
}

internal static class InputPolicy {
    internal static bool AllowedKeyName(string key) {
        return string.Equals(key, "escape", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "tab", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool AllowedButton(string button) {
        // Case-sensitive exact match, unlike the key-name check above.
        return button == "Inventory" || button == "JoyInventory" || button == "Menu" || button == "JoyMenu";
    }
}
