/*
 * Base for game entities built on ClipEntity3D: it owns a Farseer physics body, hit points, damage
 * bookkeeping, death, hit and attack animation sets, a HUD, an optional thruster and a decaying
 * visual nudge. The setup order is ApplySettings, then Initialize, which builds the animation
 * subsets, HUD, physics and thruster, then OnActivate, which enables the body and restores full
 * HP. Each Update draws the entity at the body position plus the nudge offset and caps speed at
 * MaxSpeed while alive. Damage flows from DoHit to TakeDamage, and death goes through OnKilled via
 * Kill, with callers deciding when to kill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Gnomic;
using Gnomic.Entities;
using FarseerPhysics.Dynamics;
using Gnomic.Anim;

namespace SquareHeroes.Entities
{
  public class SquareHeroesEntity : ClipEntity3D, IHealthy, Gnomic.Diagnostics.IEditablePolygon, Gnomic.Diagnostics.IEditableTransform2D, IAligned
  {
    /// <summary>
    /// Visual-only offset added to the body position. It lets hits shake the sprite without moving
    /// the physics body.
    /// </summary>
    private Vector2 displayOffset;
    private Vector2 displayOffsetVelocity;
    private Vector2 displayOffsetVelocityStart;
    /// <summary>
    /// True while a nudge is decaying. UpdateDisplayOffset clears it.
    /// </summary>
    private bool displayOffsetActive = false;
    public SquareHeroesEntitySettings Settings;

    /// <summary>
    /// Raised at the end of OnKilled and exposed through Killed.
    /// </summary>
    private event Action killed;

    /// <summary>
    /// LastDamageSource, LastAttacker and LastDamageType change only when a hit removes HP above
    /// zero. OnActivate clears the first two.
    /// </summary>
    public SquareHeroesEntity LastDamageSource;
    public SquareHeroesEntity LastAttacker;
    /// <summary>
    /// Copied from LastAttacker when OnKilled runs.
    /// </summary>
    public SquareHeroesEntity LastKiller;
    public DamageType LastDamageType;

    /// <summary>
    /// The parent screen cast to LevelScreen in Initialize. It is null before that.
    /// </summary>
    internal LevelScreen screen;

    protected Gnomic.Physics.PhysicsStructure physics;

    protected float hitPointsMaximum;
    protected float hitPointsCurrent;
    protected bool isAlive;
    /// <summary>
    /// Main body, which is the first body of the physics structure. It is null when no physics is
    /// configured, and clip physics can swap it.
    /// </summary>
    protected internal Body body;

    protected ClipAnimSet deathAnims; // Animations to play when killed
    protected ClipAnimSet hitAnims;   // Animations to play when hit
    protected ClipAnimSet attackAnims; // Attack animations for melee

    protected Thruster thruster; // Visual Only
    /// <summary>
    /// Velocity cap applied in Update. A value of zero or less disables the cap.
    /// </summary>
    internal float maxSpeed;

    protected Hud.EntityHudElements hud;

    protected Vector2 lastAppliedForce = Vector2.Zero;

    #region Parameters

    Faction faction;

    // NOTE: these categorise this object, what it can collide with
    CollisionCategory collisionCategories;

    // NOTE: these define what this object can collide with
    // this should never be None (category will collide with nothing)
    CollisionCategory collidesWith;

    /// <summary>
    /// Before Initialize the body is null, so only the settings are stored and CreatePhysics later
    /// places the body. Applying settings again afterwards moves and rotates the existing body.
    /// </summary>
    public override void ApplySettings(EntitySettings settings)
    {
      base.ApplySettings(settings);

      Settings = CastSettings<SquareHeroesEntitySettings>(settings);

      this.maxSpeed = Settings.MaxSpeed;

      if (body != null)
      {
        SetPosition(Settings.Position);
        SetRotation(MathHelper.ToRadians(Settings.Rotation));
      }
    }

    public ushort NetworkId { get; set; }

    public event Action Killed
    {
      add { killed += value; }
      remove { killed -= value; }
    }

    public float MaxSpeed
    {
      get { return maxSpeed; }
    }

    /// <summary>
    /// DO NOT MODIFY AFTER CALLING Initialize()!
    /// </summary>
    public Hud.EntityHudElements Hud
    {
      get { return hud; }
    }

    #endregion

    public List<Vector2> EditableVerts
    {
      get { return Settings.EditableVerts; }
      set { Settings.EditableVerts = value; }
    }

    [Microsoft.Xna.Framework.Content.ContentSerializerIgnore]
    public bool IsEditablePolygon
    {
      get { return true; }
    }

    /// <summary>
    /// The body gets the true position, and the drawn Position adds the current nudge offset.
    /// </summary>
    public void SetPosition(Vector2 pos)
    {
      body.Position = pos;
      Position = pos + displayOffset;
    }

    public Vector2 GetVelocity()
    {
      return body.LinearVelocity;
    }

    /// <summary>
    /// Sets the linear velocity of the object.
    /// </summary>
    /// <param name="vel">The Linear Velocity.</param>
    public void SetVelocity(Vector2 vel)
    {
      body.LinearVelocity = vel;
    }

    public void AddLinearVelocity(Vector2 v)
    {
      body.LinearVelocity += v;
    }

    public void SubtractLinearVelocity(Vector2 v)
    {
      body.LinearVelocity -= v;
    }

    public void SetRotation(float rotRadians)
    {
      body.Rotation = rotRadians;
      Rotation = rotRadians;
    }

    /// <summary>
    /// Sets the angular velocity of the object.
    /// </summary>
    /// <param name="angVel">The Angular Velocity in Radians.</param>
    public void SetAngularVelocity(float angVel)
    {
      body.AngularVelocity = angVel;
    }

    /// <summary>
    /// Applies a force to the collision physics body of this object.
    /// </summary>
    /// <param name="force">Force to apply to body.</param>
    public void ApplyForce(Vector2 force)
    {
      // Stored so GetLastAppliedForce can report the most recent push. Only the latest call is
      // kept.
      lastAppliedForce = force;
      body.ApplyForce(ref force);
    }

    public Vector2 GetLastAppliedForce()
    {
      return lastAppliedForce;
    }

    public virtual Faction Faction
    {
      get { return faction; }
      set { faction = value; }
    }

    /// <summary>
    /// This setter and CollidesWith both write straight to the body's filter, so they need the body
    /// to exist.
    /// </summary>
    public CollisionCategory CollisionCategories
    {
      get { return collisionCategories; }
      set
      {
        collisionCategories = value;
        body.CollisionCategories = value;
      }
    }

    public CollisionCategory CollidesWith
    {
      get { return collidesWith; }
      set
      {
        collidesWith = value;
        body.CollidesWith = value;
      }
    }

    #region Life Cycle

    /// <summary>
    /// Settings must already be applied. The HUD is created before physics, and CreatePhysics runs
    /// before the thruster.
    /// </summary>
    public override void Initialize(GameScreen parentScreen)
    {
      screen = (LevelScreen)parentScreen;

      base.Initialize(parentScreen);

      #region Animations

      // Anim set settings are comma-separated name lists.
      char[] tokens = new char[] { ',' };

      if (!string.IsNullOrEmpty(Settings.DeathAnims))
        deathAnims = ClipInstance.Clip.AnimSet.CreateSubSet(true, Settings.DeathAnims.Split(tokens));

      if (!string.IsNullOrEmpty(Settings.HitAnims))
        hitAnims = ClipInstance.Clip.AnimSet.CreateSubSet(true, Settings.HitAnims.Split(tokens));

      if (!string.IsNullOrEmpty(Settings.AttackAnims))
        attackAnims = ClipInstance.Clip.AnimSet.CreateSubSet(true, Settings.AttackAnims.Split(tokens));

      #endregion

      #region Hud Elements

      hud = new Hud.EntityHudElements(this);

      #endregion

      CreatePhysics();
      CreateThruster();
    }

    protected virtual void CreateThruster()
    {
      if (Settings.ThrusterSettings != null)
      {
        thruster = new Thruster(this, Settings.ThrusterSettings);
        thruster.Initialise();
      }
    }

    /// <summary>
    /// Any previous structure is destroyed first, so calling this again rebuilds the physics. With
    /// clip collisions, one body is built per clip joint from that joint's polygons and the clip
    /// then toggles those bodies. Otherwise the structure comes from Settings.Physics.
    /// </summary>
    internal virtual void CreatePhysics()
    {
      if (physics != null)
      {
        physics.Destroy();
        physics = null;
      }

      if (Settings.UseClipCollisions && ClipInstance.Clip.Physics != null)
      {
        #region Create Physics Bodies from Clip

        physics = new Gnomic.Physics.PhysicsStructure(Position);
        // Starts disabled because the clip enables bodies through HandleClipPhysicsAnim.
        physics.Enabled = false;

        Gnomic.Physics.BodySettings settings;

        foreach (var joint in ClipInstance.Clip.Physics)
        {
          settings = null;

          // A joint without configured body settings gets a default body with one fixture.
          if (Settings.Physics != null)
            Settings.Physics.TryFindBodyByAttachmentId(joint.JointId, out settings);

          if (settings == null)
          {
            settings = new Gnomic.Physics.BodySettings();
            settings.Fixtures.Add(new Gnomic.Physics.FixtureSettings());
          }

          foreach (var bodyShape in joint.BodyShapes)
          {
            // Fixture i takes polygon i. Extra fixtures keep their verts, and when a joint has
            // several shapes the last one's polygons win.
            for (int i = 0; i < settings.Fixtures.Count; ++i)
            {
              if (i < bodyShape.Polygons.Count)
              {
                var verts = new FarseerPhysics.Common.Vertices(bodyShape.Polygons[i]);
                var centroid = verts.GetCentroid();
                verts.Translate(-centroid);

                // Converts pixels to meters around the centroid and negates Y, the centroid's too,
                // because screen Y points down. With a scale of 64, a vertex 64 px right of the
                // centroid ends up 1 m right of it.
                verts.Scale(new Vector2(1f / ClipEntity3D.PIXELS_PER_METER, -1f / ClipEntity3D.PIXELS_PER_METER));
                verts.Translate(new Vector2(centroid.X, -centroid.Y) / ClipEntity3D.PIXELS_PER_METER);

                settings.Fixtures[i].Verts = verts.ToArray();
              }
            }
          }

          var body = settings.CreateBody(
            parentScreen.Physics.World, Position, false, null
          );

          physics.Bodies.Add(body);
        }

        // create activation function
        ClipInstance.OnPhysicsStateChanged = HandleClipPhysicsAnim;

        #endregion
      }
      else if (Settings.Physics != null)
        physics = Settings.Physics.CreateStructure(parentScreen.Physics.World, Position, false);

      if (physics != null)
      {
        if (!Settings.ActivateByDefault)
          physics.Enabled = false;

        // The first body becomes the main body whatever route created the structure.
        this.body = physics.Bodies[0];

        // Links the body back to this entity for code that only has the body.
        this.body.UserData = this;

        // The body is placed at Settings.Position, overriding the Position it was created at.
        this.body.Position = Settings.Position;
        // Settings hold rotation in degrees, while SetRotation and the editor setter take radians.
        this.body.Rotation = MathHelper.ToRadians(Settings.Rotation);

        // Default means "keep the body's own filter", so only explicit settings override it.
        if (Settings.CollisionCategories != CollisionCategory.Default)
          CollisionCategories = Settings.CollisionCategories;
        if (Settings.CollidesWith != CollisionCategory.Default)
          CollidesWith = Settings.CollidesWith;
      }
    }

    /// <summary>
    /// Unhooks the clip callback so it no longer reaches into this entity's physics.
    /// </summary>
    public override void Deinitialize()
    {
      base.Deinitialize();
      ClipInstance.OnPhysicsStateChanged = null;
    }

    #endregion

    #region Animations

    /// <summary>
    /// collisionId indexes physics.Bodies. Most joints just toggle their body. When joint 0's body
    /// turns on, it takes over the main body's position and spin and becomes the main body; linear
    /// velocity is not carried over.
    /// </summary>
    private void HandleClipPhysicsAnim(int jointId, int collisionId, bool enable)
    {
      var newBody = physics.Bodies[collisionId];
      var wasEnabled = newBody.Enabled;
      newBody.Enabled = enable;

      if (jointId == 0) // special joint
      {
        if (enable && !wasEnabled)
        {
          // update physics body with new position based on body
          newBody.Position = body.Position;
          newBody.AngularVelocity = body.AngularVelocity;
          body = newBody;
        }
      }
    }

    #endregion

    /// <summary>
    /// Each activation restores full HP from settings, sets the entity alive and forgets earlier
    /// attackers, so pooled entities start clean. Position follows the body.
    /// </summary>
    protected override void OnActivate()
    {
      base.OnActivate();

      if (body != null)
      {
        body.Enabled = true;
        this.Position = body.Position;
      }

      this.hitPointsMaximum = Settings.HitPointsMax;
      this.hitPointsCurrent = hitPointsMaximum;
      this.isAlive = true;

      this.LastAttacker = null;
      this.LastDamageSource = null;

      hud.Activate(parentScreen);
    }

    /// <summary>
    /// Resetting dynamics stops a body deactivated while moving from carrying its velocity into its
    /// next activation.
    /// </summary>
    protected override void OnDeactivate()
    {
      base.OnDeactivate();

      if (body != null)
      {
        this.body.Enabled = false;
        // called when the ship is killed
        //  Needed for cases when the ship is killed in mid air...
        this.body.ResetDynamics();
      }
      hud.Deactivate();
    }

    protected virtual void UpdateHudElements()
    {
      if (hud == null) return;

      // Offsets and zoom factors follow the entity's drawn position and the camera depth, so the
      // HUD must exist before this runs.
      hud.UpdateOffsets(this.Position, parentScreen.Camera3D);
      hud.UpdateZoomFactors(screen.LevelController.ScreenDepthMin, screen.Camera3D.Position.Z);
    }

    public override void Update(float dt)
    {
      base.Update(dt);

      // The offset is updated before Position is rebuilt so that this frame's nudge shows.
      UpdateDisplayOffset(dt);

      if (body != null)
      {
        this.Position = body.Position + displayOffset;
        if (Settings.RotateWithPhysics)
          this.Rotation = body.Rotation;

        // For example, with maxSpd 4 and velocity (6, 8), the speed is 10, so the velocity is
        // scaled by 0.4 to (2.4, 3.2). Dead entities are not capped.
        float maxSpd = this.MaxSpeed;
        if (maxSpd > 0 && IsAlive) // Don't clamp if dead, fixes issue where the bosses don't slide correctly upon death
        {
          float spd = body.LinearVelocity.Length();
          if (spd > maxSpd)
          {
            body.LinearVelocity *= (maxSpd / spd);
          }
        }
      }

      UpdateHudElements();

      UpdateThruster(dt);
    }

    /// <summary>
    /// A spring-like return whose pull grows with the square of the offset. The nudge ends,
    /// snapping the offset to zero, once the offset points against the starting velocity. For
    /// example, with a nudge of (10, 0) and dt 1/60, the offset becomes (0.167, 0) and the velocity
    /// drops by 0.167² × 2000 / 60 ≈ 0.93 to about 9.07.
    /// </summary>
    private void UpdateDisplayOffset(float dt)
    {
      if (displayOffsetActive)
      {
        displayOffset += displayOffsetVelocity * dt;
        float displayOffsetMag = displayOffset.Length();

        if (Vector2.Dot(displayOffset, displayOffsetVelocityStart) < 0)
        {
          displayOffset = Vector2.Zero;
          displayOffsetActive = false;
          return;
        }

        displayOffsetVelocity -= displayOffset * displayOffsetMag * 2000.0f * dt;
      }
    }

    /// <summary>
    /// A new nudge replaces the velocity of any running one but keeps the current offset.
    /// </summary>
    public void NudgeDisplay(Vector2 nudgeVel)
    {
      displayOffsetActive = true;
      displayOffsetVelocityStart = nudgeVel;
      displayOffsetVelocity = nudgeVel;
    }

    protected virtual void UpdateThruster(float dt)
    {
      if (thruster != null)
        thruster.Update(dt);
    }

    #region Health

    public bool IsAlive
    {
      get { return isAlive; }
    }

    public float CurrentHP
    {
      get { return hitPointsCurrent; }
      set { hitPointsCurrent = value; }
    }

    public float MaximumHP
    {
      get { return hitPointsMaximum; }
      set { hitPointsMaximum = value; }
    }

    /// <summary>
    /// For example, setting 0.5 with a maximum of 200 sets current HP to 100.
    /// </summary>
    public float CurrentHPRatio
    {
      get { return hitPointsCurrent / hitPointsMaximum; }
      set { hitPointsCurrent = value * hitPointsMaximum; }
    }

    public virtual float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Entity implement)
    {
      return this.TakeDamage(damage, type, false, source, aggressor);
    }

    /// <summary>
    /// Clamps the damage to the current HP and returns what was removed. For example, 50 damage
    /// against 30 HP takes 30, leaves 0 HP and sets isAlive to false. This method does not call
    /// OnKilled; callers such as Enemy.DoHit or ActuallyNetworkKill do that.
    /// </summary>
    protected virtual float TakeDamage(float damageHitpoints, DamageType type, bool forced, SquareHeroesEntity source, SquareHeroesEntity aggressor)
    {
      if (!isAlive)
        return 0;

      float damageTaken = Math.Min(damageHitpoints, hitPointsCurrent);

      hitPointsCurrent -= damageTaken;
      isAlive = hitPointsCurrent > 0;

      if (damageTaken > 0)
      {
        this.LastDamageSource = source;
        this.LastAttacker = aggressor;
        LastDamageType = type;
      }

      return damageTaken;
    }

    public virtual void OnTouch(SquareHeroesEntity entity)
    {
    }

    /// <summary>
    /// Zeroes HP and marks the entity dead whatever HP it had. When activated, it plays the next
    /// death animation and deactivates after DeathDurationOverride if that is zero or more,
    /// otherwise after the animation length. Without death animations, a negative override means
    /// immediate deactivation. Listeners of Killed run last.
    /// </summary>
    protected virtual void OnKilled()
    {
      LastKiller = LastAttacker;

      hitPointsCurrent = 0;
      isAlive = false;

      if (IsActivated)
      {
        if (deathAnims != null)
        {
          ClipInstance.Play(deathAnims.GetNextAnim(), false, 1.0f);
          if (Settings.DeathDurationOverride >= 0f)
            Deactivate(Settings.DeathDurationOverride);
          else
            Deactivate(ClipInstance.CurrentAnim.DurationInSeconds);
        }
        else if (Settings.DeathDurationOverride >= 0f)
          Deactivate(Settings.DeathDurationOverride);
        else
          Deactivate();
      }

      if (body != null && Settings.DeathDisablePhysics)
      {
        body.Enabled = false;
      }

      if (killed != null)
        killed();
    }

    #endregion

    /// <summary>
    /// The editor setters write to both the settings, which are saved, and the live entity and
    /// body.
    /// </summary>
    Vector2 Gnomic.Diagnostics.IEditableTransform2D.Position
    {
      get { return Position; }
      set
      {
        Settings.Position = value;
        Position = value;

        if (body != null)
          body.Position = value;
      }
    }

    Vector2 Gnomic.Diagnostics.IEditableTransform2D.Scale
    {
      get { return Scale; }
      set
      {
        this.Settings.Scale = value;
        Scale = value;
      }
    }

    float Gnomic.Diagnostics.IEditableTransform2D.Rotation
    {
      get { return Rotation; }
      set
      {
        // Settings keep degrees, while the live rotation is in radians.
        Settings.Rotation = MathHelper.ToDegrees(value);
        Rotation = value;

        if (body != null)
          body.Rotation = value;
      }
    }

    /// <summary>
    /// Kills at once whatever the remaining HP.
    /// </summary>
    public void Kill()
    {
      OnKilled();
    }

    public bool FinishedCurrentAnim
    {
      get { return ClipInstance.CurrentAnim.PlayingState == AnimPlayingState.Finished; }
    }

    public void PlayNamedAnim(string name, bool looping)
    {
      ClipInstance.Play(name, looping);
    }

    public void PlayDefaultAnim()
    {
      ClipInstance.Play(Settings.DefaultAnim, true);
    }

    public virtual void PlayNextHitAnim()
    {
      if (hitAnims != null)
        ClipInstance.Play(hitAnims.GetNextAnim());
    }

    /// <summary>
    /// True only while an unfinished current animation belongs to the attack set.
    /// </summary>
    public bool IsPlayingAttackAnim
    {
      get
      {
        if (attackAnims == null)
          return false;
        else if (FinishedCurrentAnim)
          return false;
        else
          return attackAnims.Anims.Contains(ClipInstance.CurrentAnim.Anim);
      }
    }

    public void PlayNextAttackAnim(bool looping)
    {
      if (attackAnims != null)
        ClipInstance.Play(attackAnims.GetNextAnim(), looping);
    }

    /// <summary>
    /// Reports the first death animation's length, which may differ from the one OnKilled picks
    /// with GetNextAnim. A non-negative override takes priority.
    /// </summary>
    public float DeathAnimDuration
    {
      get
      {
        if (Settings.DeathDurationOverride >= 0f)
          return Settings.DeathDurationOverride;
        else if (deathAnims != null && deathAnims.Anims.Count > 0)
          return deathAnims.Anims[0].DurationInSeconds;
        else
          return 0f;
      }
    }

  }
}
