using Gnomic.Anim;
using Gnomic.Entities;

namespace SquareHeroes.Entities
{
    public class ExplosionSettings : ClipEntity3DSettings
    {
        public ExplosionSettings()
        {
            EntityClass = "SquareHeroes.Entities.Explosion, SquareHeroesTypes";
        }
    }

    /// <summary>
    /// Pooled explosion visual. It plays its default animation once and deactivates itself when
    /// the animation ends; the damage is dealt by LevelScreen.DoExplosion, not here.
    /// </summary>
    public class Explosion : ClipEntity3D
    {
        public ExplosionSettings Settings;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<ExplosionSettings>(settings);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            if (!string.IsNullOrEmpty(Settings.DefaultAnim))
                ClipInstance.Play(Settings.DefaultAnim, false);
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Deactivating hands the explosion back to the pool through its Deactivated event.
            if (ClipInstance.CurrentAnim == null || ClipInstance.CurrentAnim.PlayingState == AnimPlayingState.Finished)
                Deactivate();
        }
    }
}
