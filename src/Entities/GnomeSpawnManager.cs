/*
 * Runs the spawn cycle of a single gnome entity. On activation, or after the gnome is hunted, the
 * spawn authority picks a gnome spawn marker, counts up to SpawnDelay in Update, then places and
 * activates the gnome and briefly shows a screen arrow that follows it. Other peers follow the
 * same cycle through NetworkStartSpawningGnome and ApplyStatus, which take an index into the same
 * marker list; GetStatus and GnomeSpawnManagerStatus carry that index and a spawned flag in
 * packets. Initialize collects the markers and creates the gnome and arrow. OnPostInitialise must
 * run afterwards, because it fills the waypoint list that GnomeClosestWaypoint reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnomic.Anim;
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Gnomic.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.AI;
using SquareHeroes.AI.Path;
using Gnomic.Util;
using Gnomic.UI;

namespace SquareHeroes.Entities
{
    public struct GnomeSpawnManagerStatus
    {
        public bool IsGnomeSpawned;
        public int CurrentSpawnLevelMarkerIndex;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteBool(IsGnomeSpawned);
            // The cast keeps only the low 8 bits, so an index of 256 would arrive as 0.
            // ApplyStatus range-checks the received value.
            writer.WriteByte((byte)CurrentSpawnLevelMarkerIndex);
        }

        public static GnomeSpawnManagerStatus ReadFromPacket(PacketReader reader)
        {
            var status = new GnomeSpawnManagerStatus();
            status.IsGnomeSpawned = reader.ReadBoolean();
            status.CurrentSpawnLevelMarkerIndex = reader.ReadByte();

            return status;
        }
    }

    public class GnomeSpawnManagerSettings : EntitySettings
    {
        /// <summary>
        /// Optional in content. When it is left out, the gnome appears 7 seconds after a spawn
        /// cycle starts.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float SpawnDelay = 7.0f;

        public GnomeSpawnManagerSettings()
        {
            // Assembly-qualified type name of the form "Type, Assembly".
            EntityClass = "SquareHeroes.Entities.GnomeSpawnManager, SquareHeroesTypes";
        }
    }

    public class GnomeSpawnManager : Entity
    {
        /// <summary>
        /// Seconds handed to arrow.Deactivate right after the arrow is activated in SpawnGnome.
        /// </summary>
        const float ARROW_VISIBLE_DURATION = 5f;

        LevelScreen levelScreen;

        float timeSinceStartSpawningGnome;
        GnomeSpawnManagerState state;
        GnomeSpawnManagerSettings settings;
        List<LevelMarker> gnomeLevelMarkers;
        List<PathWaypoint> gnomeClosestWaypoints; // Waypoints close to gnome markers. Precalculated. Order corresponds to gnomeLevelMarkers
        LevelMarker currentSpawnLevelMarker;
        /// <summary>
        /// Starts at 0. With several markers, the first random pick therefore never chooses marker
        /// 0.
        /// </summary>
        int currentSpawnLevelMarkerIndex;
        Gnome gnome;
        UIClip arrow;
        bool gnomeVisibleWhenSpawned;

        public Gnome Gnome
        {
            get { return gnome; }
        }

        public float TimeSinceStartSpawningGnome
        {
            get { return timeSinceStartSpawningGnome; }
            set { timeSinceStartSpawningGnome = value; }
        }

        /// <summary>
        /// The gnome is moved to the marker before it is activated. The arrow is started only when
        /// it is idle, so a spawn while the arrow is still showing does not restart its timeout.
        /// </summary>
        private void SpawnGnome()
        {
            gnome.Position = currentSpawnLevelMarker.Position;
            gnome.Activate();
            state = GnomeSpawnManagerState.GnomeSpawned;

            UpdateArrowPosition();
            if (!arrow.IsActivated)
            {
                arrow.Activate();
                arrow.Deactivate(ARROW_VISIBLE_DURATION);
            }
        }

        private static bool IsLevelMarkerGnomeSpawnType(LevelMarker lm)
        {
            return lm.MarkerType == LevelMarkerType.GnomeSpawn;
        }

        /// <summary>
        /// Valid only after OnPostInitialise has filled the list. The shared index selects both the
        /// marker and its waypoint.
        /// </summary>
        public PathWaypoint GnomeClosestWaypoint
        {
            get { return gnomeClosestWaypoints[currentSpawnLevelMarkerIndex]; }
        }


        public void OnGnomeHunted()
        {
            StartSpawningGnome();
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            // The parent screen must be a LevelScreen, otherwise this cast throws.
            levelScreen = (LevelScreen)parentScreen;

            var gnomeSettings = new GnomeSettings
            {
                ActivateByDefault = false,
                ClipFile = @"Clips\propGnome"
            };
            gnome = (Gnome)gnomeSettings.CreateEntity();
            // The gnome is linked back to this manager before it is initialized.
            gnome.SetSpawnManager(this);

            // Only GnomeSpawn markers are kept. Their order here fixes the meaning of every marker
            // index sent over the network.
            gnomeLevelMarkers = parentScreen.GetAllEntities<LevelMarker>().FindAll(IsLevelMarkerGnomeSpawnType);
           
            gnome.Initialize(levelScreen);

            var arrowSettings = new UIClipSettings
            {
                ActivateByDefault = false,
                ClipFile = @"Clips\UIArrow",
                Scale = new Vector2(0.3f),
                FlipY = true
            };
            arrow = (UIClip)arrowSettings.CreateEntity();
            arrow.Initialize(levelScreen);
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            var aiPathManager = parentScreen.GetEntity<AIPathManager>();

            // Built after all entities are initialized, and in the same order as
            // gnomeLevelMarkers, so index i in both lists refers to the same spawn point.
            gnomeClosestWaypoints = new List<PathWaypoint>();
            foreach (var gnomeMarker in gnomeLevelMarkers)
            {
                var gnomeClosestWaypoint = aiPathManager.GetClosestWaypoint(gnomeMarker.Position, true);
                gnomeClosestWaypoints.Add(gnomeClosestWaypoint);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            StartSpawningGnome();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            // In the Stopped state Update no longer advances the spawn timer.
            state = GnomeSpawnManagerState.Stopped;
        }

        public void StartSpawningGnome()
        {
            // Peers without spawn authority change nothing here and wait for
            // NetworkStartSpawningGnome or ApplyStatus instead.
            if (!levelScreen.LevelController.IsGnomeSpawnAuthority)
            {
                return;
            }

            // A single marker needs its own branch: with one marker and index 0, the do-while
            // below could never pick a different value and would loop forever.
            if (gnomeLevelMarkers.Count == 1)
            {
                if (currentSpawnLevelMarker == null)
                {
                    currentSpawnLevelMarker = gnomeLevelMarkers[0];
                    currentSpawnLevelMarkerIndex = 0;
                }
            }
            else
            {
                int newIndex;
                do
                {
                    // Rolls again until the result differs from the last marker. For example, with
                    // 4 markers and current index 2, any roll of 2 repeats the loop.
                    newIndex = Rand.Next(gnomeLevelMarkers.Count);
                } while (newIndex == currentSpawnLevelMarkerIndex);

                currentSpawnLevelMarkerIndex = newIndex;
                currentSpawnLevelMarker = gnomeLevelMarkers[currentSpawnLevelMarkerIndex];
            }

            timeSinceStartSpawningGnome = 0f;
            state = GnomeSpawnManagerState.SpawningGnome;

            if(GameStatus.Instance.IsNetworkGame)
            {
                // Only the marker index is sent. The local timer has just been reset to zero.
                Network.SendSpawnGnome(currentSpawnLevelMarkerIndex);
            }
        }

        /// <summary>
        /// Starting the timer at secondsEllapsed shortens the wait on this peer. With SpawnDelay 7
        /// and 1.5 seconds elapsed, the gnome appears after 5.5 more seconds.
        /// </summary>
        public void NetworkStartSpawningGnome(int levelMarkerIndex, float secondsEllapsed)
        {
            // Indexes that are out of range, or that arrive before the markers are collected, are
            // ignored.
            if (!IsValidLevelMarkerIndex(levelMarkerIndex))
            {
                return;
            }

            currentSpawnLevelMarkerIndex = levelMarkerIndex;
            currentSpawnLevelMarker = gnomeLevelMarkers[currentSpawnLevelMarkerIndex];
            timeSinceStartSpawningGnome = secondsEllapsed;
            state = GnomeSpawnManagerState.SpawningGnome;
        }

        public void NetworkTeamCaptureGnome(Faction faction)
        {
            gnome.NetworkTeamCapture(faction);
        }

        public void NetworkPlayerCapturedGnome(ushort networkId)
        {
            gnome.NetworkPlayerCapture(networkId);
        }

        private bool IsValidLevelMarkerIndex(int levelMarkerIndex)
        {
            return gnomeLevelMarkers != null && levelMarkerIndex >= 0 && levelMarkerIndex < gnomeLevelMarkers.Count;
        }

        public void ApplyStatus(GnomeSpawnManagerStatus status)
        {
            if (!IsValidLevelMarkerIndex(status.CurrentSpawnLevelMarkerIndex))
            {
                return;
            }

            currentSpawnLevelMarkerIndex = status.CurrentSpawnLevelMarkerIndex;
            currentSpawnLevelMarker = gnomeLevelMarkers[currentSpawnLevelMarkerIndex];

            // Spawns only if the gnome is not already active, so a repeated status does not move
            // an active gnome.
            if (status.IsGnomeSpawned && !gnome.IsActivated)
            {
                SpawnGnome();
            }
        }

        /// <summary>
        /// The spawned flag comes from the gnome's activation, not from this manager's state.
        /// </summary>
        public GnomeSpawnManagerStatus GetStatus()
        {
            return new GnomeSpawnManagerStatus
            {
                IsGnomeSpawned = gnome.IsActivated,
                CurrentSpawnLevelMarkerIndex = currentSpawnLevelMarkerIndex,
            };
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            // Update reads SpawnDelay from these settings, so they must be applied before the
            // first Update.
            this.settings = base.CastSettings<GnomeSpawnManagerSettings>(settings);
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Only SpawningGnome does any work here. SpawnGnome switches to GnomeSpawned, which
            // stops the timer.
            switch (state)
            {
                case GnomeSpawnManagerState.SpawningGnome:
                    timeSinceStartSpawningGnome += dt;

                    // Uses >=, so the gnome appears on the first frame on which the total reaches
                    // SpawnDelay. Every peer counts on its own clock.
                    if (timeSinceStartSpawningGnome >= settings.SpawnDelay)
                    {
                        SpawnGnome();
                    }
                    break;
            }

            if (arrow.IsActivated)
            {
                UpdateArrowPosition();
            }
        }

        void UpdateArrowPosition()
        {
            // The offset is 11% of the screen height. On a 720-pixel-high screen that is 79.2
            // pixels.
            float arrowScreenYOffset =0.11f*parentScreen.ParentGame.ScreenHeight;
            var worldPosition = gnome.Position + new Vector2(0, 0.5f); // the arrow should be above the gnome, not in the middle of it
            var screenPosition = parentScreen.Camera3D.Project(worldPosition);

            // Strict comparisons, so a point lying exactly on a screen edge counts as off screen.
            bool isOnScreen = screenPosition.X > 0 && screenPosition.Y > 0 && screenPosition.X < parentScreen.ParentGame.ScreenWidth && screenPosition.Y < parentScreen.ParentGame.ScreenHeight;
            if (isOnScreen)
            {
                // On screen, the arrow sits a fixed offset above the projected point and is
                // rotated by Pi.
                arrow.Position = screenPosition - new Vector2(0, arrowScreenYOffset);
                arrow.RotRadians = MathHelper.Pi;
            }
            else
            {
                // Off screen, the arrow points along the flat direction from the camera to the
                // gnome.
                var gnomeDirectionFlat = worldPosition - parentScreen.Camera3D.Position.AsVec2();

                // Skips the update when the gnome is almost straight ahead of the camera, because
                // that direction would be near zero and could not be normalized. The arrow then
                // keeps its last position and rotation.
                if (gnomeDirectionFlat.LengthSquared() > 0.01f)
                {

                    gnomeDirectionFlat.Normalize();
                    arrow.RotRadians = VectorUtils.GetRotationAngle(gnomeDirectionFlat) - MathHelper.PiOver2;

                    // Direction is the center of the screen
                    var center = new Vector2(parentScreen.ParentGame.ScreenWidth * 0.5f, parentScreen.ParentGame.ScreenHeight * 0.5f);
                    arrow.Position = center;
                    // Y is negated because screen Y grows downward.
                    Vector2 displacement = new Vector2(gnomeDirectionFlat.X, -gnomeDirectionFlat.Y);

                    // Arrow should stay inside the bounds of the left/right or top/bottom of the screen
                    float maxOffCenterCos = (float)Math.Cos(Math.Atan(1f/parentScreen.ParentGame.ScreenAspectRatio));
                    // Point to left/right 
                    if(displacement.X > maxOffCenterCos)
                    {
                        // maxOffCenterCos is the cosine of the angle from the horizontal to a
                        // screen corner. With an aspect ratio of 16/9 it is about 0.872, so larger
                        // X components hit the left or right edge. For example, with center
                        // (640,360) and displacement (0.9,0.436), the multiplier is 711 and y =
                        // 360 + 310 = 670, on the right edge. Subtracting displacement*offset then
                        // pulls the arrow back inward.
                        float displacementXMult = center.X / displacement.X;
                        arrow.Position = new Vector2(center.X * 2f, center.Y + displacement.Y * displacementXMult) - displacement*arrowScreenYOffset;
                    }
                    else if(displacement.X < -maxOffCenterCos)
                    {
                        // Here displacement.X is negative, so the multiplier is negative too, and
                        // the minus sign restores the direction. (-0.9,0.436) gives y = 670 on the
                        // left edge.
                        float displacementXMult = center.X / displacement.X;
                        arrow.Position = new Vector2(0, center.Y - displacement.Y * displacementXMult) - displacement * arrowScreenYOffset;
                    }
                    // Point up/down 
                    else if (displacement.Y > 0)
                    {
                        // A positive screen Y means downward, so the arrow is placed on the bottom
                        // edge at twice center.Y.
                        float displacementYMult = center.Y / displacement.Y;
                        arrow.Position = new Vector2(center.X + displacement.X * displacementYMult, center.Y*2f) - displacement * arrowScreenYOffset;
                    }
                    else if(displacement.Y < 0)
                    {
                        float displacementYMult = center.Y / displacement.Y;
                        // A negative Y means upward. The multiplier is negative, so the
                        // subtraction keeps the X offset on the correct side of the top edge.
                        arrow.Position = new Vector2(center.X - displacement.X * displacementYMult, 0) - displacement * arrowScreenYOffset;
                    }
                }
            }
        }
    }
}
