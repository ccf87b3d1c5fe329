/*
 * Holds the six tuning values of the bloom effect and a static table of three presets, indexed by
 * the integer constants. SetLerping writes a per-field linear blend of two settings into this
 * instance. SetFrom copies one set by calling SetLerping with amount 0. The presets are shared
 * instances: copying from them leaves them untouched, but assigning to an entry's fields changes
 * it for every later reader.
 */
using Microsoft.Xna.Framework;

namespace SquareHeroes.PostProcess
{
    /// <summary>
    /// Parameters of the bloom passes, with the presets PostProcessManager lerps between.
    /// </summary>
    public class BloomSettings
    {
        /// <summary>
        /// Indices into PresetSettings, so their values must match the array order. For example,
        /// Nuke = 2 picks the third entry, with threshold 0 and bloom intensity 3.
        /// </summary>
        public const int Default = 0;
        public const int Desaturated = 1;
        public const int Nuke = 2;

        public static BloomSettings[] PresetSettings =
        {
            new BloomSettings(0.25f, 4f, 1.25f, 1f, 1f, 1f),
            new BloomSettings(0.5f, 8f, 2f, 1f, 0f, 0f),
            new BloomSettings(0f, 6f, 3f, 1.5f, 1.5f, 1f),
        };

        /// <summary>Brightness (0-1) a pixel needs before it blooms.</summary>
        public float BloomThreshold;
        public float BlurAmount;
        public float BloomIntensity;
        public float BaseIntensity;
        public float BloomSaturation;
        public float BaseSaturation;

        public BloomSettings()
        {
        }

        public BloomSettings(float bloomThreshold, float blurAmount, float bloomIntensity,
            float baseIntensity, float bloomSaturation, float baseSaturation)
        {
            BloomThreshold = bloomThreshold;
            BlurAmount = blurAmount;
            BloomIntensity = bloomIntensity;
            BaseIntensity = baseIntensity;
            BloomSaturation = bloomSaturation;
            BaseSaturation = baseSaturation;
        }

        public void SetFrom(BloomSettings other)
        {
            // Lerp with amount 0 returns its first argument exactly, so passing other as both ends
            // copies each field.
            SetLerping(other, other, 0f);
        }

        public void SetLerping(BloomSettings from, BloomSettings to, float amount)
        {
            // MathHelper.Lerp does not clamp, so amounts outside 0..1 extrapolate. For example,
            // threshold from 0.25 to 0.5 at amount 0.5 gives 0.375. Each line reads both ends
            // before writing its own field, so from or to may be this instance.
            BloomThreshold = MathHelper.Lerp(from.BloomThreshold, to.BloomThreshold, amount);
            BlurAmount = MathHelper.Lerp(from.BlurAmount, to.BlurAmount, amount);
            BloomIntensity = MathHelper.Lerp(from.BloomIntensity, to.BloomIntensity, amount);
            BaseIntensity = MathHelper.Lerp(from.BaseIntensity, to.BaseIntensity, amount);
            BloomSaturation = MathHelper.Lerp(from.BloomSaturation, to.BloomSaturation, amount);
            BaseSaturation = MathHelper.Lerp(from.BaseSaturation, to.BaseSaturation, amount);
        }
    }
}
