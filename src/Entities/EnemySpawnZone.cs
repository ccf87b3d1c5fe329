/*
 * Defines a rectangular enemy spawn zone: its settings, which an editor can reshape as a
 * four-corner polygon, and the entity that spawns enemies at points inside it. ApplySettings
 * copies the settings rectangle into the entity. Initialize turns the zone off for game modes it
 * is not listed for and registers it for network play. OnActivate resets the spawn count and
 * timer. Each Update, once the level is in game and this side does the spawning, an enemy is
 * fetched from the level controller's pool and queued with a short delay while particles burst at
 * its spot; it is then placed relative to the zone centre and activated, and the zone deactivates
 * once its enemy count is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Maths;
using Gnomic.Noise;
using Gnomic.Diagnostics;
using Gnomic.Util;
using FarseerPhysics.Dynamics;
using SquareHeroes.PostProcess;


namespace SquareHeroes.Entities
{
    /// <summary>
    /// Serialised settings for a spawn zone; the rectangle Min to Max is also exposed as an
    /// editable four-point polygon.
    /// </summary>
    public class EnemySpawnZoneSettings : EntitySettings, IEditablePolygon
    {
        public string EnemyPoolName;
        public int EnemyCount;
        public float EnemiesPerSecond;
        /// <summary>
        /// A value of 0 keeps the spawn rate constant, because GetCurrentSpawnPeriod only ramps the
        /// rate when this is above 0.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float EnemiesPerSecondMaxExtra;
        [ContentSerializer(Optional = true)]
        public double EnemiesPerSecondMaxTime;
        [ContentSerializer(Optional = true)]
        public Faction Faction;
        /// <summary>
        /// A null or empty list lets the zone run in every mode.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<GameMode> OnlyForModes;
        
        /// <summary>
        /// Corners of an axis-aligned rectangle, numbered by GetCorner as Min, (Min.X, Max.Y), Max,
        /// (Max.X, Min.Y).
        /// </summary>
        public Vector2 Min;
        public Vector2 Max;
        
        public EnemySpawnZoneSettings()
            : base()
        {
            this.EntityClass = "SquareHeroes.Entities.EnemySpawnZone, SquareHeroesTypes";

            this.EnemyCount = 0;
            this.EnemiesPerSecond = 1;
            this.EnemiesPerSecondMaxExtra = 0.0f;
            this.EnemiesPerSecondMaxTime = 0.0;
        }

        /// <summary>
        /// Reused buffer: every read of EditableVerts refills and returns this same list, so a list
        /// from an earlier read is overwritten by the next one.
        /// </summary>
        private List<Vector2> verts = new List<Vector2>(4);

        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts { get { 
            verts.Clear();
            for (int i = 0; i < 4; ++i) {
                verts.Add(GetCorner(i));
            } 
            return verts;
            } 
            set {
                // Fills the shared buffer from the current corners when it has never been filled.
                if  (verts.Count == 0) {
                    verts = this.EditableVerts;
                }
                
                // Fewer than four points are ignored, and points past the fourth are never read.
                if (value.Count < 4)
                    return;
                
                // Counts the corners that differ from the current rectangle to tell a
                // single-corner drag from a whole move.
                int cornerNum = -1;
                int numChanged = 0;
                for (int i = 0; i < 4; ++i)
                {
                    if (value[i] != GetCorner(i)) {
                        cornerNum = i;
                        ++numChanged;
                    }
                }
                // Zero or several changed corners fall to the bounding-box branch; with zero
                // changes it yields the same Min and Max, and a move of all four by (5,0) shifts
                // both Min and Max by (5,0).
                if (numChanged == 1) {
                    // a corner was dragged so just update that one
                    this.SetCorner(cornerNum, value[cornerNum]);
                }
                else {
                    // the whole polygon was moved so move it as a block
                    Max = Vector2.One * float.MinValue;
                    // Seeded at the opposite extremes so the first corner sets both bounds.
                    Min = Vector2.One * float.MaxValue;
                    for (int i = 0; i < 4; ++i) {
                        var corner = value[i];
                        Vector2.Max(ref Max, ref corner, out Max);
                        Vector2.Min(ref Min, ref corner, out Min);
                    }
                }
                
            } 
        }
        /// <summary>
        /// Maps a corner number 0 to 3 onto Min/Max; any other number throws.
        /// </summary>
        private Vector2 GetCorner (int cornerId)
        {
            switch (cornerId) {
                case 0 : return this.Min;
                case 1 : return new Vector2 (this.Min.X, this.Max.Y);
                case 2 : return this.Max;
                case 3 : return new Vector2 (this.Max.X, this.Min.Y);
            }
            throw new ArgumentException ("Only 4 corners supported", "cornerId");
        }
        /// <summary>
        /// Moving one corner changes the two edges that meet there; a number outside 0 to 3 changes
        /// nothing.
        /// </summary>
        private void SetCorner (int cornerId, Vector2 val)
        {
            switch (cornerId) {
                case 0 : this.Min = val; break;
                case 1 : this.Min.X = val.X; this.Max.Y = val.Y; break;
                case 2 : this.Max = val; break;
                case 3 : this.Max.X = val.X; this.Min.Y = val.Y; break;
            }
        }
        /// <summary>
        /// Always reports the shape as editable.
        /// </summary>
        public bool IsEditablePolygon {
            get {
                return true;
            }
        }
    }

    public class EnemySpawnZone : Entity, IEditablePolygon
    {
        /// <summary>
        /// Upper limit on the wait between choosing an enemy and placing it; at 4 per second the
        /// period is 0.25s and the wait becomes min(0.2, 0.125) = 0.125s.
        /// </summary>
        public const float SPAWN_DELAY = 0.2f;
        
        public EnemySpawnZoneSettings Settings;
        /// <summary>
        /// The entity's own copy of the rectangle, moved by ZoneCenter without touching Settings.
        /// </summary>
        public Vector2 Min;
        public Vector2 Max;

        /// <summary>
        /// The setter keeps the size through zoneHalfSize: Min (0,0), Max (10,4) gives half size
        /// (5,2), so setting the centre to (20,20) gives Min (15,18) and Max (25,22).
        /// </summary>
        public Vector2 ZoneCenter { 
            get { return (this.Max + this.Min) * 0.5f; } 
            set {
                this.Min = value - this.zoneHalfSize;
                this.Max = value + this.zoneHalfSize;
            }
        }

        public double NextSpawnTime;

        public ushort NetworkId { get; set; } //set when it is added to a LevelScreen when resetting level

        private Vector2 zoneHalfSize = Vector2.Zero;

        /// <summary>
        /// Level time at which the queued enemy is placed and activated.
        /// </summary>
        private double nextActualSpawnTime;

        /// <summary>
        /// Counts enemies queued since activation; it also seeds the spawn-position hash, so each
        /// spawn lands at a new point.
        /// </summary>
        private uint enemyCounter = 0;
        private LevelScreen level;
        private LevelController controller;
        private ParticleEmitterEntity spawnParticles;
        private DistortionEmitter spawnParticlesDistortion;

        private Enemy enemyToSpawn;
        /// <summary>
        /// Stored relative to the zone centre so the enemy and its particles follow the zone if it
        /// moves during the delay.
        /// </summary>
        private Vector2 enemyToSpawnOffset;

        private bool zoneActiveForCurrentMode = true;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            
            // Half size must be set here, as the ZoneCenter setter depends on it.
            this.Settings = CastSettings<EnemySpawnZoneSettings>(settings);
            this.Min = this.Settings.Min;
            this.Max = this.Settings.Max;
            this.zoneHalfSize = (this.Max - this.Min) * 0.5f;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            
            level = this.ParentScreen as LevelScreen;
            this.spawnParticles = this.GetChildByType<ParticleEmitterEntity>(false);
            this.spawnParticlesDistortion = this.GetChildByType<DistortionEmitter>(false);
            
            if (Settings.OnlyForModes != null && Settings.OnlyForModes.Count > 0) {
                if (!Settings.OnlyForModes.Contains(GameStatus.Instance.Scenario.Mode)) {
                    this.IsEnabled = false;
                    this.zoneActiveForCurrentMode = false;
                }
            }

            // Only zones active in the current mode are registered and get a NetworkId.
            if (zoneActiveForCurrentMode && GameStatus.Instance.IsNetworkGame) {
                this.NetworkId = NetworkLevelManager.AddEnemySpawnZone(this);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            
            // The reset below still runs after deactivating.
            if (!zoneActiveForCurrentMode) {
                this.Deactivate();
            }
            
            this.enemyCounter = 0;
            // The first spawn becomes due at once, though Update still waits until level time
            // passes 5 seconds.
            this.NextSpawnTime = parentScreen.TotalTime;
            // Uses the level found in Initialize, so Initialize must run before activation.
            this.controller = level.GetEntity<LevelController>();
            if (this.spawnParticles != null) {
                this.spawnParticles.Activate();
                // Emitters are live but silent until an enemy is queued.
                this.spawnParticles.EnableEmitter(false);
            }
            if (this.spawnParticlesDistortion != null) {
                this.spawnParticlesDistortion.Activate();
                this.spawnParticlesDistortion.EnableEmitter(false);                
            }
        }
        
        /// <summary>
        /// Returns seconds between spawns, the inverse of the current rate; with a constant rate of
        /// 0 the float division gives an infinite period.
        /// </summary>
        private float GetCurrentSpawnPeriod()
        {
            //if we haved a range of spawn speeds to use with a certain time to reach max
            if (this.Settings.EnemiesPerSecondMaxExtra > 0.0f) {
                // The Math.Min clamp holds progress at 1 once TotalTime passes
                // EnemiesPerSecondMaxTime, so the rate stops rising. Example: 1/s base, 2 extra,
                // 60s max time, at 30s the rate is 2/s and the period 0.5s.
                // A max time of 0 reaches the full rate at once.
                double progress = this.Settings.EnemiesPerSecondMaxTime > 0 ? Math.Min(this.Settings.EnemiesPerSecondMaxTime, parentScreen.TotalTime) / this.Settings.EnemiesPerSecondMaxTime : 1.0; //ranges 0 to 1
                var spawnRate = MathHelper.Lerp(this.Settings.EnemiesPerSecond, this.Settings.EnemiesPerSecond + this.Settings.EnemiesPerSecondMaxExtra, (float) progress);
                return 1.0f/spawnRate;
            }
            
            //otherwise a constant value is used
            return 1.0f / this.Settings.EnemiesPerSecond;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            
            // Hands a queued but not yet placed enemy back to the controller.
            if (this.enemyToSpawn != null) {
                controller.InsertEnemy(this.enemyToSpawn);
                this.enemyToSpawn = null;
            }
            if (this.spawnParticles != null && this.spawnParticles.IsActivated) {
                this.spawnParticles.Deactivate();
            }
			if (this.spawnParticlesDistortion != null && this.spawnParticlesDistortion.IsActivated) {
                this.spawnParticlesDistortion.Deactivate();
			}
        }

        /// <summary>
        /// Queues an enemy with its faction and offset from the centre and starts a particle burst
        /// lasting twice the delay, so a 0.2s delay gives a 0.4s burst.
        /// </summary>
        public void SetNextEnemyToSpawn(Enemy e, float spawnDelay, Vector2 spawnPos)
        {
            this.enemyToSpawn = e;
            this.enemyToSpawn.Faction = this.Settings.Faction;
            this.enemyToSpawnOffset = spawnPos - this.ZoneCenter;
            this.nextActualSpawnTime = this.level.TotalTime + spawnDelay;
            if (this.spawnParticles != null) {
                this.spawnParticles.Position = new Vector3(spawnPos, 0);
                this.spawnParticles.EnableEmitter(true);
                this.spawnParticles.EmitBurstTime = spawnDelay * 2f;
            }
            if (this.spawnParticlesDistortion != null) {
                this.spawnParticlesDistortion.Position = new Vector3(spawnPos, 0);
                this.spawnParticlesDistortion.EnableEmitter(true);
                this.spawnParticlesDistortion.EmitBurstTime = spawnDelay * 2f;
            }
            // Counted when queued, not when placed.
            ++this.enemyCounter;
        }
        
        public override void Update(float dt)
        {
            base.Update(dt);
            
            // the LevelController might be in InLevelIntro, but dont do any spawning until really InGame
            if (SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState < LevelState.InGame)
                return;
            
            
            if (!level.IsNetworkEnabled || Network.IsHost) // on lan the client will still spawn, on internet this will be the one to spawn them
            {
                // A networked host waits for InGame itself, while the earlier check also lets
                // later states through.
                if (level.IsNetworkEnabled && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState != LevelState.InGame)
                    return;
                
                // Nothing spawns in the first 5 seconds of level time, and only one enemy can be
                // pending at a time.
                if (level.TotalTime > 5.0f && this.enemyToSpawn == null && level.TotalTime > this.NextSpawnTime) { //spawn
                    
                    var spawnPeriod = this.GetCurrentSpawnPeriod();
                    var spawnPos = this.GetRandomSpawnPos();
                    var spawnDelay = Math.Min(SPAWN_DELAY, spawnPeriod * 0.5f);
                    if (controller.IsActivated) {
                        // May return null, in which case nothing is queued this period.
                        enemyToSpawn = controller.FetchEnemyFromCache (this.Settings.EnemyPoolName);
                        if (enemyToSpawn != null) {
                            enemyToSpawn.PregeneratePath(spawnPos);
                            SetNextEnemyToSpawn(enemyToSpawn, spawnDelay, spawnPos);
                            if (level.IsNetworkEnabled && Network.IsHost) {
                                // The host sends the zone id, enemy id, pregenerated path, delay
                                // and position so other machines can repeat the spawn.
                                Network.SendEnemySpawn(this.NetworkId, this.enemyToSpawn.NetworkId, this.enemyToSpawn.currentPath, spawnDelay, spawnPos);
                            }
                        }
                    }

                    // NextSpawnTime moves on by the period even when no enemy was fetched or the
                    // controller is inactive, so a missed spawn is skipped, not retried next
                    // frame. A time left more than a period behind while spawning waited (intro,
                    // first seconds) moves on from now, so no spawns are made to catch up.
                    if (this.NextSpawnTime < level.TotalTime - spawnPeriod)
                        this.NextSpawnTime = level.TotalTime;
                    this.NextSpawnTime += spawnPeriod;
                }
            }
            
            // Places the pending enemy once its delay has passed, at the centre plus its stored
            // offset.
            if (this.enemyToSpawn != null && level.TotalTime > this.nextActualSpawnTime) {
                enemyToSpawn.SetPosition(this.ZoneCenter + this.enemyToSpawnOffset);
                if (!enemyToSpawn.IsActivated) {
                    enemyToSpawn.Activate();
                }
                this.enemyToSpawn = null;
            }
            
            // Keeps emitting particles at the spawn point as the zone centre moves.
            if (this.spawnParticles != null && this.spawnParticles.EmitEnabled) {
                this.spawnParticles.Position = new Vector3(ZoneCenter + this.enemyToSpawnOffset, 0);
            }
            if (this.spawnParticlesDistortion != null && this.spawnParticlesDistortion.EmitEnabled) {
                this.spawnParticlesDistortion.Position = new Vector3(ZoneCenter + this.enemyToSpawnOffset, 0);
            }

            // An EnemyCount of 0 means no limit; a pending enemy is placed before the zone
            // deactivates.
            if (this.enemyToSpawn == null && Settings.EnemyCount > 0 && this.enemyCounter >= Settings.EnemyCount) {
                this.Deactivate();
            }
        }
        
        /// <summary>
        /// Hashes Id plus the counter, offset by +10 and -10 so X and Y differ, and scales each
        /// result by the zone's width and height from Min; the same Id and count always give the
        /// same point.
        /// </summary>
        private Vector2 GetRandomSpawnPos()
        {
            return new Vector2 (
                    Min.X + FastHash.GetHashFloat((uint)this.Id + this.enemyCounter + 10) * (Max.X - Min.X),
                    Min.Y + FastHash.GetHashFloat((uint)this.Id + this.enemyCounter - 10) * (Max.Y - Min.Y)
                );
        }

        /// <summary>
        /// Edits go to the settings rectangle, not this entity's Min and Max, until settings are
        /// applied again.
        /// </summary>
        public List<Vector2> EditableVerts { get { return this.Settings.EditableVerts; } set { this.Settings.EditableVerts = value; } }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon {
            get {
                return true;
            }
        }
    }
}
