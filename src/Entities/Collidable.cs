/*
 * Settings classes describe a physics body, a world position and an optional collision asset, and
 * each names in EntityClass the runtime type to build from it. Collidable turns its settings into
 * a Farseer body during Initialize. It reads Settings.Position until that body exists and the
 * body's position afterwards. CollidableModel and CollidableClip3D also look up a child entity
 * once the body exists, and CollidableModel moves its model to the body on every update.
 * Teleporter looks up named child sensors, emitters, models and a lock collidable, and places them
 * at fixed offsets from its body each frame.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FarseerPhysics.Dynamics.Joints;
using Gnomic.Entities;
using Gnomic.Physics;
using Microsoft.Xna.Framework;
using Gnomic.Diagnostics;
using Gnomic.Util;
using Microsoft.Xna.Framework.Content;
using Gnomic.Gameplay;
using System.Linq;
using System.Xml.Serialization;

// This class is used for anything with a dynamic physics body
namespace SquareHeroes.Entities
{
    /// <summary>
    /// Fixture vertices are stored relative to Position, and an editor sees them through
    /// EditableVerts in world coordinates.
    /// </summary>
    public class CollidableSettings : EntitySettings, IEditablePolygon
    {
        [ContentSerializer(Optional = true)]
        public Vector2 Position;

        [ContentSerializer(Optional = false)]
        public BodySettings Body;

        /// <summary>
        /// When non-empty, Collidable.CreatePhysics loads polygons from this content asset and
        /// passes them to CreateBody alongside the fixtures in Body.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public string CollisionFile;

        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            get
            {
                if (Body == null)
                {
                    CreateDefaultBodySettings();
                }

                // Returns the first fixture's vertices shifted into world space, so with Position
                // (10, 0) a stored vertex (1, 1) comes back as (11, 1). A missing Body is first
                // replaced by the default single empty fixture, and the list is then empty.
                return Body.Fixtures[0].Verts.ToList().TranslateList(Position);
            }
            set
            {
                // Subtracts Position so the stored vertices stay relative. It needs Body to exist
                // with at least one fixture, which reading the getter first guarantees.
                Body.Fixtures[0].Verts = value.TranslateList(-Position).ToArray();
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon { get { return true; } }

        /// <summary>
        /// Builds exactly one fixture with an empty vertex array, so indexing Fixtures[0] succeeds
        /// afterwards.
        /// </summary>
        public void CreateDefaultBodySettings()
        {
            Body = new BodySettings();
            Body.Fixtures = new List<FixtureSettings>();
            Body.Fixtures.Add(new FixtureSettings());
            Body.Fixtures[0].Verts = new Vector2[0];
        }

        public CollidableSettings()
        {
            // The value is a type name, a comma, then an assembly name, naming the entity class
            // built from these settings. Each subclass constructor runs after this one and
            // overwrites it.
            EntityClass = "SquareHeroes.Entities.Collidable,SquareHeroesTypes";
        }
    }

    public class CollidableModelSettings : CollidableSettings
    {
        public CollidableModelSettings()
        {
            EntityClass = "SquareHeroes.Entities.CollidableModel,SquareHeroesTypes";
        }
    }

    public class TeleporterSettings : CollidableModelSettings
    {
        [ContentSerializerIgnore]
        public Vector2 OffsetOfMiddle = new Vector2(0.0f, 2.5f);

        [ContentSerializerIgnore]
        public Vector2 OffsetOfTop = new Vector2(0.0f, 6.0f);

        public TeleporterSettings()
        {
            EntityClass = "SquareHeroes.Entities.Teleporter,SquareHeroesTypes";
            // Gives teleporters a collision asset by default, so CreatePhysics takes its file
            // branch for them.
            CollisionFile = "PropTransporter_Collision";
            Name = "Transporter";
        }
    }

    public class Collidable : Entity, IEditablePolygon
    {
        /// <summary>
        /// Filled by ApplySettings. Position and CreatePhysics read it, so ApplySettings must run
        /// before Initialize.
        /// </summary>
        public CollidableSettings Settings;

        /// <summary>
        /// Null until CreatePhysics runs. SetPosition, OnActivate and OnDeactivate all dereference
        /// it.
        /// </summary>
        protected Body Body { get; set; }
        public Vector2 Position
        {
            // Falls back to the settings position while no body exists. That is also the case
            // inside CreatePhysics after an old body is disposed, so a rebuilt body starts at
            // Settings.Position rather than where the old body had moved.
            get
            {
                if (Body == null)
                {
                    return Settings.Position;
                }
                else
                {
                    return Body.Position;
                }
            }
        }
        public List<Vector2> EditableVerts
        {
            get
            {
                return Settings.EditableVerts;
            }
            set
            {
                Settings.EditableVerts = value;
            }
        }
        public bool IsEditablePolygon { get { return true; } }

        public Collidable()
        {
            Body = null;
        }

        // using the CollidableSettings class

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<CollidableSettings>(settings);
        }

        public override void Initialize(Gnomic.GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            // Each Initialize builds a new body, and CreatePhysics disposes any previous one
            // first.
            CreatePhysics(parentScreen.Physics.World);
        }

        public void SetPosition(Vector2 position)
        {
            Body.Position = position;
        }

        // internal

        // for anything derived from collidable
        // Normal collidables take their body from their settings
        // Others load their fixtures from a collision file
        internal virtual void CreatePhysics(World world)
        {
            if (Body != null)
            {
                Body.Dispose();
                Body = null;
            }

            // With a collision file, the loaded polygons go to CreateBody and are then recorded as
            // extra fixture settings after those already in Settings.Body. Without one, the body
            // comes only from Settings.Body, which must then be non-null.
            if (!string.IsNullOrEmpty(Settings.CollisionFile))
            {
                List<Vector2[]> vertsFromFile = parentScreen.Content.Load<List<Vector2[]>>(Settings.CollisionFile); // We know it's a bunch of verts
                if (Settings.Body == null)
                {
                    Settings.CreateDefaultBodySettings();
                }
                Body = Settings.Body.CreateBody(world, Position, Settings.ActivateByDefault, vertsFromFile);

                foreach (Vector2[] verts in vertsFromFile)
                {
                    FixtureSettings newFixture = new FixtureSettings();
                    newFixture.Verts = verts;
                    Settings.Body.Fixtures.Add(newFixture);
                }
            }
            else
            {
                Body = Settings.Body.CreateBody(world, Position, Settings.ActivateByDefault);
            }

            // Lets code that receives this Farseer body get back to the owning entity.
            Body.UserData = this;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Ties physics participation to entity activation. Both this and OnDeactivate need
            // CreatePhysics to have run.
            Body.Enabled = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            Body.Enabled = false;
        }
    }

    public class CollidableModel : Collidable
    {
        /// <summary>
        /// Shadows the base Settings field. ApplySettings fills both, because the base call stores
        /// the same object cast to CollidableSettings.
        /// </summary>
        public CollidableModelSettings Settings;

        public ModelEntity Model
        {
            get;
            protected set;
        }

        public CollidableModel()
            : base()
        {
            // Gives the shadowing field a value before any ApplySettings call.
            Settings = new CollidableModelSettings();
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<CollidableModelSettings>(settings);
        }

        public override void Initialize(Gnomic.GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            // Looked up after base.Initialize, so the body already exists. The null checks below
            // allow the model to be absent.
            Model = GetChildByType<ModelEntity>();
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Checks the model's state first so an already active model is not activated again.
            if (Model != null && !Model.IsActivated)
            {
                Model.Activate();
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            if (Model != null && Model.IsActivated)
            {
                Model.Deactivate();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (Model != null)
            {
                // Copies the body's position into the model each frame so the model follows
                // physics. The body's rotation is not copied.
                Model.Position = Body.Position.AsVec3();
            }
        }
    }

    public class Teleporter : CollidableModel
    {
        /// <summary>
        /// Shadows the base fields, and OffsetOfMiddle and OffsetOfTop are read from this one.
        /// </summary>
        public TeleporterSettings Settings;

        private Sensor sensorEntering;
        private Sensor sensorExiting;
        private PostProcess.DistortionEmitter distortEmitter;
        private ParticleEmitterEntity activeEmitter;
        private ParticleEmitterEntity teleportingEmitter;
        private ModelEntity teleporterOpenModel;
        private ModelEntity teleporterClosedModel;
        private Collidable teleporterClosedCollision;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<TeleporterSettings>(settings);
        }

        /// <summary>
        /// Both use Position, so before physics exists they are measured from Settings.Position.
        /// </summary>
        public Vector2 PositionOfMiddle { get { return Position + Settings.OffsetOfMiddle; } }
        public Vector2 PositionOfTop { get { return Position + Settings.OffsetOfTop; } }

        internal static Teleporter CreateDefaultTeleporter(LevelScreen levelScreen, Vector2 avgSpawnPos)
        {
            TeleporterSettings teleporterSettings = levelScreen.ParentGame.Content.Load<TeleporterSettings>("Props\\TransporterSettings");
            // Places the teleporter so its middle lands on the given point. For example, a point
            // (4, 10) gives Position (4, 7.5) with the default middle offset (0, 2.5). The as cast
            // yields null if the created entity is not a Teleporter.
            teleporterSettings.Position = avgSpawnPos - teleporterSettings.OffsetOfMiddle;
            return levelScreen.CreateAndInitialiseEntity(teleporterSettings) as Teleporter;
        }

        public override void Initialize(Gnomic.GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            // Children not yet initialized are initialized here, so their bodies exist before the
            // lookups and the UpdateChildPositions call below.
            foreach (var child in Children)
            {
                if (!child.IsInitialized)
                {
                    child.Initialize(parentScreen);
                }
            }

            SetPosition(Position);

            // Children are found by these exact names. UpdateChildPositions dereferences every one
            // of them except the closed model, so those must be present among the children.
            sensorEntering = GetChildByName<Sensor>("TransporterSensorEntering");
            sensorExiting = GetChildByName<Sensor>("TransporterSensorExiting");
            activeEmitter = GetChildByName<ParticleEmitterEntity>("TransporterParticlesActive");
            distortEmitter = GetChildByName<PostProcess.DistortionEmitter>("TransporterParticlesDistortion");
            teleportingEmitter = GetChildByName<ParticleEmitterEntity>("TransporterParticlesTeleporting");
            teleporterClosedCollision = GetChildByName<Collidable>("TransporterLockCollision");
            teleporterClosedModel = GetChildByName<ModelEntity>("TransporterModelClosed");
            teleporterOpenModel = GetChildByName<ModelEntity>("TransporterModelOpen");

            UpdateChildPositions();
        }

        /// <summary>
        /// Asks the level controller to track this teleporter as an objective at OffsetOfTop plus
        /// another 1.5 on y, which is (0, 7.5) with the defaults.
        /// </summary>
        void teleportActiveScript_PlayScript(object sender, EventArgs e)
        {
            var levelController = parentScreen.GetEntity<LevelController>();
            levelController.TrackObjectiveEntity(this, Settings.OffsetOfTop + new Vector2(0.0f, 1.5f));
        }

        void teleportingOutScript_PlayScript(object sender, EventArgs e)
        {
            var objMan = parentScreen.GetEntity<ObjectiveManager>();
            if (objMan != null)
            {
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Switches on only the lock collision and the exit sensor; the entering sensor and the
            // emitters are left as they are.
            teleporterClosedCollision.Activate();
            sensorExiting.Activate();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // Active particle emitters stop only once their existing particles expire, so visible
            // particles can finish. Every other active child is deactivated at once.
            foreach (Entity entity in Children)
            {
                if (entity.IsActivated)
                {
                    var particleEmitter = entity as ParticleEmitterEntity;
                    if (particleEmitter != null)
                    {
                        particleEmitter.DeactivateWhenCurrentParticlesExpire();
                    }
                    else
                    {
                        entity.Deactivate();
                    }
                }
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            UpdateChildPositions();
        }

        /// <summary>
        /// Emitters and both sensors go to the middle offset, while the open model and the lock
        /// collision share the body's origin. Update calls this every frame so they follow the
        /// body.
        /// </summary>
        private void UpdateChildPositions()
        {
            distortEmitter.Position = (Body.Position + Settings.OffsetOfMiddle).AsVec3();
            teleportingEmitter.Position = (Body.Position + Settings.OffsetOfMiddle).AsVec3();
            activeEmitter.Position = (Body.Position + Settings.OffsetOfMiddle).AsVec3();
            teleporterOpenModel.Position = Body.Position.AsVec3();

            sensorEntering.SetPosition(Body.Position + Settings.OffsetOfMiddle);
            sensorExiting.SetPosition(Body.Position + Settings.OffsetOfMiddle);
            teleporterClosedCollision.SetPosition(Body.Position);
        }
    }

    public class CollidableClip3DSettings : CollidableSettings
    {
        public CollidableClip3DSettings()
        {
            EntityClass = "SquareHeroes.Entities.CollidableClip3D,SquareHeroesTypes";
        }
    }

    public class CollidableClip3D : Collidable
    {
        public CollidableClip3DSettings Settings;

        public ClipEntity3D Clip3D
        {
            get;
            protected set;
        }

        public CollidableClip3D()
            : base()
        {
            // Gives the shadowing field a value until ApplySettings replaces it.
            Settings = new CollidableClip3DSettings();
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<CollidableClip3DSettings>(settings);
        }

        public override void Initialize(Gnomic.GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            // The clip is looked up once physics exists. Unlike CollidableModel, nothing here
            // moves it with the body.
            Clip3D = GetChildByType<ClipEntity3D>();
        }
    }
}
