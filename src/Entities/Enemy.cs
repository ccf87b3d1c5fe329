/*
 * Drives one enemy: it follows a Bezier path supplied by the level's AIPathManager, wanders or
 * chases the closest player, takes hits with blood, nudges and hit animations, and on death
 * credits the killer and may drop gibs and jewels or explode. The lifecycle runs in this order:
 * ApplySettings, then Initialize (gibs, network id, base speed), then OnPostInitialise (builds the
 * path), then OnActivate (fresh path and co-op HP scaling), then Update each frame. In network
 * games only the host rebuilds paths and broadcasts them. Other peers replay those paths through
 * NetworkEnemyStateUpdate. Kills that arrive over the network are flagged by NetworkKill and
 * applied on the next Update.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Gnomic;
using Gnomic.Entities;
using SquareHeroes.AI.Path;
using Gnomic.Util;
using Gnomic.UI;

namespace SquareHeroes.Entities
{
  public class Enemy : SquareHeroesEntity
  {
    /// <summary>
    /// Radius handed to DoExplosion when an Explosive enemy dies.
    /// </summary>
    public const float BOMBER_EXPLOSION_RADIUS = 6;

    /// <summary>
    /// Typed view of the settings, assigned in ApplySettings from the same object the base class
    /// casts.
    /// </summary>
    public EnemySettings Settings;

    /// <summary>
    /// Cache key that NetworkEnemyStateUpdate passes to FetchEnemyFromCache when a packet asks for
    /// an inactive enemy to be shown.
    /// </summary>
    public string PoolName { get; set; }
    AIPathManager pathManager;

    //The path taken by this Enemy
    internal BezierSegment currentPath;

    /// <summary>
    /// Restarted by every DoHit and ticked in Update, which returns to the default animation once
    /// it runs out. OnActivate marks it ready.
    /// </summary>
    SimpleTimer hitTimer = new SimpleTimer(0.3f);
    /// <summary>
    /// Gates touch attacks in OnTouch to at most one every 0.5 s.
    /// </summary>
    SimpleTimer attackTimer = new SimpleTimer(0.5f);
    /// <summary>
    /// Keys of the last 7 hits, so repeated contacts from one use of a weapon deal damage only
    /// once.
    /// </summary>
    CircularQueue<int> hitByList = new CircularQueue<int>(7);

    // Used for Interpolations
    Vector2 targetMovePosition;
    /// <summary>
    /// Set by NetworkKill and consumed by the next Update, which performs the kill there.
    /// </summary>
    private bool networkKill = false;

    /// <summary>
    /// Chosen only when the path needs new waypoints. Update also reads it to aim the facing.
    /// </summary>
    private SquareHeroesEntity targetPlayer;

    /// <summary>
    /// Unclamped speed used to step along the path. maxSpeed, which the base class uses as its
    /// velocity cap, is derived from it each frame.
    /// </summary>
    private float currentMaxSpeed;

    private GibGroup Gibs;

    protected Vector2 facing;

    public override void ApplySettings(EntitySettings settings)
    {
      base.ApplySettings(settings);

      Settings = CastSettings<EnemySettings>(settings);
    }

    /// <summary>
    /// The collision filter is rebuilt only when the faction actually changes. The setter writes
    /// straight to the physics body, so it needs a body to exist.
    /// </summary>
    public override Faction Faction
    {
      get { return base.Faction; }
      set
      {
        if (Faction != value)
        {
          base.Faction = value;
          // Enemies collide with Walls, Players & respective Faction
          CollisionCategories = CollisionCategory.Enemy | value.CollisionCategories();
          CollidesWith = CollisionCategory.Terrain | CollisionCategory.Player | value.CollidesWith();
        }
      }
    }

    public bool IsNetworkMaster
    {
      get { return screen.IsNetworkEnabled && Network.IsHost; }
    }

    public bool IsNetworkSlave
    {
      get { return screen.IsNetworkEnabled && !Network.IsHost; }
    }

    /// <summary>
    /// Returns true only when waypoints were rebuilt this frame, and Update uses that to decide
    /// whether the host broadcasts the path. A peer that is not the host never rebuilds; it only
    /// advances the path it received. An invalid path restarts from the current position. Needing
    /// new waypoints picks a target: no live target means random waypoints, while co-op uses a
    /// dynamic path and other modes steer towards the target's position.
    /// </summary>
    bool UpdatePath(float dt)
    {
      if (currentPath == null ||
          !IsAlive) // this should not be called but is anyway :|
        return false;

      // The bar shows only while the enemy is alive and below full health.
      if (hud.HealthBar != null)
        hud.HealthBar.IsVisible = IsAlive && hitPointsCurrent < hitPointsMaximum;

      bool regeneratedPath = false;

      if (!IsNetworkSlave)
      {
        if (!currentPath.IsValid)
        {
          currentPath.GeneratePathStartingAt(this.Position, 3);
          regeneratedPath = true;
        }
        else if (currentPath.RequiresNewWaypoints)
        {
          regeneratedPath = true;
          targetPlayer = null;

          if (Settings.AttackClosestPlayer)
            targetPlayer = GetClosestPlayer();

          if (targetPlayer == null || !targetPlayer.IsAlive)
            currentPath.GeneratePathWaypointsRandomly(3);
          else
          {
            if (GameStatus.Instance.IsAnyCoopMode)
              currentPath.GenerateDynamicPathTowards(targetPlayer, 2, false);
            else
              currentPath.GeneratePathWaypointsTowards(targetPlayer.Position, 3, false, 0.2f);
          }
        }
      }

      // Advances targetMovePosition along the path at currentMaxSpeed over dt. Update then pushes
      // the body towards that point.
      if (currentPath.IsValid)
      {
        //This will generate a new path point if necessary.
        this.targetMovePosition = currentPath.MoveForward(this.targetMovePosition,
                                                          this.currentMaxSpeed,
                                                          dt);
      }
      return regeneratedPath;
    }

    #region Life Cycle

    /// <summary>
    /// Loads and initialises the optional gib group, registers with NetworkLevelManager to get a
    /// NetworkId in network games, and seeds currentMaxSpeed before the first Update.
    /// </summary>
    public override void Initialize(GameScreen parentScreen)
    {
      base.Initialize(parentScreen);

      if (!string.IsNullOrEmpty(Settings.GibsFile))
      {
        var gibSettings = parentScreen.ParentGame.Content.Load<GibGroupSettings>(Settings.GibsFile);
        Gibs = (GibGroup)gibSettings.CreateEntity();
        Gibs.Initialize(parentScreen);
      }
      if (GameStatus.Instance.IsNetworkGame)
        NetworkId = NetworkLevelManager.AddEnemy(this);

      currentMaxSpeed = Settings.MaxSpeed;
    }

    /// <summary>
    /// The path manager is looked up here rather than in Initialize. Without one, currentPath stays
    /// null and UpdatePath returns false every frame.
    /// </summary>
    public override void OnPostInitialise()
    {
      base.OnPostInitialise();

      pathManager = parentScreen.GetEntity<AIPathManager>();

      if (pathManager != null)
      {
        currentPath = new BezierSegment(pathManager, 
                                        GameStatus.Instance.IsAnyCoopMode,
                                        6);
        currentPath.STEPFORWARD = 0.001f;
      }
    }
    #endregion

    protected override void UpdateHudElements()
    {
      base.UpdateHudElements();

      if (hud.HealthBar != null)
        hud.HealthBar.SetAmount(hitPointsMaximum, hitPointsCurrent);
    }

    /// <summary>
    /// A dead enemy still runs the base update so its physics and display move on. A pending
    /// network kill takes the whole frame. When player input is disabled, timers still tick but
    /// path following and speed updates stop.
    /// </summary>
    public override void Update(float dt)
    {
      // update movement etc
      base.Update(dt);

      if (!IsAlive)
        return;

      if (networkKill)
      {
        ActuallyNetworkKill();
        networkKill = false;
        return;
      }

      // it is not right to create new timer cd upon each hit
      //  so I move it here
      if (!hitTimer.Ready)
        if (hitTimer.Update(dt))
          PlayDefaultAnim();

      if (!attackTimer.Ready)
        if (attackTimer.Update(dt))
          PlayDefaultAnim();

      if (SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled)
        return;

      // On a peer that is not the host, the result is false, because that peer never rebuilds its
      // path.
      bool regeneratedPath = UpdatePath(dt);

      if (IsNetworkMaster)
      {
        if(regeneratedPath)
          Network.SendEnemyState(this.NetworkId, currentPath);
      }

      // do movement
      Vector2 directionToTargetMovePosition = targetMovePosition - this.Position;
      float distanceToTargetMovePosition = directionToTargetMovePosition.Length();

      // A gap of more than 3 units snaps the body to the target. For example, with a gap of 4 the
      // body is placed on the target and the distance becomes 0, so the speed lerp below picks 0.8
      // × currentMaxSpeed.
      if (distanceToTargetMovePosition > 3) // < minimum distance to move per frame
      {
        // this is likely due to the entity being pulled sideways by another entity
        SetPosition(targetMovePosition);
        distanceToTargetMovePosition = 0;
      }
      else if (distanceToTargetMovePosition > 0.01f)
      {
        // Normalises the direction, since MoveTowards scales it by MoveForce.
        directionToTargetMovePosition *= (1.0f / distanceToTargetMovePosition);

        MoveTowards(directionToTargetMovePosition);
        if (targetPlayer != null)
        {
          Vector2 toTargetPlayer = targetPlayer.Position - this.Position;
          float distSqToTargetPlayer = toTargetPlayer.LengthSquared();
          // Within 5 units of its target the enemy faces the player; otherwise it faces along its
          // path.
          if (distSqToTargetPlayer < 5.0f * 5.0f &&
              distSqToTargetPlayer > 0.00001f)
          {
            Facing = Vector2.Normalize(toTargetPlayer);
          }
          else
            Facing = directionToTargetMovePosition;
        }
        else
          Facing = directionToTargetMovePosition;

      }

      // Calculate local variables
      //  must be done at the end of update because MaxSpeed is referenced by SquareHeroesEntity.Update()
      if (GameStatus.Instance.IsAnyCoopMode)
        currentMaxSpeed = this.Settings.MaxSpeed + Math.Min(3, screen.LevelController.SecondsEllapsedSinceMatchStart / 180f);
      else
        currentMaxSpeed = this.Settings.MaxSpeed;

      //Interpolate max speed from distance to target... so they wont go zooming off and mess our whole network game...
      float distLerpFactor = MathHelper.Clamp(distanceToTargetMovePosition, 0f, 1f);
      // Distance 0 gives 0.8× speed, 0.5 gives 1.0× and 1 or more gives 1.2×, so a lagging enemy
      // catches up and a close one slows down. In co-op the base speed grows by seconds/180,
      // capped at +3; after 360 s that is +2.
      maxSpeed = MathHelper.Lerp(currentMaxSpeed * 0.8f,
                                 currentMaxSpeed * 1.2f,
                                 distLerpFactor);
    }

    /// <summary>
    /// Sets Position only, not the body. Before OnPostInitialise has built a path, nothing else
    /// happens.
    /// </summary>
    public void PregeneratePath(Vector2 pos)
    {
      this.Position = pos;

      if (currentPath == null)
        return; // Not yet initialised.

      currentPath.GeneratePathStartingAt(pos, 3);
    }

    /// <summary>
    /// Runs after the base activation has reset HP to HitPointsMax, so the co-op scaling below
    /// overrides it. Any network kill still pending from the enemy's last life is cleared.
    /// </summary>
    protected override void OnActivate()
    {
      base.OnActivate();

      hitTimer.Ready = true;

      if (this.currentPath != null && !this.currentPath.IsValid)
      {
        //Generate a path for the current heading...
        PregeneratePath(this.Position);
      }

      if (networkKill)
        networkKill = false;

      // Add extra hp for each extra player
      if (GameStatus.Instance.IsAnyCoopMode && Settings.PerPlayerExtraHP > 0)
      {
        // Counts human players and ignores the first. With 3 humans, HitPointsMax 100 and
        // PerPlayerExtraHP 50, this gives 100 + 2 × 50 = 200 HP.
        int extraPlayers = 0;
        foreach (Player p in screen.AllPlayers)
          if (!p.IsBot)
            extraPlayers++;

        if (extraPlayers > 0) extraPlayers--;

        this.MaximumHP = Settings.HitPointsMax + (extraPlayers * Settings.PerPlayerExtraHP);
        this.CurrentHP = this.MaximumHP;
      }
    }

    /// <summary>
    /// Replaces the local path with the one in the packet, then steps it forward by the packet
    /// latency from its last point. If the host says the enemy should be active, it is taken from
    /// the pool, placed at the path's last point and activated.
    /// </summary>
    internal void NetworkEnemyStateUpdate(float latency, 
                                          PacketReader packet,
                                          bool shouldBeActivated)
    {
      currentPath.Read(packet);

      // Get path to last pos based on latency since we last recieved a packet
      // So there's actually no local MaxSpeed on Master side,
      // instead client Max Speed is calculated by first sending its move position as path data,
      // then  it is affected by client's currentMaxSpeed in currentPath.MoveForward
      // instead of by Entity.maxSpeed
      this.currentPath.MoveForward(this.currentPath.LastPos, currentMaxSpeed, latency);

      if (shouldBeActivated &&
          !this.IsActivated)
      {
        screen.LevelController.FetchEnemyFromCache(PoolName, this);
        SetPosition(currentPath.LastPos);
        Activate();
      }
    }

    /// <summary>
    /// Returns the damage actually applied, or 0 for a dead enemy or a repeated hit. A hit that
    /// kills goes straight to Kill, and a surviving hit plays the hit animation and sound, spurts
    /// blood and nudges the sprite.
    /// </summary>
    public override float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Entity implement)
    {
      if (!isAlive)
        return 0;

      // prevent multiple hits
      // fixes laser
      int key = (implement.LastUsageSequence << 16) ^ implement.GetHashCode() ^ ((int)type);
      if (hitByList.Contains(key))
        return 0;
      hitByList.Add(key);

      // don't restart Hit animation constantly
      hitTimer.Reset();

      float damageTaken = 0;

      Player p = aggressor as Player;
      if (p != null && p.IsRemoteNetworkPlayer)
      {
        // A remote player's hit always leaves at least 0.1 HP, so it cannot bring the local HP to
        // zero. For example, 20 damage against 5 HP is cut to 4.9.
        float maxTakenDamage = CurrentHP - 0.1f; // clamp CurrentHP to above 0
        damage = Math.Min(damage, maxTakenDamage);
      }

      damageTaken = base.DoHit(damage, type, origin, source, aggressor, implement);

      if (isAlive)
      {
        PlayNextHitAnim();
        PlaySound(Settings.HitSound);
        Vector2 forceDirection;
        // Without a source, blood goes away from the aggressor, or upwards when there is no
        // aggressor either.
        if (source == null)
        {
          if (aggressor == null)
            forceDirection = Vector2.UnitY;
          else
            forceDirection = Vector2.Normalize(this.Position - aggressor.Position);
        }
        else
        {
          // A still source (a melee hit) has no direction of its own, so the spurt goes up.
          Vector2 sourceVelocity = source.GetVelocity();
          forceDirection = sourceVelocity == Vector2.Zero ? Vector2.UnitY : Vector2.Normalize(sourceVelocity);
        }
        screen.LevelController.SpawnBloodSpurt(origin, forceDirection * 6, this, 0.12f, 0.3f);

        DoHitImpulse(source, type);
      }
      else
        Kill();

      return damageTaken;
    }

    /// <summary>
    /// Nudges the display away from the source. A source at the same spot does nothing. Explosions
    /// push 8 × max(1, 1/dist²): at dist 0.5 that is 32, and at dist 2 it is 8. Melee pushes 4,
    /// projectiles and touch push 2, and other types push 0.
    /// </summary>
    protected void DoHitImpulse(SquareHeroesEntity source, DamageType damageType)
    {
      if (source == null)
        return;

      Vector2 dir = this.Position - source.Position;
      float dist = dir.Length();
      if (dist < 0.001f)
        return;

      // normalise
      dir *= (1.0f / dist);

      float impulse = 0.0f;
      if (damageType == DamageType.Explosion)
        impulse = 8.0f * Math.Max(1.0f, 1.0f / (dist * dist));
      else if (damageType == DamageType.Melee)
        impulse = 4.0f;
      else if (damageType == DamageType.Projectile ||
               damageType == DamageType.Touch)
        impulse = 2.0f;

      NudgeDisplay(impulse * dir);
    }

    private void ActuallyNetworkKill()
    {
      if (!isAlive || !isActivated)
        return;

      // Deals the current HP plus a tiny extra, which TakeDamage clamps to exactly the current HP,
      // leaving 0 HP. OnKilled has to be called separately because TakeDamage does not call it.
      this.TakeDamage(this.CurrentHP + Single.Epsilon, DamageType.Network, true, null, LastAttacker);
      OnKilled();
    }

    /// <summary>
    /// Only records the kill and its credited attacker; the kill itself runs on the next Update. An
    /// unknown attacker id clears LastAttacker.
    /// </summary>
    public void NetworkKill(ushort attackerNetworkId)
    {
      this.networkKill = true;

      Player attacker;
      if (NetworkLevelManager.TryGetPlayer(attackerNetworkId, out attacker))
        this.LastAttacker = attacker;
      else
        this.LastAttacker = null;
    }

    /// <summary>
    /// Touch attacks happen only in co-op, and never against the alien king. An Explosive enemy
    /// kills itself, and OnKilled then sets off the explosion. Any other enemy damages the player
    /// and nudges its sprite towards them by 10.
    /// </summary>
    public override void OnTouch(SquareHeroesEntity entity)
    {
      base.OnTouch(entity);

      if (GameStatus.Instance.IsAnyCoopMode)
      {
        Player player = entity as Player;
        if (player != null &&
            attackTimer.Ready &&
            !player.IsAlienKing)
        {
          attackTimer.Reset();

          if (Settings.BehaviourType == EnemyBehaviourType.Explosive)
          {
            // going to explode anyway...
            Kill();
          }
          else
          {
            PlayNextAttackAnim(false);
            PlaySound(Settings.AttackSound);
            player.DoHit(Settings.PlayerTouchDamage, DamageType.Touch, this.Position, this, this, this);

            Vector2 touchDir = player.Position - this.Position;
            if (touchDir.LengthSquared() > 0.00001f)
              NudgeDisplay(10 * Vector2.Normalize(touchDir));
          }
        }
      }
    }

    /// <summary>
    /// Credits a Player killer, and only the peer owning that player sends the kill message. The
    /// path is cleared, and the base class then plays the death animation, deactivates and raises
    /// Killed. Gibs, random rotation, jewels and explosion follow.
    /// </summary>
    protected override void OnKilled()
    {
      Player p = LastAttacker as Player;
      if (p != null)
      {
        p.HandleKillAlien();

        // Only perform this message if the attacker is the local player.
        if (GameStatus.Instance.IsNetworkGame &&
            !p.IsRemoteNetworkPlayer)
        {
          Network.SendPlayerKilledEnemy(NetworkId, p.NetworkId);
        }
      }

      PlaySound(Settings.DeathSound);

      if (currentPath != null)
        currentPath.Clear();

      base.OnKilled();

      if (this.Gibs != null &&
          !this.Gibs.IsActivated &&
          (float)Rand.NextDouble() < Settings.GibsChance)
      {
        Gibs.Position = Position;
        Gibs.Activate();
      }

      if (Settings.RandomiseDeathRotation)
        Rotation = (float)Rand.NextDouble() * MathHelper.TwoPi;

      if (ShouldSpawnJewels)
      {
        // Jewels fly away from the killing player, or along (0, -1) when none is known.
        Vector2 dir = Vector2.Zero;

        if (p != null)
        {
          dir = Position - p.Position;
          dir.Normalize();
        }
        else
        {
          dir = new Vector2(0, -1);
        }

        SpawnJewels(dir);
      }

      // handle explosion...
      if (Settings.BehaviourType == EnemyBehaviourType.Explosive)
        ((LevelScreen)parentScreen).DoExplosion(this, p, Position, 1.0f, 40.0f, 2.0f, BOMBER_EXPLOSION_RADIUS, this);
    }

    public Vector2 Facing
    {
      get { return facing; }
      set { SetFacing(value); }
    }

    /// <summary>
    /// A left-facing direction flips the sprite and mirrors the angle with π − angle, so the clamp
    /// works on the unflipped angle. The tilt is limited to ±30°.
    /// </summary>
    protected virtual void SetFacing(Vector2 newFacing)
    {
      facing = newFacing;
      bool left = facing.X < 0;
      FlipX = left;
      float rad = VectorUtils.GetRotationAngle(facing);
      if (left)
      {
        rad = MathHelper.WrapAngle(MathHelper.Pi - rad);
      }

      float maxRad = MathHelper.ToRadians(30.0f);
      Rotation = MathHelper.Clamp(rad, -maxRad, maxRad);
    }

    public Player GetClosestPlayer()
    {
      return screen.GetClosestTargetPlayer(this.Position, this.Faction);
    }

    public void MoveTowards(Vector2 direction)
    {
      ApplyForce(direction * Settings.MoveForce);
    }

    /// <summary>
    /// Uses the same pseudo-random argument as SpawnJewels, so the drop test and the drop value
    /// read the same roll.
    /// </summary>
    public bool ShouldSpawnJewels
    {
      get
      {
        float pseudoRandomValue = base.GetCurrentPseudoRandom(2 + (Id / 50f));
        return pseudoRandomValue <= this.Settings.JewelDropChance;
      }
    }

    public void SpawnJewels(Vector2 direction)
    {
      float pseudoRandomValue = base.GetCurrentPseudoRandom(2 + (Id / 50f));

      float diff = Settings.JewelDropValueUpper - Settings.JewelDropValueLower;
      // With lower 10, upper 20 and a roll of 0.35, this gives (int)(10 × 0.35) + 10 = 13.
      int value = (int)(diff * pseudoRandomValue) + Settings.JewelDropValueLower;

      screen.LevelController.SpawnLootSpray(this, Vector2.Zero, direction,
                                            value, Settings.JewelType, 10.0f, 0.05);
    }

    /// <summary>
    /// Empty or null sound names are skipped.
    /// </summary>
    protected void PlaySound(string sound)
    {
      if (!string.IsNullOrEmpty(sound))
        parentScreen.ParentGame.Audio.PlayPseudo3D(sound, this);
    }
  }
}
