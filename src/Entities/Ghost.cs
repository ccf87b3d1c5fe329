/*
 * Moves a ghost entity in a straight line from a start point to a target point, dragging its
 * player along and trailing a particle emitter. Initialize builds the emitter from the settings'
 * particle file. SetPlayer and SetTarget must be called before the ghost updates. Activation
 * restarts the trail at the ghost's current position, and each Update advances the ghost, copies
 * its position to the player and moves the emitter with it.
 */
namespace SquareHeroes.Entities
{
    using Gnomic;
    using Gnomic.Anim;
    using Gnomic.Entities;
    using Gnomic.Util;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;

    public class GhostSettings : ClipEntity3DSettings
    {
        [ContentSerializer(Optional = true)]
        public string ParticlesFile = "Particles/EnergyTrail";

        public GhostSettings()
        {
            EntityClass = "SquareHeroes.Entities.Ghost, SquareHeroesTypes";
        }
    }

    public class Ghost : ClipEntity3D
    {
        private float ellapsed = 0f;
        private Vector2 start;
        private Vector2 target;
        private Player player;
        private ParticleEmitterEntity particles;

        public Ghost()
        {
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            var particlesSettings = new ParticleEmitterSettings(((GhostSettings) Settings).ParticlesFile)
            {
                UseScaleAsRegion = true,
                Scale = new Vector3(1, 1, 0),
                DrawGroup = 3
            };
            particles = (ParticleEmitterEntity) particlesSettings.CreateEntity();
            particles.Initialize(parentScreen);
        }

        public void SetPlayer(Player player)
        {
            this.player = player;
        }

        public void SetTarget(Vector2 startPos, Vector2 targetPos)
        {
            Position = startPos;
            start = startPos;
            target = targetPos;
            Vector2 awayFromTarget = startPos - targetPos;
            awayFromTarget.Normalize();
            // The ghost faces away from the target, turned a further quarter turn.
            Rotation = VectorUtils.GetRotationAngle(awayFromTarget) + MathHelper.PiOver2;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            ellapsed = 0;
            particles.Position = Position3D;
            particles.ResetSystem();
            particles.EnableEmitter(true);
            particles.Activate();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            // Lets the existing particles run out instead of cutting the trail off.
            particles.DeactivateWhenCurrentParticlesExpire();
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            ellapsed += dt;
            // Dividing the elapsed time by 2 makes the trip take two seconds: after 1 second the
            // ghost is halfway.
            Position = Vector2.Lerp(start, target, ellapsed / 2);
            player.Position = Position;
            particles.Position = Position3D;
        }
    }
}
