// Stand-in for the Gnomic engine's particle emitters (Gnomic.Entities). Particle art is not
// available: emitters draw nothing, but they activate, emit for their burst time, let their
// particles live out their duration and then deactivate as the game expects.
using Microsoft.Xna.Framework;

namespace Gnomic.Entities
{
    public class ParticleEmitterSettings : EntitySettings
    {
        public ParticleEmitterSettings()
        {
            EntityClass = typeof(ParticleEmitterEntity).FullName;
            Scale = Vector3.One;
        }

        public ParticleEmitterSettings(string particleFile) : this()
        {
            ParticleFile = particleFile;
        }

        public string ParticleFile { get; set; }
        public int DrawGroup { get; set; }
        public Vector3 Scale { get; set; }
        public bool UseScaleAsRegion { get; set; }
    }

    public class ParticleSystemSettings
    {
        /// <summary>Lifetime of one particle, in seconds.</summary>
        public float Duration = 1f;
        public float EmitRate = 30f;
        public Color MaxColor = Color.White;

        public ParticleSystemSettings Clone()
        {
            return (ParticleSystemSettings)MemberwiseClone();
        }
    }

    public class ParticleSystem
    {
        public ParticleSystemSettings Settings = new ParticleSystemSettings();
    }

    public class ParticleEmitter
    {
        public Vector3 AdditionalVelocity;
        public float EmitRate;
        internal Vector3 Position;

        /// <summary>Moves the emitter without trailing particles from its old position.</summary>
        public void ResetPosition(Vector3 p)
        {
            Position = p;
        }
    }

    public class ParticleEmitterEntity : Entity
    {
        public ParticleEmitter emitter = new ParticleEmitter();
        public ParticleSystem system = new ParticleSystem();

        float burstLeft;
        float expireLeft;

        public ParticleEmitterEntity()
        {
            EmitEnabled = true;
            emitter.EmitRate = system.Settings.EmitRate;
        }

        public Vector3 Position { get; set; }
        public int DrawGroup { get; set; }
        public bool EmitEnabled { get; private set; }
        public bool IsCountingDownToDeactivate { get; private set; }
        public bool EmitBurstDeactivateWhenDone { get; set; }
        public ClipEntity3D ParentClip { get; set; }
        public Vector2 ParentClipOffset { get; set; }

        /// <summary>Emits for this many seconds from now, then stops (and winds down if EmitBurstDeactivateWhenDone).</summary>
        public float EmitBurstTime
        {
            get { return burstLeft; }
            set
            {
                burstLeft = value;
                EmitEnabled = true;
            }
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            var particleSettings = settings as ParticleEmitterSettings;
            if (particleSettings != null)
                DrawGroup = particleSettings.DrawGroup;
            Position = new Vector3(settings.Position, 0);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            IsCountingDownToDeactivate = false;
            EmitEnabled = true;
            emitter.ResetPosition(Position);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            IsCountingDownToDeactivate = false;
            burstLeft = 0;
            EmitBurstDeactivateWhenDone = false;
        }

        public void EnableEmitter(bool enable)
        {
            EmitEnabled = enable;
        }

        public void ResetSystem()
        {
            emitter.ResetPosition(Position);
        }

        /// <summary>Stops emitting and deactivates once the live particles have expired.</summary>
        public void DeactivateWhenCurrentParticlesExpire()
        {
            EmitEnabled = false;
            IsCountingDownToDeactivate = true;
            expireLeft = system.Settings.Duration;
        }

        public void CancelDeactivationTimer()
        {
            IsCountingDownToDeactivate = false;
            EmitEnabled = true;
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            if (ParentClip != null)
                Position = new Vector3(ParentClip.Position + ParentClipOffset, Position.Z);
            emitter.Position = Position;
            if (burstLeft > 0 && (burstLeft -= dt) <= 0)
            {
                burstLeft = 0;
                EmitEnabled = false;
                if (EmitBurstDeactivateWhenDone)
                    DeactivateWhenCurrentParticlesExpire();
            }
            if (IsCountingDownToDeactivate && (expireLeft -= dt) <= 0)
                Deactivate();
        }
    }
}
