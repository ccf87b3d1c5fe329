/*
 * Objective pickup that players can carry. Once it comes within 10 units of an activated
 * teleporter's top, it is pulled in and credited to the ObjectiveManager. Activation resets the
 * collect state and registers the artifact with the LevelController for objective tracking. Each
 * Update lazily finds the Teleporter and checks the distance. On first contact it starts a warp
 * distortion sprite and a timed deactivation. OnDeactivate reports a collection only if that
 * sequence had started, and CanCarry refuses carriers while it runs.
 */
using System;
using FarseerPhysics.Dynamics;
using Gnomic;
using Gnomic.Coll;
using Gnomic.Entities;
using Gnomic.ProceduralAnim;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
    public class ArtifactSettings : SquareHeroesEntitySettings
    {
        [Microsoft.Xna.Framework.Content.ContentSerializer(Optional = true)]
        public int LootValue = 20;

        public ArtifactSettings()
        {
            // The assembly-qualified type name tells the settings which entity class to create.
            EntityClass = "SquareHeroes.Entities.Artifact, SquareHeroesTypes";
        }
    }

    public class Artifact : SquareHeroesEntity, ICarriable
    {
        /// <summary>
        /// Compared against squared length, so the effective collect radius is 10 units.
        /// </summary>
        const float DIST_TO_COLLECT = 10f;
        const float TIME_TO_COLLECT = 1.5f;
        const float COLLECT_FORCE = 100;

        public ArtifactSettings Settings;

        SquareHeroesEntity carrier;
        Teleporter teleporter;
        SquareHeroes.PostProcess.WarpSpriteDistorter collectDistorter;
        ObjectiveManager objectiveMgr;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<ArtifactSettings>(settings);
        }

        //defines whether artifact is being sucked in by teleporter or not
        bool isCollecting;
        public bool IsCollecting
        {
            get { return isCollecting; }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            objectiveMgr = screen.GetEntity<ObjectiveManager>();
        }

        /// <summary>
        /// Clears collect and carry state so a reused artifact starts fresh. The tracking offset of
        /// (0, 3) is passed to the LevelController along with the entity.
        /// </summary>
        protected override void OnActivate()
        {
            base.OnActivate();
            isCollecting = false;
            carrier = null;
            collectDistorter = null;

            parentScreen.GetEntity<LevelController>().TrackObjectiveEntity(this, new Vector2(0f, 3f));
        }

        /// <summary>
        /// Only counts a collection when deactivation follows the teleporter pull, not an ordinary
        /// deactivation.
        /// </summary>
        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            if(isCollecting)
            {
                objectiveMgr.CollectArtifact();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Looked up on the first update rather than in Initialize. The field is then reused
            // for the rest of the entity's life.
            if(teleporter == null)
            {
                teleporter = screen.GetEntity<Teleporter>();
            }

            Vector2 distVec = teleporter.PositionOfTop - Position;
            // The isCollecting check makes this trigger once per activation.
            if(teleporter.IsActivated && !isCollecting && distVec.LengthSquared() < DIST_TO_COLLECT * DIST_TO_COLLECT)
            {
                isCollecting = true;
                collectDistorter = screen.PostProcess.ActivateDistortionSprite(
                    Position, 1.4f, 2.25f, SquareHeroes.PostProcess.DistortSpriteType.Warp);

                // Deactivation is requested with TIME_TO_COLLECT. While isCollecting stays set,
                // the block below keeps pulling the body and moving the sprite each update.
                base.Deactivate(TIME_TO_COLLECT);
            }
            if(isCollecting)
            {
                // Normalising the vector to the teleporter top makes the applied force 100 units
                // in magnitude, regardless of distance.
                distVec.Normalize();
                body.ApplyForce(distVec * COLLECT_FORCE);

                collectDistorter.WorldPos = Position;
            }
        }

        #region ICarriable Implementation

        public SquareHeroesEntity Carrier
        {
            get { return carrier; }
        }

        public Body Body
        {
            get { return body; }
        }

        public bool CanCarry
        {
            // Refused while collecting, so a player cannot grab an artifact that is being drawn
            // into the teleporter.
            get { return IsActivated && !isCollecting; }
        }

        public void StartCarry(SquareHeroesEntity carrier)
        {
            this.carrier = carrier;
        }

        public void StopCarry(SquareHeroesEntity carrier)
        {
            this.carrier = null;
        }
        #endregion
    } //end of class Artifact
} //end of namespace
