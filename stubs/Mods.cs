// Stand-ins for the two other mods that the plugin names: a revival mod it conflicts with, and CaptainSkillTree's berserker death prevention.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BalrondSecondChance {
    [BepInPlugin("balrond.astafaraios.BalrondSecondChance", "BalrondSecondChance", "1.0.0")]
    public sealed class Launch : BaseUnityPlugin { }
}

namespace CaptainSkillTree {
    [BepInPlugin("CaptainSkillTree.SkillTreeMod", "CaptainSkillTree", "1.0.0")]
    public sealed class SkillTreeMod : BaseUnityPlugin {
        private void Awake() {
            new Harmony("CaptainSkillTree.SkillTreeMod").Patch(AccessTools.Method(typeof(Player), nameof(Player.OnDeath)),
                prefix: new HarmonyMethod(typeof(SkillTree.BerserkerSkills.Berserker_Player_OnDeath_Invincibility_Patch), "Prefix"));
        }
    }
}

namespace CaptainSkillTree.SkillTree {
    public static class BerserkerSkills {
        public const float CooldownSeconds = 5f;
        private static readonly Dictionary<Player, float> readyAt = new Dictionary<Player, float>();
        /// <summary>
        /// True when the passive is off cooldown; startCooldown puts it on cooldown.
        /// </summary>
        public static bool CheckBerserkerPassiveSkill(Player player, bool startCooldown) {
            float at;
            if (readyAt.TryGetValue(player, out at) && Time.realtimeSinceStartup < at) return false;
            if (startCooldown) readyAt[player] = Time.realtimeSinceStartup + CooldownSeconds;
            return true;
        }
        public static class Berserker_Player_OnDeath_Invincibility_Patch {
            /// <summary>
            /// Prevents the death, leaving the player at 1 health, while the passive is ready.
            /// </summary>
            public static bool Prefix(Player __instance) {
                if (!CheckBerserkerPassiveSkill(__instance, true)) return true;
                __instance.m_isDead = false; __instance.SetHealth(1f); UnityEngine.Debug.Log("Berserker passive prevented a death");
                return false;
            }
        }
    }
}
