namespace Illagers
{
    /// <summary>
    /// The Vindicator's fixed numbers. Health and the three combo damages are `IllagerConfig`
    /// entries; everything else is a code constant.
    /// </summary>
    public static class VindicatorTuning
    {
        /// <summary>Hits in one combo: 1st, 2nd (shove), 3rd (knockdown), then the 1st again.</summary>
        public const int ComboLength = 3;

        /// <summary>Chase speed = WalkSpeed × this, applied once: 2.0 × 1.5 gives 3.0 m/s.</summary>
        public const float ChaseMultiplier = 1.5f;

        /// <summary>
        /// Seconds from one hit (or miss) to the next swing being ready. The code gives no value;
        /// 1 s is a plain choice, twice the 0.5 s swing.
        /// </summary>
        public const float AttackIntervalSeconds = 1f;

        /// <summary>
        /// Seconds between the robe getting stuck and the smash landing. The code gives no value;
        /// 0.5 s is a plain choice, the length of one swing.
        /// </summary>
        public const float StuckSmashArmSeconds = 0.5f;

        /// <summary>
        /// Damage of the smash to each player in reach. The code gives no value; 30 is a plain
        /// choice, the default of the 1st combo hit.
        /// </summary>
        public const int StuckSmashPlayerDamage = 30;

        // ---- Animation state names (must match the controller byte for byte) ----
        public const string AnimStateIdle = "Idle";
        public const string AnimStateWalk = "Walk";
        public const string AnimStateChase = "Chase";
        public const string AnimStateAttack = "Attack";

        /// <summary>Wraps any tier onto 0..2, the same way IllagerConfig.VindicatorComboDamageAt does.</summary>
        private static int HitIndex(int tier)
        {
            int i = tier % ComboLength;
            return i < 0 ? i + ComboLength : i;
        }

        /// <summary>Damage of the hit at this tier, read from the config (30 / 60 / 120 by default).</summary>
        public static int ComboDamageAt(int tier)
        {
            return IllagerConfig.VindicatorComboDamageAt(tier);
        }

        /// <summary>The 3rd hit (tier 2) is the heavy cut: it knocks down, and missing it resets the combo.</summary>
        public static bool IsHeavyCut(int tier)
        {
            return HitIndex(tier) == ComboLength - 1;
        }

        /// <summary>The voice of the hit at this tier: Hit1, Hit2, Hit3.</summary>
        public static VindicatorVoice HitVoiceAt(int tier)
        {
            switch (HitIndex(tier))
            {
                case 0: return VindicatorVoice.Hit1;
                case 1: return VindicatorVoice.Hit2;
                default: return VindicatorVoice.Hit3;
            }
        }

        /// <summary>One line for the load log, e.g. "30/60/120（第 3 刀击倒，挥空归零）".</summary>
        public static string ComboDamagePreview()
        {
            return $"{ComboDamageAt(0)}/{ComboDamageAt(1)}/{ComboDamageAt(2)}" +
                   "（第 2 刀击退，第 3 刀击倒，第 3 刀挥空归零）";
        }
    }
}
