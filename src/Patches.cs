/*
 * Harmony patches keep a downed local player alive and inert, and turn the local player's hits on
 * a downed player into rescue requests. Melee, area and projectile hits open a HitContext in
 * DirectHit.Current, and finalizers restore the previous one. RescueHitPatch reads that context,
 * sends at most one Request.Hit per target per context, and cancels all damage to downed players.
 * Other patches pass connections to the network component, route deaths to InterceptDeath, stop
 * monsters targeting downed players, and cancel movement and actions for locked players.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AttackRescue;

/// <summary>
/// Data for one attack: a token, whether it is ranged, and the player IDs already reported, so one
/// swing or projectile reports each target once.
/// </summary>
internal sealed class HitContext {
    internal Player Attacker;
    internal string Token;
    internal bool Ranged;
    internal readonly HashSet<long> Targets = new HashSet<long>();
}
internal static class DirectHit {
    /// <summary>
    /// The attack scope currently running on this thread; outside a scope it is null and
    /// RescueHitPatch sends nothing.
    /// </summary>
    [ThreadStatic] internal static HitContext Current;
    internal static bool RescuePair(Character attacker, Character target) {
        // True only when the attacker opened the current context, is the local player, differs
        // from the target, and the target is a downed Player.
        return Current != null && attacker == Current.Attacker && attacker != target
            && attacker == Player.m_localPlayer && Plugin.Downed(target as Player);
    }
    /// <summary>
    /// Keyed by projectile instance without keeping it alive, so repeated hits by one projectile
    /// share a token and target set.
    /// </summary>
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, HitContext> Projectiles =
        new System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, HitContext>();
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
internal static class ConnectPatch {
    /// <summary>
    /// The network component registers the peer before the original runs and sends its hello after.
    /// </summary>
    static void Prefix(ZNetPeer peer) { Plugin.Instance.Net.NewConnection(peer); }
    static void Postfix(ZNetPeer peer) { Plugin.Instance.Net.SendHello(peer); }
}

[HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
internal static class VersionPatch {
    /// <summary>
    /// Returning false skips the game's own peer-info handling.
    /// </summary>
    static bool Prefix(ZRpc rpc, ZPackage pkg) { return Plugin.Instance.Net.GatePeerInfo(rpc, pkg); }
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
internal static class CheckDeathPatch {
    [HarmonyPriority(Priority.VeryHigh)]
    static bool Prefix(Character __instance) {
        // Only the local player at zero health or below who is not already dead is intercepted;
        // everything else reaches the original.
        if (!(__instance is Player p) || p != Player.m_localPlayer || __instance.GetHealth() > 0f || p.IsDead())
            return true;
        return Plugin.Instance.InterceptDeath(p);
    }
}
[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class DeathPatch {
    [HarmonyPriority(Priority.VeryHigh)]
    static bool Prefix(Player __instance) { return Plugin.Instance.InterceptDeath(__instance); }
}
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class DotGuardPatch {
    /// <summary>
    /// A protected player skips ApplyDamage entirely.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    static bool Prefix(Character __instance) { return !Plugin.Protected(__instance as Player); }
}
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class DamageGuardPatch {
    /// <summary>
    /// The same guard applies on the damage RPC handler.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    static bool Prefix(Character __instance) { return !Plugin.Protected(__instance as Player); }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class RescueHitPatch {
    [HarmonyPriority(Priority.VeryHigh)]
    static bool Prefix(Character __instance, HitData hit) {
        var target = __instance as Player;
        // Players who are not downed take damage normally; every hit on a downed player ends in
        // the final return false.
        if (!Plugin.Downed(target)) return true;
        var c = DirectHit.Current;
        // The hit counts only if it comes from the unlocked local player who opened the current
        // context and is not the target.
        if (c != null && c.Attacker && c.Attacker == Player.m_localPlayer && c.Attacker != target
            && !Plugin.Locked(c.Attacker) && hit.GetAttacker() == c.Attacker) {
            if (hit.m_hitType == HitData.HitType.PlayerHit || hit.m_hitType == HitData.HitType.Undefined) {
                var state = Plugin.Instance.Net.For(target);
                // For example, an area attack that reaches the same downed player twice sends one
                // Hit, carrying the episode, token, total damage and ranged flag.
                if (state != null && c.Targets.Add(target.GetPlayerID()))
                    Plugin.Instance.Net.Send(Request.Hit, target.GetPlayerID(), state.Episode, c.Token, hit.GetTotalDamage(), c.Ranged);
            }
        }
        return false;
    }
}
[HarmonyPatch]
internal static class MeleeScopePatch {
    static void Prefix(Humanoid ___m_character, out HitContext __state) {
        // The outer context is saved and restored by the finalizer, so nested scopes unwind and an
        // exception leaves no stale context.
        __state = DirectHit.Current;
        // The attacker is null for non-player characters, which RescueHitPatch then rejects.
        DirectHit.Current = new HitContext { Attacker = ___m_character as Player, Token = Guid.NewGuid().ToString("N") };
    }
    static Exception Finalizer(Exception __exception, HitContext __state) { DirectHit.Current = __state; return __exception; }
    static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
        yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
    }
}
[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
internal static class ProjectileScopePatch {
    static void Prefix(Projectile __instance, Character ___m_owner, out HitContext __state) {
        __state = DirectHit.Current;
        // The context is created on the projectile's first hit; the attacker is refreshed from its
        // owner on every hit.
        var c = DirectHit.Projectiles.GetValue(__instance, p => new HitContext { Token = Guid.NewGuid().ToString("N"), Ranged = true });
        c.Attacker = ___m_owner as Player;
        DirectHit.Current = c;
    }
    static Exception Finalizer(Exception __exception, HitContext __state) { DirectHit.Current = __state; return __exception; }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class FriendlyTargetPatch {
    static void Postfix(Character a, Character b, ref bool __result) {
        // An active rescue pair is reported as enemies; otherwise a non-player and a downed player
        // are never enemies, in either order.
        if (DirectHit.RescuePair(a, b)) { __result = true; return; }
        if (!(a is Player) && Plugin.Downed(b as Player)) { __result = false; return; }
        if (!(b is Player) && Plugin.Downed(a as Player)) __result = false;
    }
}
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class DropDownedTargetPatch {
    static void Prefix(MonsterAI __instance, ref Character ___m_targetCreature, ref float ___m_updateTargetTimer, ref bool ___m_beenAtLastPos) {
        if (!Plugin.Downed(___m_targetCreature as Player)) return;
        // The monster drops its target and resets its timer, then SetAlerted(false) is invoked
        // through reflection.
        ___m_targetCreature = null; ___m_updateTargetTimer = 0f; ___m_beenAtLastPos = true;
        AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(__instance, new object[] { false });
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class ControlsPatch {
    static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
        ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
        ref bool autoRun, ref bool dodge) {
        if (!Plugin.Locked(__instance)) return;
        movedir = Vector3.zero;
        // Every action flag is cleared before the original runs, so a locked player's input does
        // nothing.
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
}
[HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
internal static class MovementPatch {
    static void Postfix(Character __instance) {
        // After each fixed update, a locked player's move direction is zeroed and StopMovement is
        // called again.
        if (Plugin.Locked(__instance as Player)) { __instance.SetMoveDir(Vector3.zero); __instance.StopMovement(); }
    }
}
[HarmonyPatch]
internal static class BlockActionsPatch {
    /// <summary>
    /// These void actions are skipped entirely for a locked player.
    /// </summary>
    static bool Prefix(Humanoid __instance) { return !Plugin.Locked(__instance as Player); }
    static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem));
        yield return AccessTools.Method(typeof(Player), nameof(Player.Interact));
        yield return AccessTools.Method(typeof(Player), nameof(Player.PlacePiece));
        yield return AccessTools.Method(typeof(Player), "Dodge");
    }
}
[HarmonyPatch]
internal static class BlockBooleanActionsPatch {
    /// <summary>
    /// These bool actions report false for a locked player without running.
    /// </summary>
    static bool Prefix(Humanoid __instance, ref bool __result) {
        if (!Plugin.Locked(__instance as Player)) return true;
        __result = false; return false;
    }
    static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Humanoid), "StartAttack");
        yield return AccessTools.Method(typeof(Player), "ConsumeItem");
        yield return AccessTools.Method(typeof(Player), nameof(Player.TeleportTo));
        yield return AccessTools.Method(typeof(Player), nameof(Player.RemovePiece));
        yield return AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece));
    }
}
