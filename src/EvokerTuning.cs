/*
 * Holds the evoker's fixed tuning values, a per-moon totem heal table and a text summary, plus the
 * index layout of a flat fang payload. Preview mixes live config entries (health, engage range,
 * cooldowns, fang damage, totem odds and range) with the constants here. Its summary therefore
 * tracks config for those values but shows the compiled constants for everything else.
 * EvokerFangPayload describes an array with a fixed header followed by a fixed number of entries
 * per fang.
 */
using UnityEngine;

namespace Illagers
{
    public static class EvokerTuning
    {
        public const int MaxHealth = 250;
        public const float EngageRange = 10f;
        
        public const int SummonCount = 3;
        public const float SummonCooldown = 20f;
        public const float FangCooldown = 5f;
        public const float PreCastGap = 1.5f;
        public const float CastDuration = 1f;
        public const float NearFormationRange = 3f;
        public const int InnerRingCount = 6;
        public const int OuterRingCount = 10;
        public const float OuterRingRadius = 3f;
        public const float InnerRingRadius = 2f;
        public const int LineFangCount = 16;
        public const float FarReachMeters = 15f;
        public const float FangGroundHeightTolerance = 2.5f;
        public const float FangDelay = 0.5f;
        public const float FangInterval = 0.05f;
        public const int FangDamage = 50;
        public const int FangEnemyDamage = 50;
        public const float FangHitCooldownSeconds = 0.2f;

        /// <summary>0.25 s animated rise.</summary>
        public const float FangRiseSeconds = 0.25f;
        /// <summary>0.4 s hold exposed at full stick height.</summary>
        public const float FangHoldSeconds = 0.4f;
        /// <summary>0.3 s animated sink back to the ground.</summary>
        public const float FangRetractSeconds = 0.3f;
        /// <summary>+0.5 Y from stick anchor.</summary>
        public const float FangHitVolumeYOffset = 0.5f;
        public const float TotemDropChance = 0.2f;
        public const float TotemRangeMultiplier = 5f;
        public const float TotemReviveSeconds = 2.5f;

        public const string AnimStateStand = "Stand";
        public const string AnimStateWalk = "Walk";
        public const string AnimStateCast = "Cast";

        /// <summary>
        /// The two arrays are indexed in parallel by moon level 0 to 4. They must keep the same
        /// length, because ClampMoonLevel bounds both lookups by the percent array's length alone.
        /// </summary>
        private static readonly float[] TotemHealPercentByMoon = { 0.5f, 0.45f, 0.40f, 0.30f, 0.25f };
        private static readonly string[] TotemHealMoonNames = { "无月亮", "新月", "半月", "满月", "超级月亮" };

        /// <summary>
        /// Clamps out-of-range levels to the ends, so -1 becomes 0 and 7 becomes 4, and lookups
        /// never go out of bounds.
        /// </summary>
        private static int ClampMoonLevel(int moonLevel)
        {
            if (moonLevel < 0) return 0;
            if (moonLevel >= TotemHealPercentByMoon.Length) return TotemHealPercentByMoon.Length - 1;
            return moonLevel;
        }

        public static float TotemHealPercentForMoon(int moonLevel)
        {
            return TotemHealPercentByMoon[ClampMoonLevel(moonLevel)];
        }

        public static string TotemHealMoonName(int moonLevel)
        {
            return TotemHealMoonNames[ClampMoonLevel(moonLevel)];
        }

        /// <summary>
        /// Joins every level as its name plus its percent with "P0" formatting, which multiplies by
        /// 100 and rounds to whole numbers. For example, 0.45f is shown as forty-five percent in
        /// the current culture's format.
        /// </summary>
        public static string TotemHealPreview()
        {
            string s = "";
            for (int i = 0; i < TotemHealPercentByMoon.Length; i++)
            {
                if (i > 0) s += " / ";
                s += TotemHealMoonNames[i] + " " + TotemHealPercentByMoon[i].ToString("P0");
            }
            return s;
        }

        /// <summary>
        /// Reads each config Value at call time, so calling this after config changes shows the new
        /// values. The cast-phase and spell enum members are printed as integers to show their
        /// numeric order.
        /// </summary>
        public static string Preview()
        {
            int health = IllagerConfig.EvokerHealth.Value;
            float engage = IllagerConfig.EvokerEngageRange.Value;
            float summonCd = IllagerConfig.EvokerSummonCooldown.Value;
            float fangCd = IllagerConfig.EvokerFangCooldown.Value;
            int fangDmg = IllagerConfig.EvokerFangDamage.Value;
            float totemChance = IllagerConfig.TotemDropChance.Value;
            float totemRange = IllagerConfig.TotemRangeMultiplier.Value;
            return string.Format("血量={0}，接敌≤{1:F1}m", health, engage)
                + string.Format("，节拍={0:F1}s 空档 + {1:F1}s 施法（CD：召唤 {2:F0}s / 地刺 {3:F0}s）", PreCastGap, CastDuration, summonCd, fangCd)
                + string.Format("，召唤={0}只", SummonCount)
                + string.Format("，地刺={0}（对玩家与对怪同源；延迟 {1:F1}s + {2:F2}s×n，受击跨根冷却 {3:F1}s", fangDmg, FangDelay, FangInterval, FangHitCooldownSeconds)
                + string.Format("；近圆阵 R{0:F1}/{1:F1} {2}+{3} 根", InnerRingRadius, OuterRingRadius, InnerRingCount, OuterRingCount)
                + string.Format(" / 远直线 {0} 根 {1:F0}m，分界 {2:F1}m）", LineFangCount, FarReachMeters, NearFormationRange)
                + string.Format("，图腾掉落={0:P0}（范围×{1:F0}，复活充能 {2:F1}s）", totemChance, totemRange, TotemReviveSeconds)
                + "，回血=按关卡月亮（" + TotemHealPreview() + "）"
                + string.Format("，协议序（Phase/Spell）={0}/{1}/{2}", (int)EvokerCastPhase.None, (int)EvokerCastPhase.Gap, (int)EvokerCastPhase.Casting)
                + string.Format(" · {0}/{1}/{2}", (int)EvokerSpell.None, (int)EvokerSpell.Summon, (int)EvokerSpell.Fang);
        }
    }

    /// <summary>
    /// The Idx constants are positions within the header. FangDelay through FangYaw are offsets
    /// within one fang's group of FieldsPerFang entries.
    /// </summary>
    public static class EvokerFangPayload
    {
        public const int HeaderCount = 6;
        public const int FieldsPerFang = 5;
        public const int IdxLevelGeneration = 0;
        public const int IdxCasterViewId = 1;
        public const int IdxCasterOwnerTag = 2;
        public const int IdxSpawnGeneration = 3;
        public const int IdxCastSequence = 4;
        public const int IdxFangCount = 5;
        public const int FangDelay = 0;
        public const int FangX = 1;
        public const int FangY = 2;
        public const int FangZ = 3;
        public const int FangYaw = 4;

        /// <summary>
        /// For example, 3 fangs need 6 + 3 × 5 = 21 entries. The 16-fang line needs 6 + 16 × 5 =
        /// 86, and the 6 inner plus 10 outer ring fangs also total 16, so they need 86 as well.
        /// </summary>
        public static int ExpectedLength(int fangCount)
        {
            return HeaderCount + fangCount * FieldsPerFang;
        }
    }
}
