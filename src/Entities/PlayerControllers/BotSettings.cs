/*
 * Holds bot behaviour weights and derives timings and chances from them. Each weight defaults to
 * 0.5, and the getters turn the weights into values such as the low-HP threshold and attack
 * delays. FromSkill returns one of five presets, with accuracy rising from 0.1 to 1.0 and caution
 * falling from 0.6 to 0.2.
 */
namespace SquareHeroes.Entities.PlayerControllers
{
    public class BotSettings
    {
        public float Accuracy = 0.5f;
        public float Aggressive = 0.5f;
        public float Cautious = 0.5f;
        public float Greedy = 0.5f;
        public float ReactionSpeed = 0.5f;
        public float Vengeful = 0.5f;

        /// <summary>
        /// Shared instances indexed by BotSkill; changing a field on one returned by FromSkill
        /// changes it for every later caller with that skill.
        /// </summary>
        static BotSettings[] s_settings = new[]
            {
                new BotSettings {
                    Accuracy=0.1f,
                    Aggressive=0.1f,
                    ReactionSpeed=0.1f,
                    Vengeful=0.1f,
                    Cautious = 0.6f,
                    Greedy = 0.5f
                },
                new BotSettings {
                    Accuracy=0.4f,
                    Aggressive=0.2f,
                    ReactionSpeed=0.3f,
                    Vengeful=0.2f,
                    Cautious = 0.5f,
                    Greedy = 0.5f
                },
                new BotSettings {
                    Accuracy=0.5f,
                    Aggressive=0.5f,
                    ReactionSpeed=0.5f,
                    Vengeful=0.5f,
                    Cautious = 0.4f,
                    Greedy = 0.5f
                },
                new BotSettings {
                    Accuracy=0.8f,
                    Aggressive=0.7f,
                    ReactionSpeed=0.7f,
                    Vengeful=0.7f,
                    Cautious = 0.3f,
                    Greedy = 0.5f
                },
                new BotSettings {
                    Accuracy=1.0f,
                    Aggressive=0.9f,
                    ReactionSpeed=0.9f,
                    Vengeful=1.0f,
                    Cautious = 0.2f,
                    Greedy = 0.5f
                },

            };

        /// <summary>
        /// Cautious 0.6 gives 0.1 + 0.18 = 0.28, and Cautious 0.2 gives 0.16, so more cautious bots
        /// treat more HP as low.
        /// </summary>
        public float LowHPRatio { get { return 0.1f + 0.3f * Cautious; } }
        public float LowAmmoRatio { get { return 0.1f; } }
        /// <summary>
        /// ReactionSpeed 0.1 gives 2.35 and 0.9 gives 1.15.
        /// </summary>
        public float AttackDelayExplosive { get { return 2.5f - 1.5f * ReactionSpeed; } }
        public float AttackDelayMelee { get { return 1f -  ReactionSpeed; } }
        public float AttackDelayStandard { get { return 1f - ReactionSpeed; } }
        /// <summary>
        /// ReactionSpeed 0.9 gives 1.5 - 1.17 = 0.33.
        /// </summary>
        public float AttackDelayTargetChange { get { return 1.5f - ReactionSpeed * 1.3f; } }
        /// <summary>
        /// ReactionSpeed 1.0 gives 0.01, so the delay stays just above zero.
        /// </summary>
        public float AttackDelayWeaponChange { get { return 1f - ReactionSpeed * 0.99f; } }
        /// <summary>
        /// Aggressive 0.9 gives a 0.1 chance, and 0.1 gives 0.9.
        /// </summary>
        public double LookForHealthChance { get { return 1 - Aggressive; } }
        public double LookForAmmoChance { get { return 1 - Aggressive; } }

        public static BotSettings FromSkill(BotSkill skill)
        {
            // skill is used directly as an array index, so a value outside 0 to 4 throws
            // IndexOutOfRangeException.
            return s_settings[(int)skill];
        }
    }
}
