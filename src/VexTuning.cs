namespace Illagers
{
    // Vex's own numbers are code constants, not `IllagerConfig` entries; only melee damage
    // and attack cooldown in the load-log summary are read from the config.
    public static class VexTuning
    {
        // ---- Numbers ----

        /// <summary>Max health.</summary>
        public const int MaxHealth = 15;

        /// <summary>Vex lifetime in seconds.</summary>
        public const float LifetimeSeconds = 25f;

        /// <summary>Grace before Vex starts hurting itself, in seconds.</summary>
        public const float SelfDamageGraceSeconds = 20f;

        /// <summary>Self-damage per second once past the grace.</summary>
        public const float SelfDamagePerSecond = 3f;

        /// <summary>How often the self-damage tick lands, in seconds.</summary>
        public const float SelfDamageInterval = 1f;

        /// <summary>Contact damage.</summary>
        public const int AttackDamage = 15;

        /// <summary>Horizontal melee reach, in metres.</summary>
        public const float MeleeReachMeters = 1f;

        /// <summary>Seconds after a contact swing before the next may start.</summary>
        public const float MeleeCooldownSeconds = 6f;

        /// <summary>Fallback upper bound on a swing's duration, in seconds.</summary>
        public const float MeleeSwingFallbackSeconds = 2f;

        /// <summary>Radius of the melee hit check, in metres.</summary>
        public const float MeleeHitRadius = 0.8f;

        /// <summary>Player radius used by the melee check, in metres.</summary>
        public const float MeleePlayerRadius = 0.4f;

        // ---- Animation state names (must match the AnimatorController byte-for-byte) ----
        // The controller (`Vex.controller`) has two states: `Fly` and `Attack`.

        /// <summary>The default state: flying.</summary>
        public const string AnimStateFly = "Fly";

        /// <summary>The attack state.</summary>
        public const string AnimStateAttack = "Attack";

        /// <summary>One-line tuning summary for the load log.</summary>
        public static string Preview()
        {
            // The summary reads damage and cooldown from the config, so it can differ from
            // AttackDamage and MeleeCooldownSeconds above.
            int dmg = IllagerConfig.VexDamage.Value;
            float cd = IllagerConfig.VexAttackCooldown.Value;
            // With these numbers an unhurt Vex loses 15 health between 20s and 25s (5s × 3), which
            // is MaxHealth and ends exactly at LifetimeSeconds.
            return $"血量={MaxHealth}，寿命={LifetimeSeconds:F0}s"
                + $"（{SelfDamageGraceSeconds:F0}s 后每秒自损 {SelfDamagePerSecond:F0}）"
                + "，移动=原版（SlowMouth 悬浮 + NavMeshAgent 寻路）"
                + $"，近战：每次 {dmg}，间隔 {cd:F1}s"
                + $"（起手与命中都用**水平**距离 {MeleeReachMeters:F1}m；高度差不参与判定），无掉落";
        }
    }
}
