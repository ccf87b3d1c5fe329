/*
 * Drives one combatant, human or bot, local or networked, player rig or foe rig, through spawning,
 * movement, aiming, weapon switching, damage, death and scoring. A controller chosen at
 * initialization fills inputState; each Update then runs the weapons, the controller, ApplyInput
 * and a small face-reaction state machine (Default, Happy, Hit, Death) timed by
 * stateTransitionTimer. Damage arrives through DoHit or the network methods, and a death runs
 * OnKilled, which credits the attacker through HandleKillPlayer and DoDeathmatchKill, updates
 * profile stats and may schedule a respawn. Collected loot unlocks weapon slots in order, and the
 * timing of kills and pickups feeds combo and jackpot bonuses. Profile stats are snapshotted when
 * the player joins a level and turned into XP both during play and when the level ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Gnomic;
using Gnomic.Util;
using Gnomic.Core;
using Gnomic.Entities;
using Gnomic.Anim;
using Gnomic.Inputs;
using Gnomic.Audio;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Weapons;
using SquareHeroes.Menu;
using SquareHeroes.Resources;
using SquareHeroes.Hud;
using SquareHeroes.Profile;
using SquareHeroes.Audio;

namespace SquareHeroes.Entities
{
  public class Player : SquareHeroesEntity
  {
    /// <summary>
    /// Reaction state for the face and body. Hit and Happy return to Default when
    /// stateTransitionTimer runs out, while Death is left only through OnActivate.
    /// </summary>
    private enum State
    {
      Default,
      Happy,
      Hit,
      Death
    }

    /// <summary>
    /// Seconds a deactivated player may stay out before IsAFK reports true.
    /// </summary>
    private const float INACTIVE_TIME_AFK = 20f;

    /// <summary>
    /// KillStreak value that awards the killing-streak bonus. DoDeathmatchKill tests for equality,
    /// so the bonus fires once per streak, and killing a victim at or above this value counts as a
    /// streak breaker.
    /// </summary>
    private const int KILLS_FOR_STREAK = 5;

    private const float BOT_CHATTINESS = 0f;

    /// <summary>
    /// Starts at Death, so a new player shows no reaction until OnActivate moves it to Default.
    /// </summary>
    private State currentState = State.Death;

    /// <summary>
    /// Shared by the Hit and Happy states. Each transition resets it to its own duration, and
    /// UpdateStateTransitions returns to Default once it expires.
    /// </summary>
    private SimpleTimer stateTransitionTimer = new SimpleTimer(0.5f);

    /// <summary>
    /// Hit lasts 0.24 seconds and Happy 1 second before the face returns to Default.
    /// </summary>
    private const float STATE_TIME_HIT = 0.24f;

    private const float STATE_TIME_HAPPY = 1f;

    /// <summary>
    /// Interval at which local human coop players check their built-up alien kills for an XP popup.
    /// </summary>
    private const float ALIEN_KILL_XP_ACCUMULATOR_INTERVAL = 0.24f;

    private const float TEAM_HALO_FLASH_INTERVAL = 0.24f;

    private const int TEAM_HALO_FLASH_COUNT = 10;

    public PlayerSettings Settings;

    /// <summary>
    /// Single deferred action that Update runs once the current animation finishes, then clears.
    /// Setting it again before then replaces the earlier action.
    /// </summary>
    private Action onCurrentAnimationComplete;

    /// <summary>
    /// Cached delegates let BeHappy and PlayNextHitAnim queue themselves without creating a new
    /// delegate on every call.
    /// </summary>
    private Action beHappyAction;

    private Action playNextHitAnimAction;

    /// <summary>
    /// While this timer runs, ShouldSlowDown is true and ApplyInput scales maxSpeed by
    /// AimMoveSpeedFactor.
    /// </summary>
    private SimpleTimer forceSlowdownTimer;

    /// <summary>
    /// In StayAlive mode this holds the remaining lives: it is set from the win condition and
    /// lowered on each death. In other modes it starts at 0 and grows through UpdateScore.
    /// </summary>
    private int score;

    /// <summary>
    /// Whether the attack face is showing. ApplyInput compares it with IsAiming so faces are
    /// swapped only on a change.
    /// </summary>
    private bool isAimingVisual;

    /// <summary>
    /// Child gravity field. It is activated in OnActivate and switched off on death or
    /// deactivation.
    /// </summary>
    private GravityField jewelField;

    /// <summary>
    /// Optional child clip shown when a weapon unlocks. The HUD is hidden while it plays and
    /// restored by newWeaponUpdateClip_Deactivated.
    /// </summary>
    private ClipEntity3D newWeaponUpdateClip;

    private ParticleEmitterEntity killingStreakParticles;

    private ParticleEmitterEntity regenAmmoParticles;

    private ParticleEmitterEntity regenHealthParticles;

    private ParticleEmitterEntity spawnParticles;

    private ParticleEmitterEntity spawnDistortParticles;

    private QuadEntity3D teamHalo;

    private QuadEntity3D laserSight;

    private QuadEntity3D laserTarget;

    /// <summary>
    /// Seconds of regen particle effect left to play. UpdateRegenParticles counts them down each
    /// frame.
    /// </summary>
    private float regenAmmoAmount;

    private float regenHealthAmount;

    /// <summary>
    /// Face used when the player is not aiming. It starts as FaceNormalAnim, and SetDefaultFaceAnim
    /// can change it.
    /// </summary>
    private string faceDefaultAnim;

    /// <summary>
    /// Stamped in OnDeactivate. MinValue until the first deactivation, which IsAFK's positive check
    /// excludes and which makes TimeUntilRespawn 0.
    /// </summary>
    public double LastDeathTime = double.MinValue;

    private double lastBonusSoundPlayedTime;

    /// <summary>
    /// Last frame's IsFiring. A true-to-false change is the release that fires hold-down weapons.
    /// </summary>
    private bool lastIsFiring;

    private WeaponType lastKillWeaponType;

    /// <summary>
    /// Created only for local human players in coop modes. It stays null otherwise, and Update
    /// checks for that.
    /// </summary>
    private SimpleTimer alienKillXPTimer;

    private SimpleTimer teamHaloFlashTimer;

    private int teamHaloFlashCount;

    /// <summary>
    /// Profile stats cloned when the player joins a level. OnLevelEnding turns all stat gains since
    /// then into XP.
    /// </summary>
    internal PlayerStats profileStatsOnLevelStart;

    /// <summary>
    /// Rolling baseline for in-level XP popups. ApplyAndShowXPDifference measures gains against it.
    /// </summary>
    internal PlayerStats lastProfileStats;

    /// <summary>
    /// Chosen in InitializePlayerController. Activation, deactivation, physics creation and
    /// post-initialise calls are forwarded to it.
    /// </summary>
    internal PlayerControllerBase playerController;

    /// <summary>
    /// Per-frame input written by the controller and read by ApplyInput and by the IsAiming,
    /// IsFiring and JustFired properties.
    /// </summary>
    internal PlayerInputState inputState;

    internal float inputStateLatency;

    internal bool didFire;

    /// <summary>
    /// Cleared at the start of each local ApplyInput.
    /// </summary>
    internal bool justStartedHoldingDown;

    /// <summary>
    /// MaxSpeed from settings, kept so the slowdown factor always scales the unmodified value.
    /// </summary>
    internal float defaultMaxSpeed;

    internal byte firedSeqCounter;

    internal Projectile lastProjectileFired;

    /// <summary>
    /// Damage and regen modifiers from the profile's hat, built in InitDamagePerks.
    /// </summary>
    internal Perks perks;

    public PlayerInstanceSettings PlayerInstanceSettings;

    public bool IsInNetworkGame;

    public bool IsRemoteNetworkPlayer;

    public bool IsLocalNetworkPlayer;

    public NetworkGamer NetworkGamer;

    /// <summary>
    /// Cleared on deactivation and on spawn. While set, InactiveTime is 0 and manual respawn is
    /// unavailable.
    /// </summary>
    public bool IsRespawning;

    public bool IsRespawningDelayed;

    /// <summary>
    /// Skull and Ghost are created only for non-foe rigs, so both stay null on foes.
    /// </summary>
    public Skull Skull;

    public Ghost Ghost;

    public bool IsReady;

    public bool IsWinner;

    public bool HasKilledWithMolotov;

    public bool HasKilledWithFlamethrower;

    public bool HasKilledWithCorssbow;

    public bool HasKilledWithHarpoon;

    public bool HasKilledWithLaser;

    public bool HasKilledWithMachine;

    /// <summary>
    /// Starts true and is cleared by the LastKillWeaponType setter on the first kill with a
    /// non-explosive weapon.
    /// </summary>
    public bool HasKilledWithOnlyExplosives = true;

    public bool StartedWhenRoundStarted;

    public float HealthRegenerated;

    public float TeamHealthRegenerated;

    public float TeamAmmoRegenerated;

    public int KillStreaksInMatch;

    public int AlienKills;

    /// <summary>
    /// Kills and deaths change only through UpdateKills, UpdateDeaths, the Network setters,
    /// ApplyStatistics and OnLevelStarting.
    /// </summary>
    private int playerKills;

    public int HumanKills;

    private int playerDeaths;

    /// <summary>
    /// Consecutive player kills without dying. OnKilled resets it while the level is in game.
    /// </summary>
    public int KillStreak;

    public Ammo Ammo;

    /// <summary>
    /// Last slot switched to that was neither Melee nor Special. ToggleWeaponWithMelee returns to
    /// it.
    /// </summary>
    public WeaponSlot lastGunSlot = WeaponSlot.Light;

    /// <summary>
    /// Main weapon held in the gun arm. A front-arm weapon is tracked separately and never replaces
    /// it.
    /// </summary>
    private Weapon activeWeapon;

    private Weapon activeFrontArmWeapon;

    /// <summary>
    /// One entry per WeaponSlot, indexed by the slot's integer value. InitializeWeapons fills all
    /// five.
    /// </summary>
    public List<Weapon> Weapons;

    /// <summary>
    /// True while aiming toward positive X. wasFlipped keeps last frame's value so
    /// UpdatePlayerRotations can snap the pose on a turn rather than ease it.
    /// </summary>
    protected bool isFlipped = true;

    protected bool wasFlipped = true;

    /// <summary>
    /// Last aim direction, kept unchanged on frames where input supplies none.
    /// </summary>
    protected internal Vector2 aimDirection = Vector2.UnitX;

    private int frontArmJointId;

    private int gunArmJointId;

    private int eye0JointId;

    private int eye1JointId;

    /// <summary>
    /// Gun arm angle relative to the facing side, computed in UpdatePlayerRotations.
    /// </summary>
    internal float gunRotation;

    /// <summary>
    /// Screen-space position cached by Draw3D.
    /// </summary>
    private Vector2 screenPosition;

    private ClipEntity3D bonusClip;

    /// <summary>
    /// killTimer closes a short burst of kills, and killTimerLong keeps a running total across
    /// bursts; UpdateBonusCombos combines them.
    /// </summary>
    private SimpleTimer killTimer;

    private SimpleTimer killTimerLong;

    private int killCounter;

    private int killCounterLong;

    /// <summary>
    /// Window in which collected loot adds toward a jackpot. jackpotCounter resets when it expires.
    /// </summary>
    private SimpleTimer jackpotTimer;

    private int jackpotCounter;

    public override void ApplySettings(EntitySettings settings)
    {
      base.ApplySettings(settings);
      // Keeps a typed reference to the settings once the base class has applied them.
      this.Settings = base.CastSettings<PlayerSettings>(settings);
    }

    public float HealthRegeneratedPerMax
    {
      get
      {
        // Fraction of one full health bar regenerated, for example 150 regenerated against a 100
        // maximum gives 1.5.
        return this.HealthRegenerated / base.hitPointsMaximum;
      }
    }

    public float TeamHealthRegeneratedPerMax
    {
      get
      {
        return this.TeamHealthRegenerated / base.hitPointsMaximum;
      }
    }

    public float TeamAmmoRegeneratedPerMax
    {
      get
      {
        // Same ratio for ammo given to the team, measured against Ammo.Maximum.
        return this.TeamAmmoRegenerated / this.Ammo.Maximum;
      }
    }

    public WeaponType LastKillWeaponType
    {
      get
      {
        return this.lastKillWeaponType;
      }
      set
      {
        this.lastKillWeaponType = value;
        // Once the flag is false, this setter never sets it back. Each explosive weapon type
        // leaves it unchanged, and any other type clears it.
        if (this.HasKilledWithOnlyExplosives)
        {
          switch (value)
          {
            case WeaponType.RocketLauncher:
              break;
            case WeaponType.GrenadeLauncher:
              break;
            case WeaponType.StickyBomb:
              break;
            case WeaponType.Molotov:
              break;
            case WeaponType.ProximityMine:
              break;
            case WeaponType.BombLauncher:
              break;
            case WeaponType.BagNuke:
              break;
            default:
              this.HasKilledWithOnlyExplosives = false;
              break;
          }
        }
      }
    }

    public int Score
    {
      get
      {
        return this.score;
      }
    }

    public bool HasLivesLeft
    {
      get
      {
        // In TeamStayAlive the faction score is the team's remaining lives, less the members still
        // alive: a score of 5 with 2 alive leaves 3, so the player has lives. In StayAlive the
        // player's own score is its lives, and other modes always report lives left.
        switch (GameStatus.Instance.Scenario.Mode)
        {
          case GameMode.TeamStayAlive:
            return this.screen.LevelController.GetFactionScore(Faction) - this.screen.GetAlivePlayersInFaction(Faction) > 0;
          case GameMode.StayAlive:
            return this.score > 0;
          default:
            return true;
        }
      }
    }

    public bool IsBot
    {
      get
      {
        return this.PlayerInstanceSettings.IsBot;
      }
    }

    public bool IsHuman
    {
      get
      {
        return !this.PlayerInstanceSettings.IsBot;
      }
    }

    public bool IsLocalHumanPlayer
    {
      get
      {
        return !this.PlayerInstanceSettings.IsRemoteNetworkPlayer && !this.PlayerInstanceSettings.IsBot;
      }
    }

    public bool IsLocalPlayer
    {
      get
      {
        // Outside network games every player, bots included, counts as local.
        return !this.IsInNetworkGame || !this.PlayerInstanceSettings.IsRemoteNetworkPlayer;
      }
    }

    public NetworkPlayerController NetworkController
    {
      get
      {
        // Null unless the controller is a NetworkPlayerController.
        return this.playerController as NetworkPlayerController;
      }
    }

    public PlayerProfile Profile
    {
      get
      {
        return this.PlayerInstanceSettings.Profile;
      }
    }

    public int PlayerKills
    {
      get
      {
        return this.playerKills;
      }
    }

    public int PlayerDeaths
    {
      get
      {
        return this.playerDeaths;
      }
    }

    public override Faction Faction
    {
      get
      {
        return base.Faction;
      }
      set
      {
        // Only a real change does any work, so assigning the current faction leaves colours and
        // collision untouched.
        if (base.Faction != value)
        {
          // Keeps PlayerInstanceSettings in step, since Initialize reads the faction from there.
          this.PlayerInstanceSettings.Faction = value;
          base.Faction = value;
          Color factionColour = value.GetFactionColour(this.PlayerInstanceSettings.Color);
          // Kingslayer keeps the player's own colour rather than the faction colour.
          if (!GameStatus.Instance.IsKingslayerMode)
          {
            this.SetPlayerFactionColor(factionColour);
          }
          // Collision bits combine the general player category with the faction's own categories
          // and collision mask.
          this.CollisionCategories = CollisionCategory.Player | value.CollisionCategories();
          this.CollidesWith = CollisionCategory.PlayerCollidesWith | value.CollidesWith();
          // Weapons that carry a faction take the new one too.
          foreach (Weapon weapon in this.Weapons)
          {
            IAligned aligned = weapon as IAligned;
            if (aligned != null)
            {
              aligned.Faction = value;
            }
          }
        }
      }
    }

    private void PlayAnimsForCurrentVisualState()
    {
      // Rebuilds the whole pose from the start: body, face, gun arm, front arm and, for non-foes,
      // the hat, with a zero-time Update after each Play. Called after activation and loadout
      // changes.
      this.ClipInstance.Play(this.Settings.DefaultAnim, this.Settings.DefaultAnimLooping, 1f);
      this.ClipInstance.Update(0f);
      this.ClipInstance.Play(this.Settings.FaceNormalAnim, false, 1f);
      this.ClipInstance.Update(0f);
      this.PlayCurrentWeaponAnim();
      this.ClipInstance.Update(0f);
      this.PlayCurrentFrontArmWeaponAnim();
      this.ClipInstance.Update(0f);
      if (this.Settings.IsFoe)
      {
        return;
      }
      this.ClipInstance.Play(this.PlayerInstanceSettings.HatAnim, false, 1f);
      this.ClipInstance.Update(0f);
    }

    public Weapon ActiveWeapon
    {
      get
      {
        return this.activeWeapon;
      }
    }

    public WeaponSlot ActiveWeaponSlot
    {
      get
      {
        // Reports the main weapon's slot. A held bag does not change it.
        return this.activeWeapon.Settings.WeaponSlot;
      }
    }

    public bool IsBagEquipped
    {
      get
      {
        // Any equipped front-arm weapon counts as a bag.
        return this.activeFrontArmWeapon != null;
      }
    }

    public WeaponSlot CurrentUnlock
    {
      get
      {
        // Highest slot unlocked so far, stored in the instance settings. Slots above it cannot be
        // selected.
        return this.PlayerInstanceSettings.CurrentUnlock;
      }
      set
      {
        this.PlayerInstanceSettings.CurrentUnlock = value;
      }
    }

    public int CurrentLoot
    {
      get
      {
        return this.PlayerInstanceSettings.CurrentLoot;
      }
      set
      {
        this.PlayerInstanceSettings.CurrentLoot = value;
      }
    }

    public float CurrentLootLevel
    {
      get
      {
        int currentLoot = this.CurrentLoot;
        // Progress toward the next unlock: 3 loot against a cost of 6 gives 0.5, and loot above
        // the cost is capped at 1.
        int costOfNextUnlock = this.GetCostOfNextUnlock();
        if (currentLoot > costOfNextUnlock)
        {
          return 1f;
        }
        return (float)currentLoot / (float)costOfNextUnlock;
      }
    }

    public bool IsAiming
    {
      get
      {
        return this.inputState.IsAiming;
      }
    }

    public bool IsFiring
    {
      get
      {
        return this.inputState.IsFiring;
      }
    }

    public bool JustFired
    {
      get
      {
        return this.inputState.JustFired;
      }
    }

    public Vector2 AimDirection
    {
      get
      {
        return this.aimDirection;
      }
    }

    public bool ShouldDropJewels
    {
      get
      {
        // Loot drops on death in versus modes only.
        return !GameStatus.Instance.IsAnyCoopMode;
      }
    }

    public Vector2 GetWorldPositionWeaponArm(Vector2 localPos)
    {
      // The X scale is mirrored while flipped, so one local offset works for either facing.
      Vector2 s = new Vector2(this.isFlipped ? -1f : 1f, 1f);
      return this.ClipInstance.AbsoluteTransforms[this.gunArmJointId].TransformPoint(localPos, s);
    }

    public Vector2 GetWorldPositionFrontArm(Vector2 localPos)
    {
      Vector2 s = new Vector2(this.isFlipped ? -1f : 1f, 1f);
      return this.ClipInstance.AbsoluteTransforms[this.frontArmJointId].TransformPoint(localPos, s);
    }

    public bool DeathmatchCollisionsOn
    {
      get
      {
        // Tracks the OtherPlayers category bit. Clearing it removes the player from
        // player-versus-player collision.
        return (this.CollisionCategories & CollisionCategory.OtherPlayers) == CollisionCategory.OtherPlayers;
      }
      set
      {
        if (value)
        {
          this.CollisionCategories |= CollisionCategory.OtherPlayers;
          return;
        }
        this.CollisionCategories &= ~CollisionCategory.OtherPlayers;
      }
    }

    public Vector2 AbovePlayer
    {
      get
      {
        // Fixed offsets in world units above and below the body, used to place text and bonus
        // popups.
        return new Vector2(base.Position.X, base.Position.Y + 2.25f);
      }
    }

    public Vector2 BelowPlayer
    {
      get
      {
        return new Vector2(base.Position.X, base.Position.Y - 1f);
      }
    }

    public Vector2 BonusAnimPosition
    {
      get
      {
        return new Vector2(base.Position.X, base.Position.Y + 3.5f);
      }
    }

    public PlayerProfile LocalHumanProfile
    {
      get
      {
        if (!this.IsLocalHumanPlayer)
        {
          return null;
        }
        return this.Profile;
      }
    }

    public Vector2 ScreenPosition
    {
      get
      {
        return this.screenPosition;
      }
    }

    public override void Initialize(GameScreen parentScreen)
    {
      // Network flags are set first because InitializePlayerController chooses the controller type
      // from them.
      this.IsInNetworkGame = GameStatus.Instance.IsNetworkGame;
      this.IsLocalNetworkPlayer = (this.IsInNetworkGame && !this.PlayerInstanceSettings.IsRemoteNetworkPlayer);
      this.IsRemoteNetworkPlayer = (this.IsInNetworkGame && this.PlayerInstanceSettings.IsRemoteNetworkPlayer);
      // The controller is created before base.Initialize, so the CreatePhysics and
      // OnPostInitialise overrides can already forward to it.
      this.InitializePlayerController();
      base.Initialize(parentScreen);
      this.JointOffsetsZ = new float[]
			{
				0f,
				0f,
				0f,
				0f,
				0f,
				0f,
				0f,
				0f,
				0.1f
			};
      // Weapons and perks are built before the rig lookups and colour setup that follow.
      this.InitializeWeapons();
      this.InitDamagePerks();
      this.CurrentLoot = 0;
      this.CurrentUnlock = WeaponSlot.Melee;
      // Foe rigs use foe joint names for the arms, while the eye joints are always looked up by
      // player names.
      if (this.Settings.IsFoe)
      {
        this.frontArmJointId = this.ClipInstance.FindJointId("foe.armFront.0");
        this.gunArmJointId = this.ClipInstance.FindJointId("foe.armBack.0");
      }
      else
      {
        this.frontArmJointId = this.ClipInstance.FindJointId("player.armFront.0");
        this.gunArmJointId = this.ClipInstance.FindJointId("player.armBack.0");
      }
      this.eye0JointId = this.ClipInstance.FindJointId("player.eye.0");
      this.eye1JointId = this.ClipInstance.FindJointId("player.eye.1");
      this.ClipInstance.Clip.AnimSet["melee"].MustComplete = true;
      this.ClipInstance.Clip.AnimSet["kickback"].MustComplete = true;
      if (!this.Settings.IsFoe)
      {
        this.ClipInstance.Clip.AnimSet[this.Settings.FaceHappyAnim].MustComplete = true;
        this.ClipInstance.Clip.AnimSet[this.Settings.FaceNormalAnim].MustComplete = true;
        this.ClipInstance.Clip.AnimSet[this.Settings.FaceAttackAnim].MustComplete = true;
      }
      // Body collisions are routed to body_OnCollision, which handles enemy touches and crates.
      this.body.OnCollision += new OnCollisionEventHandler(this.body_OnCollision);
      this.beHappyAction = new Action(this.BeHappy);
      this.playNextHitAnimAction = new Action(this.PlayNextHitAnim);
      this.faceDefaultAnim = this.Settings.FaceNormalAnim;
      this.jewelField = base.GetChildByType<GravityField>(true);
      this.newWeaponUpdateClip = base.GetChildByName<ClipEntity3D>("UIUpdate", false);
      if (this.newWeaponUpdateClip != null)
      {
        this.newWeaponUpdateClip.Deactivated += new Action<Entity>(this.newWeaponUpdateClip_Deactivated);
      }
      // Optional bonus popup clip. ShowBonusAnim does nothing when it is missing.
      this.bonusClip = base.GetChildByName<ClipEntity3D>("KillComboClip", false);
      this.killCounter = 0;
      this.killCounterLong = 0;
      this.killTimer = new SimpleTimer(this.Settings.KillTimerInterval);
      this.killTimerLong = new SimpleTimer(this.Settings.KillTimerIntervalLong);
      this.jackpotTimer = new SimpleTimer(this.Settings.JackpotTimerInterval);
      this.teamHalo = base.GetChildByName<QuadEntity3D>("TeamHalo", false);
      this.laserSight = base.GetChildByName<QuadEntity3D>("LaserSight", false);
      this.laserTarget = base.GetChildByName<QuadEntity3D>("LaserTarget", false);
      // The name goes into both the live text and its settings.
      this.hud.NameText.TextValue = (this.hud.NameText.Settings.Text = this.PlayerInstanceSettings.PlayerName);
      // Colours start from the player's own colour. The Faction assignment below recolours only
      // when it actually changes the faction.
      this.SetPlayerFactionColor(this.PlayerInstanceSettings.Color);
      this.forceSlowdownTimer = new SimpleTimer(0.2f);
      this.defaultMaxSpeed = this.Settings.MaxSpeed;
      this.Faction = this.PlayerInstanceSettings.Faction;
      // Foe rigs get no Skull or Ghost. OnKilled checks Skull for null.
      if (!this.Settings.IsFoe)
      {
        SkullSettings skullSettings = parentScreen.ParentGame.Content.Load<SkullSettings>("Props/SkullSettings");
        this.Skull = (Skull)skullSettings.CreateEntity();
        this.Skull.SetPlayer(this);
        this.Skull.Initialize(parentScreen);
        GhostSettings ghostSettings = new GhostSettings
        {
          ActivateByDefault = false,
          ClipFile = "Clips/playerSkull",
          DefaultAnim = "ghost"
        };
        this.Ghost = (Ghost)ghostSettings.CreateEntity();
        this.Ghost.SetPlayer(this);
        this.Ghost.Initialize(parentScreen);
      }
      ParticleEmitterSettings particleEmitterSettings = new ParticleEmitterSettings("Particles\\KillingStreakTrail")
      {
        UseScaleAsRegion = true,
        Scale = new Vector3(2f, 2f, 2f),
        DrawGroup = 3
      };
      // The killing-streak emitter's settings are cloned before tinting, so the player colour is
      // written only to this player's copy.
      this.killingStreakParticles = (ParticleEmitterEntity)particleEmitterSettings.CreateEntity();
      this.killingStreakParticles.Initialize(parentScreen);
      this.killingStreakParticles.system.Settings = this.killingStreakParticles.system.Settings.Clone();
      this.killingStreakParticles.system.Settings.MaxColor = this.PlayerInstanceSettings.Color;
      particleEmitterSettings = new ParticleEmitterSettings("Particles\\RegenAmmo")
      {
        UseScaleAsRegion = true,
        Scale = new Vector3(1f, 1f, 0.2f),
        DrawGroup = 3
      };
      this.regenAmmoParticles = (ParticleEmitterEntity)particleEmitterSettings.CreateEntity();
      this.regenAmmoParticles.Initialize(parentScreen);
      particleEmitterSettings = new ParticleEmitterSettings("Particles\\RegenHealth")
      {
        UseScaleAsRegion = true,
        Scale = new Vector3(1f, 1f, 0.2f),
        DrawGroup = 3
      };
      this.regenHealthParticles = (ParticleEmitterEntity)particleEmitterSettings.CreateEntity();
      this.regenHealthParticles.Initialize(parentScreen);
      this.spawnParticles = base.GetChildByName<ParticleEmitterEntity>("spawnParticles", true);
      this.spawnDistortParticles = base.GetChildByName<ParticleEmitterEntity>("spawnDistortParticles", true);
      // XP popups for alien kills are batched only for local humans in coop.
      if (GameStatus.Instance.IsAnyCoopMode && this.IsLocalHumanPlayer)
      {
        this.alienKillXPTimer = new SimpleTimer(ALIEN_KILL_XP_ACCUMULATOR_INTERVAL);
      }
      // Halo flashes tick every 0.2 seconds. DoSpawn restarts the sequence in team modes.
      this.teamHaloFlashTimer = new SimpleTimer(0.2f);
    }

    private void InitDamagePerks()
    {
      // Perks come only from the profile's hat, used as an index into PlayerProfile.Hats. Bots
      // without a profile keep an empty Perks set.
      this.perks = new Perks();
      if (this.PlayerInstanceSettings.Profile != null)
      {
        HatDef hatDef = PlayerProfile.Hats[(int)this.PlayerInstanceSettings.Profile.Hat];
        this.perks.AddPerks(hatDef.Perks);
      }
    }

    public void WarpOutWithParticles(float delay)
    {
      // Stages a warp-out relative to delay. With delay 1, the distortion starts at 0.2 seconds,
      // the player deactivates at 0.4, and the spawn and distortion emitters drain from 0.5 and
      // 0.7.
      this.spawnParticles.Position = new Vector3(base.Position, 0f);
      this.spawnParticles.Activate();
      this.spawnDistortParticles.Position = new Vector3(base.Position, 0f);
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnDistortParticles.Id, CommandType.Activate, delay * 0.2f));
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, base.Id, CommandType.Deactivate, delay * 0.4f));
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnParticles.Id, CommandType.DeactivateWhenCurrentParticlesExpire, delay * 0.5f));
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnDistortParticles.Id, CommandType.DeactivateWhenCurrentParticlesExpire, delay * 0.7f));
      this.parentScreen.ParentGame.Audio.Play("warp");
    }

    public void WarpInBotParticles(Vector2 pos, float delayStart, float duration)
    {
      // Plays the spawn effect at pos. With delayStart 0.5 and duration 2, spawn particles start
      // at 0.5 seconds, distortion at 1.5, spawn particles drain from 2.5 and distortion from 3.5.
      // A delayStart of zero or less starts the spawn particles at once.
      this.spawnParticles.Position = new Vector3(pos, 0f);
      if (delayStart <= 0f)
      {
        this.spawnParticles.Activate();
      }
      else
      {
        this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnParticles.Id, CommandType.Activate, delayStart));
      }
      this.spawnDistortParticles.Position = new Vector3(pos, 0f);
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnDistortParticles.Id, CommandType.Activate, delayStart + duration * 0.5f));
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnParticles.Id, CommandType.DeactivateWhenCurrentParticlesExpire, delayStart + duration));
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, this.spawnDistortParticles.Id, CommandType.DeactivateWhenCurrentParticlesExpire, delayStart + duration * 1.5f));
    }

    private void newWeaponUpdateClip_Deactivated(Entity obj)
    {
      // Restores the HUD that CollectLoot hid when the new-weapon clip started.
      this.hud.SetVisible(true);
    }

    public override void OnPostInitialise()
    {
      base.OnPostInitialise();
      this.playerController.OnPostInitialise();
    }

    internal override void CreatePhysics()
    {
      base.CreatePhysics();
      this.playerController.OnCreatePhysics();
    }

    private void SetPlayerFactionColor(Color c)
    {
      // Tints the name text, the team halo at 0.2 alpha, and, when a laser sight exists, the sight
      // and target with an HSV-adjusted copy at alpha 40.
      this.hud.NameText.Tint = c;
      this.hud.NameText.Settings.Tint = c;
      Vector4 haloColour = c.ToVector4();
      haloColour.W = 0.2f;
      this.teamHalo.Color = new Color(haloColour);
      if (this.laserSight != null)
      {
        Color color = ColourUtils.AdjustHSV(c, 1f, 0.9f, 1f);
        color.A = 40;
        this.laserSight.Color = color;
        this.laserTarget.Color = color;
      }
    }

    private void InitializePlayerController()
    {
      // Bots and humans each get a local controller offline or when locally owned, and a network
      // controller when remote. Initialise runs at once on the chosen controller.
      if (this.IsBot)
      {
        if (!this.IsInNetworkGame || this.IsLocalNetworkPlayer)
        {
          this.playerController = new LocalBotController(this);
        }
        else if (this.IsRemoteNetworkPlayer)
        {
          this.playerController = new NetworkBotController(this);
        }
      }
      else if (!this.IsInNetworkGame || this.IsLocalNetworkPlayer)
      {
        this.playerController = new LocalPlayerController(this);
      }
      else if (this.IsRemoteNetworkPlayer)
      {
        this.playerController = new NetworkPlayerController(this);
      }
      this.playerController.Initialise();
    }

    public void ForceSlowdown(float time)
    {
      // Restarts the slowdown with the new length, so a later call replaces any slowdown still
      // running, even a longer one.
      this.forceSlowdownTimer.Interval = time;
      this.forceSlowdownTimer.Reset();
    }

    private void InitializeWeapons()
    {
      // Ammo starts full.
      this.Ammo = new Ammo
      {
        Maximum = this.Settings.MaximumAmmo,
        Amount = this.Settings.MaximumAmmo
      };
      // Five slots are pre-filled with nulls so CreateWeaponInSlotIfRequired can index any of
      // them.
      int slotCount = 5;
      this.Weapons = new List<Weapon>(slotCount);
      for (int i = 0; i < slotCount; i++)
      {
        this.Weapons.Add(null);
      }
      // Humans take their weapons from the profile. Bots without a definition pick a value per
      // slot from FastHash, seeded first with the bot's Seed. Bots with a definition use its
      // Loadout.
      if (this.Profile != null)
      {
        for (int i = 0; i < this.Weapons.Count; i++)
        {
          WeaponSettings weaponSettings = this.Profile.GetCurrentWeaponInSlot((WeaponSlot)i);
          this.CreateWeaponInSlotIfRequired(i, weaponSettings);
        }
      }
      else if (this.PlayerInstanceSettings.BotInstance.BotDef == null)
      {
        FastHash.SetSeed(this.PlayerInstanceSettings.BotInstance.Seed);
        for (int i = 0; i < this.Weapons.Count; i++)
        {
          int weaponSlotValue = (int)FastHash.Next(PlayerProfile.GetWeaponSlotCount((WeaponSlot)i));
          WeaponSettings weaponSettings = PlayerProfile.GetWeaponForSlotAndSlotValue((WeaponSlot)i, weaponSlotValue);
          this.CreateWeaponInSlotIfRequired(i, weaponSettings);
        }
      }
      else
      {
        Loadout loadout = this.PlayerInstanceSettings.BotInstance.BotDef.Loadout;
        for (int i = 0; i < this.Weapons.Count; i++)
        {
          WeaponSettings weaponSettings = PlayerProfile.GetWeaponForSlotAndSlotValue((WeaponSlot)i, loadout.GetSlotValue((WeaponSlot)i));
          this.CreateWeaponInSlotIfRequired(i, weaponSettings);
        }
      }
      // The starting slot comes from the instance settings, and lastGunSlot takes it only when it
      // is not Melee.
      this.activeWeapon = this.Weapons[(int)this.PlayerInstanceSettings.CurrentWeapon];
      if (this.PlayerInstanceSettings.CurrentWeapon != WeaponSlot.Melee)
      {
        this.lastGunSlot = this.PlayerInstanceSettings.CurrentWeapon;
      }
    }

    public bool ApplyLoadoutChanges()
    {
      // Reapplies the profile, rebuilds any slot whose weapon type changed, and reports whether
      // any slot changed. The |= still evaluates every slot after the first change.
      this.PlayerInstanceSettings.ApplyPlayerProfile(this.Profile);
      bool result = false;
      for (int i = 0; i < this.Weapons.Count; i++)
      {
        WeaponSettings ws = this.Profile.GetCurrentWeaponInSlot((WeaponSlot)i);
        result |= this.CreateWeaponInSlotIfRequired(i, ws);
      }
      this.playerController.ApplyWeaponLoadoutChanges();
      this.activeWeapon = this.Weapons[(int)this.PlayerInstanceSettings.CurrentWeapon];
      this.PlayAnimsForCurrentVisualState();
      return result;
    }

    private void ApplyAndShowXPDifference()
    {
      // Shows a floating XP number only for a positive gain. lastProfileStats is passed as the
      // baseline.
      int xpGained = this.Profile.Stats.GetXPDifferenceAndApplyTo(this.lastProfileStats);
      if (xpGained > 0)
      {
        this.screen.TextManager.ShowXpText(xpGained, this.AbovePlayer, this.PlayerInstanceSettings.Color, 1.5f);
      }
    }

    public bool CreateWeaponInSlotIfRequired(int slot, WeaponSettings ws)
    {
      // A slot is rebuilt only when it is empty or holds a different weapon type, so a same-type
      // entry keeps its existing instance. The old weapon is deinitialized before the new one,
      // held by this player, takes its place.
      if (this.Weapons[slot] == null || this.Weapons[slot].Settings.WeaponType != ws.WeaponType)
      {
        if (this.Weapons[slot] != null)
        {
          this.Weapons[slot].Deinitialize();
        }
        Weapon weapon = (Weapon)ws.CreateEntity();
        weapon.Holder = this;
        weapon.Initialize(this.parentScreen);
        this.Weapons[slot] = weapon;
        return true;
      }
      return false;
    }

    public override float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Entity implement)
    {
      // Dead players take no damage.
      if (!this.isAlive)
      {
        return 0f;
      }
      // The defence perk lowers the multiplier and the attacker's attack perk raises it: defence
      // 0.25 and attack 0.1 give 0.85, so 20 damage becomes 17.
      float damageMultiplier = 1f - this.perks.GetDefenceModifier(type);
      Player player = aggressor as Player;
      if (player != null)
      {
        damageMultiplier += player.perks.GetAttackModifier(type);
      }
      damage *= damageMultiplier;
      float damageDone = 0f;
      // A local network player hit by a remote player applies the damage here.
      if (this.IsLocalNetworkPlayer && player != null && player.IsRemoteNetworkPlayer)
      {
        if (this.isAlive)
        {
          damageDone = base.DoHit(damage, type, origin, source, aggressor, implement);
        }
      }
      else if (this.IsRemoteNetworkPlayer)
      {
        // A remote player's hit points are not changed here. Only the attribution is recorded, and
        // the damage it would do is reported, capped at current HP; its health changes through the
        // network methods such as ApplyNetworkDamage and NetworkHPRatio.
        damageDone = Math.Min(this.CurrentHP, damage);
        this.LastDamageSource = source;
        this.LastAttacker = aggressor;
        this.LastDamageType = type;
      }
      else
      {
        damageDone = base.DoHit(damage, type, origin, source, aggressor, implement);
      }
      // Blocked or zero hits skip hit animations, vibration and blood.
      if (damageDone <= 0f)
      {
        return damageDone;
      }
      if (this.isAlive)
      {
        this.TransitionToHitState(source, type);
        // Rumble scales with damage and has a floor for each type. 10 Touch damage gives 2 and 2,
        // while 15 Projectile damage gives 0.3 and 0.5.
        if (type == DamageType.Touch)
        {
          this.SetVibrationFalloff(Math.Max(damageDone / 5f, 0.3f), Math.Max(damageDone / 5f, 0.5f));
        }
        else if (type == DamageType.Melee)
        {
          this.SetVibrationFalloff(Math.Max(damageDone / 20f, 0.4f), Math.Max(damageDone / 20f, 0.4f));
        }
        else if (type == DamageType.Projectile)
        {
          this.SetVibrationFalloff(Math.Max(damageDone / 50f, 0.2f), Math.Max(damageDone / 30f, 0.2f));
        }
        else
        {
          this.SetVibrationFalloff(Math.Max(damageDone / 30f, 0.3f), Math.Max(damageDone / 50f, 0.1f));
        }
        Vector2 spurtDirection;
        // Blood sprays along the source's motion, otherwise away from the aggressor, otherwise
        // straight up.
        if (source == null)
        {
          if (aggressor == null)
          {
            spurtDirection = Vector2.UnitY;
          }
          else
          {
            spurtDirection = Vector2.Normalize(base.Position - aggressor.Position);
          }
        }
        else
        {
          // A still source (a melee hit) has no direction of its own, so the spurt goes up.
          Vector2 sourceVelocity = source.GetVelocity();
          spurtDirection = sourceVelocity == Vector2.Zero ? Vector2.UnitY : Vector2.Normalize(sourceVelocity);
        }
        this.screen.LevelController.SpawnBloodSpurt(origin, spurtDirection * 6f, this, 0.12f, 0.3f);
      }
      else
      {
        // Only human killers get their kill weapon recorded. A projectile credits its parent
        // weapon, a weapon credits itself, and anything else counts as a melee bat.
        Player killer = aggressor as Player;
        if (killer != null && !killer.IsBot)
        {
          Projectile projectile = implement as Projectile;
          if (projectile != null)
          {
            killer.LastKillWeaponType = projectile.parentWeapon.Settings.WeaponType;
          }
          else
          {
            Weapon weapon = implement as Weapon;
            if (weapon != null)
            {
              killer.LastKillWeaponType = weapon.Settings.WeaponType;
            }
            else
            {
              killer.LastKillWeaponType = WeaponType.MeleeBat;
            }
          }
        }
        this.TransitionToDeathState();
        this.SetVibrationFalloff(2f, 2f);
      }
      return damageDone;
    }

    protected void DoHitImpulse(SquareHeroesEntity source, DamageType damageType)
    {
      // Nudges the display away from the source. Explosions fall off with distance squared and are
      // capped at 8 within one unit: at distance 2 the magnitude is 8 × 1/4 = 2. Melee gives 4,
      // projectile and touch give 2, and other types give 0. Sources closer than 0.001 give no
      // nudge.
      if (source == null)
      {
        return;
      }
      Vector2 direction = base.Position - source.Position;
      float distance = direction.Length();
      if (distance < 0.001f)
      {
        return;
      }
      direction /= distance;
      float magnitude = 0f;
      if (damageType == DamageType.Explosion)
      {
        magnitude = 8f * Math.Min(1f, 1f / (distance * distance));
      }
      else if (damageType == DamageType.Melee)
      {
        magnitude = 4f;
      }
      else if (damageType == DamageType.Projectile || damageType == DamageType.Touch)
      {
        magnitude = 2f;
      }
      this.NudgeDisplay(magnitude * direction);
    }

    private void TransitionToDefaultState()
    {
      this.currentState = State.Default;
      this.PlayFaceAnimCurrent();
    }

    private void TransitionToHitState(SquareHeroesEntity source, DamageType type)
    {
      // Enters Hit for 0.24 seconds, plays a hit animation, plays a hit sound with a 0.4 chance,
      // and nudges the display.
      this.currentState = State.Hit;
      this.stateTransitionTimer.Reset(STATE_TIME_HIT);
      this.PlayNextHitAnim();
      if (Rand.NextDouble() < 0.4f)
      {
        this.PlaySound(this.Settings.HitSounds);
      }
      this.DoHitImpulse(source, type);
    }

    private void TransitionToHappyState()
    {
      this.currentState = State.Happy;
      this.PlayHappyAnim();
      this.stateTransitionTimer.Reset(STATE_TIME_HAPPY);
    }

    private void TransitionToDeathState()
    {
      this.currentState = State.Death;
      this.PlaySound(this.Settings.DeathSounds);
      // Loot is thrown away from the last attacker, or straight down when there is none or it sits
      // within 0.1 units, before the entity is killed.
      if (this.ShouldDropJewels)
      {
        Vector2 direction = new Vector2(0f, -1f);
        if (this.LastAttacker != null)
        {
          direction = base.Position - this.LastAttacker.Position;
          if (direction.LengthSquared() < 0.01f)
          {
            direction = new Vector2(0f, -1f);
          }
          else
          {
            direction.Normalize();
          }
        }
        this.DropLoot(direction);
      }
      this.Kill();
    }

    internal void SetVibrationFalloff(float lowFreqAmount, float hightFreqAmount)
    {
      // Only local humans rumble, and only for input devices numbered below 4.
      if (this.IsLocalHumanPlayer)
      {
        int playerIndex = (int)this.PlayerInstanceSettings.InputDevice;
        if (playerIndex < 4)
        {
          Input.SetPadVibration(playerIndex, lowFreqAmount, hightFreqAmount);
        }
      }
    }

    protected override float TakeDamage(float damageHitpoints, DamageType type, bool forced, SquareHeroesEntity source, SquareHeroesEntity aggressor)
    {
      if (!this.IsAlive)
      {
        return 0f;
      }
      // While still in Hit state, a repeat of the previous hit's damage type is ignored unless
      // forced. This gives an immunity window of STATE_TIME_HIT; explosions and projectiles always
      // get through.
      if (!forced && this.LastDamageType == type && this.currentState == State.Hit && type != DamageType.Explosion && type != DamageType.Projectile)
      {
        return 0f;
      }
      return base.TakeDamage(damageHitpoints, type, forced, source, aggressor);
    }

    private bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
    {
      // The Enemy bit marks enemies and the Crate bit marks crates. Touching either triggers their
      // effect, and returning false cancels the physical contact.
      if (((int)fixtureB.CollisionCategories & (int)CollisionCategory.Enemy) != 0)
      {
        Enemy enemy = fixtureB.Body.UserData as Enemy;
        // In team deathmatch, enemies of the player's own faction are passed through without
        // calling OnTouch.
        if (GameStatus.Instance.Scenario.Mode == GameMode.TeamDeathmatch && enemy.Faction == this.Faction)
        {
          return false;
        }
        enemy.OnTouch(this);
        return false;
      }
      else
      {
        if (((int)fixtureB.CollisionCategories & (int)CollisionCategory.Crate) != 0)
        {
          Crate crate = fixtureB.Body.UserData as Crate;
          // A touched crate is hit for its full maximum HP, with this player as source, aggressor
          // and implement.
          crate.DoHit(crate.MaximumHP, DamageType.Touch, base.Position, this, this, this);
          return false;
        }
        return true;
      }
    }

    protected override void LoadClipInstance()
    {
      // Loads the platform-specific clip and recolours its joints for this player's colour before
      // wrapping it in a ClipInstance.
      this.Settings.ClipFile = FileUtils.GetCurrentPlatformPath(this.Settings.ClipFile);
      ContentTracker contentTracker = this.parentScreen.ParentGame.Content as ContentTracker;
      Clip clip = contentTracker.LoadFromData<Clip>(this.Settings.ClipFile);
      clip.Init(contentTracker, Path.GetDirectoryName(this.Settings.ClipFile));
      this.ClipInstance = new ClipInstance(clip);
      if (this.Settings.IsFoe)
      {
        Player.InitFoeJointColours(clip, this.PlayerInstanceSettings.Color, this.Settings.DeathAnims);
        return;
      }
      Player.InitPlayerJointColours(clip, this.PlayerInstanceSettings.Color);
    }

    internal static void InitFoeJointColours(Clip clip, Color playerColour, string foeDeathAnim)
    {
      // Clears earlier colour tracks, then colours the body and both arms on the first animation.
      // When a death animation is named, its arms turn the grey (85, 85, 85).
      clip.RemoveJointAnims<JointAnimColour>();
      ClipAnim clipAnim = clip.AnimSet.Anims[0];
      Player.AddJointAnimColour(clipAnim, "foe.body.0", playerColour);
      Player.AddJointAnimColour(clipAnim, "foe-weaponArmAnims.backArm.0", playerColour);
      Player.AddJointAnimColour(clipAnim, "foe-weaponArmAnims.frontHand.0", playerColour);
      Player.AddJointAnimColour(clipAnim, "foe-armFrontAnims.arm.0", playerColour);
      if (!string.IsNullOrEmpty(foeDeathAnim))
      {
        ClipAnim deathAnim = clip.AnimSet[foeDeathAnim];
        Color c = new Color(85, 85, 85);
        Player.AddJointAnimColour(deathAnim, "foe-weaponArmAnims.backArm.0", c);
        Player.AddJointAnimColour(deathAnim, "foe-weaponArmAnims.frontHand.0", c);
        Player.AddJointAnimColour(deathAnim, "foe-armFrontAnims.arm.0", c);
      }
    }

    internal static void InitPlayerJointColours(Clip clip, Color playerColour)
    {
      // Same recolouring for player rigs. The clip must contain a "death" animation, which turns
      // the body white.
      clip.RemoveJointAnims<JointAnimColour>();
      ClipAnim clipAnim = clip.AnimSet.Anims[0];
      Player.AddJointAnimColour(clipAnim, "player.body.0", playerColour);
      Player.AddJointAnimColour(clipAnim, "player-weaponArmAnims.backArm.0", playerColour);
      Player.AddJointAnimColour(clipAnim, "player-weaponArmAnims.frontHand.0", playerColour);
      Player.AddJointAnimColour(clipAnim, "player-armFrontAnims.arm.0", playerColour);
      ClipAnim deathAnim = clip.AnimSet["death"];
      Player.AddJointAnimColour(deathAnim, "player.body.0", Color.White);
    }

    internal static void SetRigJointColours(Clip clip, Color playerColour)
    {
      ClipAnim anim = clip.AnimSet.Anims[0];
      Clip.SetJointAnimColours(anim, playerColour, null);
    }

    internal static void AddJointAnimColour(ClipAnim anim, string jointName, Color c)
    {
      // Builds a one-frame, non-looping colour track for the named joint and adds it to the
      // animation's joint tracks.
      JointAnimColour jointAnimColour = new JointAnimColour
      {
        Frames = new JointAnimColour.Frame[]
				{
					new JointAnimColour.Frame
					{
						R = c.R,
						G = c.G,
						B = c.B,
						A = c.A
					}
				},
        JointName = jointName,
        IsLooping = false
      };
      jointAnimColour.Init(null, anim, "");
      anim.JointAnims.Add(jointAnimColour);
    }

    protected override void OnActivate()
    {
      base.OnActivate();
      this.playerController.OnActivate();
      // Clears the Death state left from the previous life.
      this.TransitionToDefaultState();
      if (this.IsLocalHumanPlayer)
      {
        // Only local humans show the laser sight.
        this.laserSight.Activate();
        this.laserTarget.Activate();
      }
      if (GameStatus.Instance.IsAnyTeamMode || GameStatus.Instance.IsKingslayerMode)
      {
        // Faction is stepped with Next twice. Each assignment that changes the value reruns the
        // setter's colour, collision and weapon updates.
        this.Faction = this.Faction.Next<Faction>();
        this.Faction = this.Faction.Next<Faction>();
        if (!GameStatus.Instance.IsKingslayerMode)
        {
          this.teamHalo.Activate();
        }
      }
      else if (!GameStatus.Instance.IsAnyCoopMode)
      {
        // Versus modes turn on player-versus-player collision, and coop leaves it off.
        this.DeathmatchCollisionsOn = true;
      }
      // Each activation drops any bag and re-equips the main weapon from scratch.
      this.activeFrontArmWeapon = null;
      this.activeWeapon.SwitchToWeapon();
      this.PlayAnimsForCurrentVisualState();
      this.Ammo.Fill();
      this.jewelField.Activate();
      this.killCounter = 0;
      this.killCounterLong = 0;
      this.killTimer.Reset();
      this.killTimerLong.Reset();
      this.jackpotTimer.Reset();
      // Physics for a live player: no gravity, contacts cannot spin the body because inertia is at
      // its maximum, strong damping and no bounce. OnKilled loosens these for foe corpses.
      this.body.IgnoreGravity = true;
      this.body.Inertia = float.MaxValue;
      this.body.LinearDamping = 6f;
      this.body.Restitution = 0f;
      this.body.Rotation = 0f;
      this.Rotation = 0f;
    }

    protected override void OnDeactivate()
    {
      // Death time is stamped on deactivation and feeds TimeUntilRespawn, InactiveTime and IsAFK.
      this.LastDeathTime = this.screen.TotalTime;
      this.IsRespawning = false;
      base.OnDeactivate();
      this.playerController.OnDeactivate();
      // Attached effects shut down. Particle emitters drain their live particles rather than
      // vanish.
      if (this.killingStreakParticles.IsActivated)
      {
        this.killingStreakParticles.DeactivateWhenCurrentParticlesExpire();
      }
      if (this.jewelField.IsActivated)
      {
        this.jewelField.Deactivate();
      }
      if (this.teamHalo.IsActivated)
      {
        this.teamHalo.Deactivate();
      }
      if (this.laserSight != null && this.laserSight.IsActivated)
      {
        this.laserSight.Deactivate();
      }
      if (this.laserTarget != null && this.laserTarget.IsActivated)
      {
        this.laserTarget.Deactivate();
      }
      if (this.regenAmmoParticles.IsActivated)
      {
        this.regenAmmoParticles.DeactivateWhenCurrentParticlesExpire();
      }
      if (this.regenHealthParticles.IsActivated)
      {
        this.regenHealthParticles.DeactivateWhenCurrentParticlesExpire();
      }
    }

    protected override void OnKilled()
    {
      // The weapon is switched away before the base kill runs.
      this.activeWeapon.SwitchFromWeapon();
      base.OnKilled();
      // The skull activates once per death. Foes have none.
      if (this.Skull != null && !this.Skull.IsActivated)
      {
        this.Skull.Activate();
      }
      if (this.Settings.IsFoe)
      {
        // Foe corpses become loose physics bodies: gravity on, bounce 0.4, flung at 10 units per
        // second away from the damage source or attacker, spinning at 15 in the sign of that
        // push's X. With neither, the direction stays zero, so there is no fling or spin.
        Vector2 knockDirection = Vector2.Zero;
        if (this.LastDamageSource != null)
        {
          knockDirection = base.Position - this.LastDamageSource.Position;
        }
        else if (this.LastAttacker != null)
        {
          knockDirection = base.Position - this.LastAttacker.Position;
        }
        if (knockDirection != Vector2.Zero)
        {
          knockDirection.Normalize();
        }
        this.body.IgnoreGravity = false;
        this.body.Inertia = 0.8f;
        this.body.LinearDamping = 0.01f;
        this.body.Restitution = 0.4f;
        this.SetAngularVelocity(15f * Math.Sign(knockDirection.X));
        this.SetVelocity(10f * knockDirection);
      }
      else
      {
        this.Rotation = 0f;
      }
      if (this.killingStreakParticles.IsActivated)
      {
        this.killingStreakParticles.DeactivateWhenCurrentParticlesExpire();
      }
      if (this.jewelField.IsActivated)
      {
        this.jewelField.Deactivate();
      }
      if (this.teamHalo.IsActivated)
      {
        this.teamHalo.Deactivate();
      }
      if (this.laserSight != null && this.laserSight.IsActivated)
      {
        this.laserSight.Deactivate();
      }
      if (this.laserTarget != null && this.laserTarget.IsActivated)
      {
        this.laserTarget.Deactivate();
      }
      // Stay-alive modes spend a life. The faction loses a point, or the player's lives drop by
      // one but not below 0.
      if (GameStatus.Instance.Scenario.Mode == GameMode.TeamStayAlive)
      {
        this.screen.LevelController.AddToFactionScore(this.Faction, -1);
      }
      else if (GameStatus.Instance.Scenario.Mode == GameMode.StayAlive)
      {
        this.score = Math.Max(0, this.score - 1);
      }
      // Deaths are counted only while the level is in game.
      if (this.screen.LevelController.LevelState == LevelState.InGame)
      {
        this.UpdateDeaths(1);
      }
      // The network message goes out first. The attacker's kill is handled before this player's
      // KillStreak is cleared, so DoDeathmatchKill still sees the victim's streak for a streak
      // breaker.
      Player attackingPlayer = this.LastAttacker as Player;
      if (this.IsLocalNetworkPlayer)
      {
        Network.SendPlayerDeath(attackingPlayer, this);
      }
      if (attackingPlayer != null)
      {
        attackingPlayer.HandleKillPlayer(this);
        this.HandleDeathByPlayer(attackingPlayer);
      }
      else
      {
        Enemy alien = this.LastAttacker as Enemy;
        if (alien != null)
        {
          this.HandleDeathByAlien(alien);
        }
      }
      if (this.screen.LevelController.LevelState == LevelState.InGame)
      {
        this.KillStreak = 0;
      }
      this.screen.LevelController.DetectEndLevelOnPlayerKilled();
      // When no local human is alive or has lives left, the level switches to spectating.
      if (this.screen.LevelController.LevelState == LevelState.InGame && GameStatus.Instance.IsAnyStayAliveMode && this.IsLocalHumanPlayer)
      {
        bool noLocalHumanLeft = true;
        foreach (Player player in this.screen.AllPlayers)
        {
          if (player.IsLocalHumanPlayer && (player.IsAlive || player.HasLivesLeft))
          {
            noLocalHumanLeft = false;
            break;
          }
        }
        if (noLocalHumanLeft)
        {
          this.screen.LevelController.IsSpectating = true;
        }
      }
      // Only host or offline, outside post-game and coop: bots, or anyone in stay-alive modes,
      // respawn after a delay while lives remain.
      if (GameStatus.Instance.IsHostOrOffline && !this.screen.LevelController.IsPostGame && !GameStatus.Instance.IsAnyCoopMode && (this.IsBot || GameStatus.Instance.IsAnyStayAliveMode) && this.HasLivesLeft)
      {
        this.screen.LevelController.StartRespawningPlayerDelayed(this);
      }
    }

    private void HandleKillPlayer(Player victim)
    {
      // Runs on the killer. A suicide costs a kill (not below 0) and a team point in team
      // deathmatch, and in stay-alive modes it may end the level. Other kills count in versus
      // modes, and in coop only when the victim is the alien king.
      bool isSuicide = victim == this;
      if (isSuicide)
      {
        SquareHeroesGame.Instance.NotifyCombo(ComboType.Suicidal, this);
        this.PlayBonusSound(ComboType.Suicidal);
        this.UpdateKills(-1);
        if (GameStatus.Instance.Scenario.Mode == GameMode.TeamDeathmatch)
        {
          this.screen.LevelController.AddToFactionScore(this.Faction, -1);
          return;
        }
        if (GameStatus.Instance.IsAnyStayAliveMode && this.screen.LevelController.DetectLastAliveEndOfLevel(GameStatus.Instance.Scenario.Mode))
        {
          this.screen.LevelController.TransitionToPostGame();
          return;
        }
      }
      else if (!GameStatus.Instance.IsAnyCoopMode || victim.IsAlienKing)
      {
        this.DoDeathmatchKill(victim);
      }
    }

    private void HandleDeathByPlayer(Player attacker)
    {
      // Profile death stats are split by killer into self, bot or human. They are kept only for
      // local humans with a profile while in game.
      if (this.screen.LevelController.IsInGame && this.IsLocalHumanPlayer && this.Profile != null)
      {
        if (attacker == this)
        {
          this.Profile.Stats.DeathsSelf++;
        }
        else if (attacker.IsBot)
        {
          this.Profile.Stats.DeathsBot++;
        }
        else
        {
          this.Profile.Stats.DeathsPlayer++;
        }
      }
      // BOT_CHATTINESS is zero, so the revenge chat line never fires.
      if (this.IsBot && this.IsLocalPlayer && Rand.NextFloat() < BOT_CHATTINESS)
      {
        SquareHeroesGame.Instance.ChatNotify(this, ChatMessageType.Revenge);
      }
    }

    private void HandleDeathByAlien(Enemy alien)
    {
      PlayerProfile localHumanProfile = this.LocalHumanProfile;
      if (localHumanProfile != null)
      {
        localHumanProfile.Stats.DeathsAlien++;
      }
    }

    internal void HandleKillAlien()
    {
      // Every alien kill counts toward AlienKills. In coop it also feeds the combo tracker and,
      // for local humans, the profile.
      this.AlienKills++;
      if (!GameStatus.Instance.IsAnyCoopMode)
      {
        return;
      }
      this.RegisterKillForBonusTracker();
      PlayerProfile localHumanProfile = this.LocalHumanProfile;
      if (localHumanProfile != null)
      {
        this.Profile.Stats.KillsAlien++;
      }
    }

    private void ApplyLevelCompletedProfileStats()
    {
      // Win flags differ by mode. Team modes use the winning faction, while coop and versus modes
      // use IsWinner.
      bool wonCoop = GameStatus.Instance.IsAnyCoopMode && this.IsWinner;
      bool wonTeam = GameStatus.Instance.IsAnyTeamMode && this.screen.LevelController.WinningFaction == this.Faction;
      bool wonVersus = !GameStatus.Instance.IsAnyTeamMode && !GameStatus.Instance.IsAnyCoopMode && this.IsWinner;
      // Tournament games record only the tournament played and won counts.
      if (GameStatus.Instance.IsTournament)
      {
        this.Profile.Stats.GamesPlayedTournament++;
        if (this.IsWinner)
        {
          this.Profile.Stats.GamesWonTournament++;
          return;
        }
      }
      else
      {
        switch (GameStatus.Instance.Scenario.SessionType)
        {
          case GameSessionType.LAN:
            this.Profile.Stats.GamesPlayedLan++;
            if (this.IsWinner)
            {
              this.Profile.Stats.GamesWonLan++;
            }
            break;
          case GameSessionType.Offline:
            this.Profile.Stats.GamesPlayedLocal++;
            if (this.IsWinner)
            {
              this.Profile.Stats.GamesWonLocal++;
            }
            break;
          case GameSessionType.Internet:
            this.Profile.Stats.GamesPlayedInternet++;
            if (this.IsWinner)
            {
              this.Profile.Stats.GamesWonInternet++;
            }
            break;
        }
        switch (GameStatus.Instance.Scenario.Mode)
        {
          case GameMode.Deathmatch:
            this.Profile.Stats.GamesPlayedDeathmatch++;
            if (wonVersus)
            {
              this.Profile.Stats.GamesWonDeathmatch++;
            }
            break;
          case GameMode.TeamDeathmatch:
            this.Profile.Stats.GamesPlayedTeamDeathmatch++;
            if (wonTeam)
            {
              this.Profile.Stats.GamesWonTeamDeathmatch++;
            }
            break;
          case GameMode.GnomeHunt:
            this.Profile.Stats.GamesPlayedGnomeHunt++;
            if (wonVersus)
            {
              this.Profile.Stats.GamesWonGnomeHunt++;
            }
            break;
          case GameMode.TeamGnomeHunt:
            this.Profile.Stats.GamesPlayedTeamGnomeHunt++;
            if (wonTeam)
            {
              this.Profile.Stats.GamesWonTeamGnomeHunt++;
            }
            break;
          case GameMode.Survival:
            this.Profile.Stats.GamesPlayedCoop++;
            if (wonCoop)
            {
              this.Profile.Stats.GamesWonCoop++;
            }
            break;
          case GameMode.Kingslayer:
            this.Profile.Stats.GamesPlayedKingslayer++;
            if (wonCoop)
            {
              this.Profile.Stats.GamesWonKingslayer++;
            }
            break;
          case GameMode.StayAlive:
            this.Profile.Stats.GamesPlayedLastAlive++;
            if (wonVersus)
            {
              this.Profile.Stats.GamesWonLastAlive++;
            }
            break;
          case GameMode.TeamStayAlive:
            this.Profile.Stats.GamesPlayedTeamLastAlive++;
            if (wonTeam)
            {
              this.Profile.Stats.GamesWonTeamLastAlive++;
            }
            break;
        }
        // Hosting a game with remote players connected counts toward its own stat.
        if (GameStatus.Instance.IsNetworkHost && GameStatus.Instance.AreAnyRemotePlayersConnected)
        {
          this.Profile.Stats.GamesHostedWithRemotePlayers++;
        }
        // The win streak grows on each non-tournament win and is reset by any non-tournament loss.
        if (this.IsWinner)
        {
          this.Profile.Stats.GamesWonInARow++;
          return;
        }
        this.Profile.Stats.GamesWonInARow = 0;
      }
    }

    private TournamentLevelResult GetTournamentResult()
    {
      // Team modes use the faction result and margin. Versus modes use this player's score margin
      // in gnome modes and kill margin otherwise, and coop uses the alien-kill margin. A margin of
      // at least 3 in gnome modes, 5 otherwise or 20 in coop makes a win big or a loss bad: a team
      // win by 6 outside gnome modes is WinBig.
      bool won = false;
      int bigMargin = 0;
      int margin = 0;
      if (GameStatus.Instance.IsAnyTeamMode)
      {
        won = (this.screen.LevelController.WinningFaction == this.Faction);
        margin = this.screen.LevelController.WinningFactionMargin;
        bigMargin = (GameStatus.Instance.IsAnyGnomeMode ? 3 : 5);
      }
      else if (!GameStatus.Instance.IsAnyCoopMode)
      {
        won = this.IsWinner;
        bigMargin = (GameStatus.Instance.IsAnyGnomeMode ? 3 : 5);
        if (GameStatus.Instance.IsAnyGnomeMode)
        {
          margin = this.screen.LevelController.WinningMarginScore(this);
        }
        else
        {
          margin = this.screen.LevelController.WinningMarginKills(this);
        }
      }
      else
      {
        won = this.IsWinner;
        margin = this.screen.LevelController.WinningMarginAlienKills(this);
        bigMargin = 20;
      }
      if (won && margin >= bigMargin)
      {
        return TournamentLevelResult.WinBig;
      }
      if (won)
      {
        return TournamentLevelResult.Win;
      }
      if (!won && margin >= bigMargin)
      {
        return TournamentLevelResult.LoseBadly;
      }
      if (!won)
      {
        return TournamentLevelResult.Lose;
      }
      return TournamentLevelResult.None;
    }

    protected override void UpdateHudElements()
    {
      base.UpdateHudElements();
      this.hud.HealthBar.SetAmount(base.hitPointsMaximum, base.hitPointsCurrent);
      this.hud.AmmoBar.SetAmount(this.Ammo.Maximum, this.Ammo.Amount);
      // Once Special is unlocked the loot bar shows full. Otherwise it fills toward the next
      // unlock, capped at the cost.
      if (this.CurrentUnlock == WeaponSlot.Special)
      {
        this.hud.LootBar.Amount = 1f;
      }
      else
      {
        int costOfNextUnlock = this.GetCostOfNextUnlock();
        this.hud.LootBar.SetAmount(costOfNextUnlock, Math.Min(this.CurrentLoot, costOfNextUnlock));
      }
      if (this.bonusClip != null && this.bonusClip.IsActivated)
      {
        this.bonusClip.Position = this.BonusAnimPosition;
      }
    }

    public override void Update(float dt)
    {
      base.Update(dt);
      // Last frame's facing is saved before ApplyInput updates isFlipped.
      this.wasFlipped = this.isFlipped;
      // A dead foe's visual rotation follows its tumbling physics body.
      if (this.Settings.IsFoe && !this.IsAlive)
      {
        this.Rotation = this.body.Rotation;
      }
      // Weapons update before the controller refreshes inputState, and ApplyInput then acts on
      // that fresh input.
      this.activeWeapon.Update(dt);
      if (this.activeFrontArmWeapon != null)
      {
        this.activeFrontArmWeapon.Update(dt);
      }
      this.playerController.Update(dt);
      // When Special is unlocked on a local player and no bag is held, the bag is equipped at
      // once. SwitchToWeapon then lowers CurrentUnlock to Explosive.
      if (this.IsLocalPlayer && this.CurrentUnlock == WeaponSlot.Special && !this.IsBagEquipped)
      {
        this.SwitchToWeapon(WeaponSlot.Special);
      }
      this.ApplyInput(dt);
      this.UpdateStateTransitions(dt);
      if (this.newWeaponUpdateClip != null && this.newWeaponUpdateClip.IsActivated)
      {
        this.newWeaponUpdateClip.Position = this.Position;
      }
      // Combo bonuses are resolved only while the level is in game.
      if (this.screen.LevelController.IsInGame)
      {
        this.UpdateBonusCombos(dt);
      }
      if (!this.forceSlowdownTimer.Ready)
      {
        this.forceSlowdownTimer.Update(dt);
      }
      // The deferred action runs once, after the animation that blocked it has finished.
      if (this.onCurrentAnimationComplete != null && this.FinishedCurrentAnim)
      {
        this.onCurrentAnimationComplete();
        this.onCurrentAnimationComplete = null;
      }
      if (this.killingStreakParticles.IsActivated)
      {
        this.killingStreakParticles.Position = this.Position3D;
      }
      this.UpdateRegenParticles(dt, this.regenAmmoParticles, ref this.regenAmmoAmount);
      this.UpdateRegenParticles(dt, this.regenHealthParticles, ref this.regenHealthAmount);
      if (this.teamHalo.IsActivated)
      {
        this.teamHalo.Position = this.Position;
      }
      if (this.laserSight != null && this.laserSight.IsActivated)
      {
        // Both laser quads are hidden first each frame and shown again only for a ranged weapon
        // outside post-game.
        this.laserSight.IsVisible = false;
        this.laserTarget.IsVisible = false;
        if (this.ActiveWeaponSlot != WeaponSlot.Melee && this.screen.LevelController.LevelState != LevelState.PostGame)
        {
          ProjectileWeapon projectileWeapon = this.ActiveWeapon as ProjectileWeapon;
          if (projectileWeapon != null)
          {
            float range = projectileWeapon.Settings.Range;
            Vector2 muzzlePosition = projectileWeapon.GetMuzzlePosition();
            Vector2 beam = this.aimDirection * range;
            Vector2 beamEnd = muzzlePosition + beam;
            Vector2 hitPoint;
            Vector2 normal;
            float hitFraction;
            // The laser ray runs out to the weapon's range. If it hits terrain, hitFraction is the
            // fraction of that distance, and a miss uses the full length.
            if (this.parentScreen.Physics.RayTerrainCollide(ref muzzlePosition, ref beamEnd, Category.Cat1 | Category.Cat2 | Category.Cat5, out hitFraction, out hitPoint, out normal))
            {
              // The target sits just short of the hit point, lying in the plane of the hit
              // surface.
              this.laserTarget.Position = hitPoint - 0.05f * this.aimDirection;
              this.laserTarget.BasisX = new Vector3(0f, 0f, -1f);
              this.laserTarget.BasisY = new Vector3(-normal.Y, normal.X, 0f);
              this.laserTarget.Scale = new Vector2(2f, 2f);
              this.laserTarget.IsVisible = true;
            }
            else
            {
              this.laserTarget.IsVisible = false;
              hitFraction = 1f;
            }
            this.laserSight.IsVisible = true;
            // The beam quad is centred halfway along the visible length: range 10 with a hit at
            // fraction 0.4 places it 2 units out, 4 units long and 0.1 wide.
            this.laserSight.Position = muzzlePosition + beam * (hitFraction * 0.5f);
            this.laserSight.BasisX = new Vector3(this.aimDirection, 0f);
            this.laserSight.BasisY = new Vector3(-this.aimDirection.Y, this.aimDirection.X, 0f);
            this.laserSight.Scale = new Vector2(hitFraction * range, 0.1f);
            this.laserSight.IsVisible = true;
          }
        }
      }
      // Every 0.24 seconds, XP is shown only once at least 3 alien kills have built up since the
      // baseline, so coop popups come in batches.
      if (this.alienKillXPTimer != null && this.alienKillXPTimer.Update(dt))
      {
        if (this.Profile.Stats.KillsAlien - this.lastProfileStats.KillsAlien >= 3U)
        {
          this.ApplyAndShowXPDifference();
        }
        this.alienKillXPTimer.Reset();
      }
      // After a spawn the halo toggles every 0.2 seconds for 10 ticks and then stays visible. The
      // return only ends Update, since this is its last step.
      if (this.teamHaloFlashTimer != null && this.teamHaloFlashCount < TEAM_HALO_FLASH_COUNT && this.teamHaloFlashTimer.Update(dt))
      {
        this.teamHaloFlashTimer.Reset();
        this.teamHaloFlashCount++;
        if (this.teamHaloFlashCount == TEAM_HALO_FLASH_COUNT)
        {
          this.teamHalo.IsVisible = true;
          return;
        }
        this.teamHalo.IsVisible = !this.teamHalo.IsVisible;
      }
    }

    private void UpdateStateTransitions(float dt)
    {
      // Only a running timer that expires this frame returns a live player to Default.
      if (this.IsAlive && !this.stateTransitionTimer.Ready && this.stateTransitionTimer.Update(dt))
      {
        this.TransitionToDefaultState();
      }
    }

    private void UpdateRegenParticles(float dt, ParticleEmitterEntity emitter, ref float regenAmount)
    {
      // regenAmount is seconds of effect left. While positive, the emitter runs at its configured
      // rate, is started or has a pending shutdown cancelled, and the amount falls by dt. With 0.5
      // left and dt 0.2, it drains on the third frame.
      if (regenAmount > 0f)
      {
        emitter.emitter.EmitRate = emitter.system.Settings.EmitRate;
        if (!emitter.IsActivated)
        {
          emitter.Activate();
        }
        else if (emitter.IsCountingDownToDeactivate)
        {
          emitter.CancelDeactivationTimer();
        }
        regenAmount -= dt;
        if (regenAmount <= 0f && emitter.IsActivated)
        {
          emitter.DeactivateWhenCurrentParticlesExpire();
        }
      }
      // An active emitter follows the player, slightly above and in front.
      if (emitter.IsActivated)
      {
        emitter.Position = new Vector3(this.Position.X, this.Position.Y + 0.5f, this.PositionZ + 0.2f);
      }
    }

    public bool RestrictToRegion(Vector2 min, Vector2 max)
    {
      // Clamps the body into [min, max] on each axis. On an axis past its limit, velocity toward
      // the wall is zeroed, and while movement input is active the outward part of the last
      // applied force is cancelled by an equal opposite force. Returns whether any clamp happened.
      Vector2 lastForce = Vector2.Zero;
      if (this.inputState.MoveAmount > 0f)
      {
        lastForce = this.GetLastAppliedForce();
      }
      Vector2 velocity = this.GetVelocity();
      Vector2 position = this.body.Position;
      Vector2 counterForce = Vector2.Zero;
      bool result = false;
      if (position.X > max.X)
      {
        result = true;
        position = new Vector2(max.X, position.Y);
        if (velocity.X > 0f)
        {
          velocity = new Vector2(0f, velocity.Y);
        }
        if (lastForce.X > 0f)
        {
          counterForce = new Vector2(-lastForce.X, counterForce.Y);
        }
      }
      else if (position.X < min.X)
      {
        result = true;
        position = new Vector2(min.X, position.Y);
        if (velocity.X < 0f)
        {
          velocity = new Vector2(0f, velocity.Y);
        }
        if (lastForce.X < 0f)
        {
          counterForce = new Vector2(-lastForce.X, counterForce.Y);
        }
      }
      if (position.Y > max.Y)
      {
        result = true;
        position = new Vector2(position.X, max.Y);
        if (velocity.Y > 0f)
        {
          velocity = new Vector2(velocity.X, 0f);
        }
        if (lastForce.Y > 0f)
        {
          counterForce = new Vector2(counterForce.X, -lastForce.Y);
        }
      }
      else if (position.Y < min.Y)
      {
        result = true;
        position = new Vector2(position.X, min.Y);
        if (velocity.Y < 0f)
        {
          velocity = new Vector2(velocity.X, 0f);
        }
        if (lastForce.Y < 0f)
        {
          counterForce = new Vector2(counterForce.X, -lastForce.Y);
        }
      }
      if (result)
      {
        this.SetPosition(position);
        this.SetVelocity(velocity);
        // The counter force is also added to lastAppliedForce so the stored total stays in step
        // with what the body receives.
        this.lastAppliedForce += counterForce;
        this.body.ApplyForce(ref counterForce);
        return true;
      }
      return false;
    }

    private void RegisterKillForBonusTracker()
    {
      // Each kill extends both windows, so steady kills keep a combo open.
      this.killCounter++;
      this.killTimer.Reset();
      this.killTimerLong.Reset();
    }

    private void UpdateBonusCombos(float dt)
    {
      // When the short window closes, its kills plus those still held in the long total pick the
      // bonus: more than 4 is devastation, more than 3 a mega kill, more than 2 a multi kill, more
      // than 1 a double kill. Two quick kills give a double kill, and one more before the long
      // window ends totals 3 for a multi kill.
      if (!this.jackpotTimer.Ready && this.jackpotTimer.Update(dt))
      {
        this.jackpotCounter = 0;
      }
      if (!this.killTimer.Ready && this.killTimer.Update(dt))
      {
        if (this.killCounter > 0)
        {
          // Coop uses thresholds from settings on the current burst alone and ignores the long
          // total.
          if (GameStatus.Instance.IsAnyCoopMode)
          {
            if (this.killCounter > this.Settings.KillCountDevastation)
            {
              this.ShowBonusAnim("devastation");
              this.PlayBonusSound(ComboType.DevastationKill);
            }
            else if (this.killCounter > this.Settings.KillCountMegaKill)
            {
              this.ShowBonusAnim("megakill");
              this.PlayBonusSound(ComboType.MegaKill);
            }
            else if (this.killCounter > this.Settings.KillCountMultiKill)
            {
              this.ShowBonusAnim("multikill");
              this.PlayBonusSound(ComboType.MultiKill);
            }
          }
          else
          {
            PlayerProfile playerProfile = this.IsLocalHumanPlayer ? this.Profile : null;
            bool scoredCombo = false;
            if (this.killCounter + this.killCounterLong > 4)
            {
              scoredCombo = true;
              this.ShowBonusAnim("devastation");
              SquareHeroesGame.Instance.NotifyCombo(ComboType.DevastationKill, this);
              this.PlayBonusSound(ComboType.DevastationKill);
              if (playerProfile != null)
              {
                playerProfile.Stats.Devastations++;
                AchievementManager.OnBonusAwarded(this);
              }
            }
            else if (this.killCounter + this.killCounterLong > 3)
            {
              scoredCombo = true;
              this.ShowBonusAnim("megakill");
              SquareHeroesGame.Instance.NotifyCombo(ComboType.MegaKill, this);
              this.PlayBonusSound(ComboType.MegaKill);
              if (playerProfile != null)
              {
                playerProfile.Stats.MegaKills++;
                AchievementManager.OnBonusAwarded(this);
              }
            }
            else if (this.killCounter + this.killCounterLong > 2)
            {
              scoredCombo = true;
              this.ShowBonusAnim("multikill");
              SquareHeroesGame.Instance.NotifyCombo(ComboType.MultiKill, this);
              this.PlayBonusSound(ComboType.MultiKill);
              if (playerProfile != null)
              {
                playerProfile.Stats.MultiKills++;
                AchievementManager.OnBonusAwarded(this);
              }
            }
            else if (this.killCounter + this.killCounterLong > 1)
            {
              scoredCombo = true;
              this.ShowBonusAnim("doubleKill");
              SquareHeroesGame.Instance.NotifyCombo(ComboType.DoubleKill, this);
              this.PlayBonusSound(ComboType.DoubleKill);
              if (playerProfile != null)
              {
                playerProfile.Stats.DoubleKills++;
                AchievementManager.OnBonusAwarded(this);
              }
            }
            // The victory sound has a 0.8 chance and is delayed 1.5 seconds when a combo was
            // scored.
            this.PlayVictorySound(0.8f, scoredCombo ? 1.5f : 0f);
          }
          if (this.IsLocalHumanPlayer)
          {
            this.ApplyAndShowXPDifference();
          }
        }
        // The burst moves into the long total, which clears only when the long window lapses.
        this.killCounterLong += this.killCounter;
        this.killCounter = 0;
      }
      if (!this.killTimerLong.Ready && this.killTimerLong.Update(dt))
      {
        this.killCounterLong = 0;
      }
    }

    private void ShowBonusAnim(string bonusAnim)
    {
      // A new bonus restarts the clip with its animation and reschedules deactivation for that
      // animation's length, replacing any bonus still showing.
      if (this.bonusClip == null)
      {
        return;
      }
      if (!this.bonusClip.IsActivated)
      {
        this.bonusClip.Position = this.BonusAnimPosition;
        this.bonusClip.Activate();
      }
      this.bonusClip.ClipInstance.Play(bonusAnim, false, 1f);
      this.bonusClip.Deactivate(this.bonusClip.ClipInstance.CurrentAnim.DurationInSeconds);
    }

    private void PlayCurrentWeaponAnim()
    {
      this.PlayNamedAnim(this.activeWeapon.WeaponAnim, false);
      // Jumping to the last frame gives the arm the weapon pose at once.
      this.ClipInstance.CurrentAnim.SkipToEnd();
    }

    private void PlayCurrentFrontArmWeaponAnim()
    {
      // With no bag, the front arm plays bag_none.
      string anim = (this.activeFrontArmWeapon == null) ? "bag_none" : this.activeFrontArmWeapon.WeaponAnim;
      this.PlayNamedAnim(anim, false);
      this.ClipInstance.CurrentAnim.SkipToEnd();
    }

    public void OnFrontArmWeaponExpired()
    {
      this.activeFrontArmWeapon = null;
      this.PlayCurrentFrontArmWeaponAnim();
    }

    protected void UpdatePlayerRotations(float dt)
    {
      if (!this.isAlive)
      {
        return;
      }
      // Aim (1, 0) sets flipped and gives π − atan2(0, −1) = 0. Aim (−1, 0) is unflipped and also
      // gives 0, so gunRotation is measured from the facing side.
      this.isFlipped = (this.aimDirection.X > 0f);
      this.gunRotation = (float)Math.Atan2(-this.aimDirection.Y, -this.aimDirection.X);
      if (this.isFlipped)
      {
        this.gunRotation = MathHelper.Pi - this.gunRotation;
      }
      float armRotation = 0f;
      Vector2 linearVelocity = this.body.LinearVelocity;
      float bodyRotation = 0f;
      // Foe rigs tilt the body toward the aim, limited to π/6 either way.
      if (this.Settings.IsFoe)
      {
        if (this.isFlipped)
        {
          if (this.gunRotation > MathHelper.Pi)
          {
            bodyRotation = Math.Min(MathHelper.Pi / 6f, MathHelper.TwoPi - this.gunRotation);
          }
          else if (this.gunRotation > 0f)
          {
            bodyRotation = -Math.Min(MathHelper.Pi / 6f, this.gunRotation);
          }
        }
        else
        {
          bodyRotation = MathHelper.Clamp(this.gunRotation, -MathHelper.Pi / 6f, MathHelper.Pi / 6f);
        }
      }
      else
      {
        // Non-foes lean with horizontal speed: speed 2 gives lean 0.5 and a rotation of −π/16, and
        // speeds of 4 or more cap at −π/8.
        float lean = Math.Sign(linearVelocity.X) * Math.Min(Math.Abs(linearVelocity.X) / 4f, 1f);
        bodyRotation = -lean * MathHelper.PiOver4 * 0.5f;
      }
      if (linearVelocity.Y < -0.5f && Math.Abs(linearVelocity.Y) > Math.Abs(linearVelocity.X) * 0.5f)
      {
        linearVelocity.Normalize();
        // armRotation is still zero here, so this branch always produces zero arm rotation.
        armRotation = (Math.Abs(linearVelocity.Y) - Math.Abs(linearVelocity.X)) * armRotation;
      }
      else
      {
        armRotation = bodyRotation * 1.2f;
      }
      float targetArmRotation = armRotation;
      // Angles are mirrored to match the flipped clip.
      if (this.isFlipped)
      {
        targetArmRotation *= -1f;
        bodyRotation *= -1f;
      }
      // On a turn the new angles are applied at once. Otherwise the arm closes 10×dt and the body
      // 6×dt of the remaining gap each frame, about 17% and 10% at 60 frames per second.
      if (this.isFlipped != this.wasFlipped)
      {
        this.ClipInstance.JointStates[this.frontArmJointId].Transform.Rot = targetArmRotation;
        this.Rotation = bodyRotation;
      }
      else
      {
        float rot = this.ClipInstance.JointStates[this.frontArmJointId].Transform.Rot;
        float armRotationDelta = targetArmRotation - rot;
        this.ClipInstance.JointStates[this.frontArmJointId].Transform.Rot = rot + armRotationDelta * dt * 10f;
        float bodyRotationDelta = bodyRotation - this.Rotation;
        this.Rotation = this.Rotation + bodyRotationDelta * dt * 6f;
      }
      this.ClipInstance.FlipX = this.isFlipped;
      float rotation = this.Rotation;
      if (!this.Settings.IsFoe)
      {
        // Eyes and gun arm subtract the body rotation so they keep pointing along the aim while
        // the body tilts.
        this.ClipInstance.JointStates[this.eye0JointId].Transform.Rot = this.gunRotation - rotation;
        this.ClipInstance.JointStates[this.eye1JointId].Transform.Rot = this.gunRotation - rotation;
      }
      this.ClipInstance.JointStates[this.gunArmJointId].Transform.Rot = this.gunRotation - rotation;
      // The pose and absolute transforms are recomputed here, so the GetWorldPosition methods use
      // this frame's joints.
      this.ClipInstance.Update(dt);
      this.ClipInstance.ComputeAbsoluteTransforms();
    }

    internal void SelectWeaponSlot(WeaponSlot slot)
    {
      // Slots above CurrentUnlock are ignored.
      if (this.CurrentUnlock >= slot)
      {
        this.hud.AmmoBar.ForceShow();
        this.SwitchToWeapon(slot);
      }
    }

    internal void ToggleWeaponWithMelee()
    {
      // Swaps between Melee and lastGunSlot. Nothing happens until a slot above Melee is unlocked.
      if (this.CurrentUnlock <= WeaponSlot.Melee)
      {
        return;
      }
      if (this.ActiveWeaponSlot == WeaponSlot.Melee)
      {
        this.SwitchToWeapon(this.lastGunSlot);
        return;
      }
      this.SwitchToWeapon(WeaponSlot.Melee);
    }

    internal void ToggleWeaponsAll(bool forward)
    {
      // Cycles through unlocked slots. Forward from the highest unlocked slot wraps to Melee, and
      // forward onto Special while a bag is held goes to Melee instead. Backward from Melee wraps
      // to CurrentUnlock, or to Explosive when Special is unlocked and a bag is already held.
      if (this.CurrentUnlock <= WeaponSlot.Melee)
      {
        return;
      }
      this.hud.AmmoBar.ForceShow();
      if (forward)
      {
        if (this.CurrentUnlock > this.ActiveWeaponSlot)
        {
          WeaponSlot weaponSlot = this.ActiveWeaponSlot + 1;
          if (weaponSlot == WeaponSlot.Special && this.activeFrontArmWeapon != null)
          {
            this.SwitchToWeapon(WeaponSlot.Melee);
            return;
          }
          this.SwitchToWeapon(weaponSlot);
          return;
        }
        else
        {
          this.SwitchToWeapon(WeaponSlot.Melee);
        }
      }
      else if (this.ActiveWeaponSlot == WeaponSlot.Melee)
      {
        if (this.CurrentUnlock == WeaponSlot.Special && this.activeFrontArmWeapon != null)
        {
          this.SwitchToWeapon(WeaponSlot.Explosive);
          return;
        }
        this.SwitchToWeapon(this.CurrentUnlock);
        return;
      }
      else
      {
        this.SwitchToWeapon(this.ActiveWeaponSlot - 1);
      }
    }

    internal bool SwitchToWeapon(WeaponSlot slot)
    {
      // Returns false for the current main slot and for Special while a bag is already held, and
      // true after a switch.
      if (this.activeWeapon.Settings.WeaponSlot == slot)
      {
        return false;
      }
      if (slot != WeaponSlot.Melee && slot != WeaponSlot.Special)
      {
        this.lastGunSlot = slot;
      }
      // Selecting Special spends the Special unlock: CurrentUnlock falls back to Explosive, so one
      // unlock gives one bag.
      if (slot == WeaponSlot.Special && this.CurrentUnlock == WeaponSlot.Special)
      {
        if (this.activeFrontArmWeapon != null)
        {
          return false;
        }
        this.CurrentUnlock = WeaponSlot.Explosive;
      }
      Weapon weapon = this.Weapons[(int)slot];
      // A front-arm weapon is equipped beside the main weapon and replaces only a previous
      // front-arm weapon.
      if (weapon.Settings.IsFrontArm)
      {
        if (this.activeFrontArmWeapon != weapon)
        {
          if (this.activeFrontArmWeapon != null)
          {
            this.activeFrontArmWeapon.SwitchFromWeapon();
          }
          this.activeFrontArmWeapon = weapon;
          this.PlayCurrentFrontArmWeaponAnim();
          this.activeFrontArmWeapon.SwitchToWeapon();
        }
      }
      else
      {
        this.activeWeapon.SwitchFromWeapon();
        this.activeWeapon = weapon;
        this.PlayCurrentWeaponAnim();
        this.activeWeapon.SwitchToWeapon();
        // Switching to a weapon the current ammo cannot pay for flickers the ammo bar for a
        // second.
        if (this.Ammo.Amount < this.activeWeapon.AmmoCost)
        {
          this.Hud.AmmoBar.ForceShowAndFlicker(1f);
        }
      }
      return true;
    }

    internal void NetworkFireWeapon(WeaponType type)
    {
      // Remote fire matches the sender's weapon first, then fires it.
      this.SyncWeaponType(type);
      this.activeWeapon.Fire();
    }

    public void SyncWeaponType(WeaponType type)
    {
      // Switches only when the held weapon differs, by mapping the type back to its slot.
      if (this.ActiveWeapon.Settings.WeaponType != type)
      {
        WeaponSlot weaponSlotFromType = Weapon.GetWeaponSlotFromType(type);
        this.SwitchToWeapon(weaponSlotFromType);
      }
    }

    internal void NetworkStartHoldingDownWeapon(WeaponType type)
    {
      // The synced weapon must be a ProjectileWeapon, or the cast throws.
      this.SyncWeaponType(type);
      ((ProjectileWeapon)this.activeWeapon).NetworkStartHoldingDown();
    }

    internal void NetworkFireProjectileWeapon(WeaponType type, ref ProjectileFireDetail detail, float secondsBehind, float lifeLeft = float.NaN)
    {
      // secondsBehind and lifeLeft come from the network message, and lifeLeft is NaN when none is
      // given.
      this.SyncWeaponType(type);
      float speedUpMultiplier;
      // Each remote projectile type has its own catch-up speed multiplier, passed to NetworkFire.
      switch (this.activeWeapon.Settings.WeaponType)
      {
        case WeaponType.RocketLauncher:
          speedUpMultiplier = 3f;
          break;
        case WeaponType.Crossbow:
        case WeaponType.Harpoon:
        case WeaponType.GrenadeLauncher:
        case WeaponType.StickyBomb:
        case WeaponType.Molotov:
        case WeaponType.BombLauncher:
          speedUpMultiplier = 1.6f;
          break;
        default:
          speedUpMultiplier = 1.8f;
          break;
      }
      ((ProjectileWeapon)this.activeWeapon).NetworkFire(ref secondsBehind, ref detail, ref speedUpMultiplier, lifeLeft);
    }

    private void ApplyInput(float dt)
    {
      if (!this.IsAlive)
      {
        return;
      }
      // Input is ignored while disabled for everyone, or for humans alone when this is a local
      // human.
      if (this.screen.IsPlayerInputDisabled || (this.IsLocalHumanPlayer && this.screen.IsHumanPlayerInputDisabled))
      {
        return;
      }
      if (this.inputState.MoveAmount > 0f)
      {
        // Movement force is the discrete direction times stick amount times MoveForce. When not
        // aiming, the aim follows the analogue move direction.
        this.ApplyForce(this.inputState.MoveDirectionDiscrete * (this.inputState.MoveAmount * this.Settings.MoveForce));
        if (!this.inputState.IsAiming)
        {
          this.aimDirection = this.inputState.MoveDirection;
        }
      }
      else
      {
        this.ApplyForce(Vector2.Zero);
      }
      // Aim takes the stick while aiming, or while firing with a stick length over 0.1 (0.01
      // squared).
      if (this.inputState.IsAiming || (this.inputState.IsFiring && this.inputState.AimDirection.LengthSquared() > 0.01f))
      {
        this.aimDirection = this.inputState.AimDirection;
      }
      // A forced slowdown scales the cap from the stored default, never from an already reduced
      // value.
      this.maxSpeed = this.defaultMaxSpeed * (this.ShouldSlowDown ? this.Settings.AimMoveSpeedFactor : 1f);
      this.UpdatePlayerRotations(dt);
      // Faces swap only in Default state and only once the current animation has finished, so hit
      // and happy faces are not cut short.
      if (this.currentState == State.Default && this.isAimingVisual != this.IsAiming && this.FinishedCurrentAnim)
      {
        if (!this.isAimingVisual && this.IsAiming)
        {
          this.PlayNamedAnim(this.Settings.FaceAttackAnim, false);
          this.isAimingVisual = true;
        }
        else if (this.isAimingVisual && !this.IsAiming)
        {
          this.PlayNamedAnim(this.faceDefaultAnim, false);
          this.isAimingVisual = false;
        }
      }
      // Remote players never fire from input here. Their JustFired is consumed, and their shots
      // arrive through the Network fire methods.
      if (this.IsRemoteNetworkPlayer)
      {
        if (this.inputState.JustFired)
        {
          this.inputState.JustFired = false;
        }
      }
      else
      {
        if (this.justStartedHoldingDown)
        {
          this.justStartedHoldingDown = false;
        }
        // Automatic weapons fire while the button is held, others need a fresh press. JustFired is
        // cleared only on a successful shot, and both ammo and CanFire must allow it.
        if ((this.activeWeapon.Settings.IsAutomatic && this.inputState.IsFiring) || (!this.activeWeapon.Settings.IsAutomatic && this.inputState.JustFired))
        {
          if (this.activeWeapon.CanFire && this.Ammo.Amount >= this.activeWeapon.AmmoCost)
          {
            this.activeWeapon.Fire();
            this.didFire = true;
            this.inputState.JustFired = false;
          }
        }
        else if (!this.inputState.IsFiring && this.lastIsFiring)
        {
          ProjectileWeapon projectileWeapon = this.activeWeapon as ProjectileWeapon;
          if (projectileWeapon != null && projectileWeapon.Settings.IsHoldDown)
          {
            this.didFire = projectileWeapon.FireHoldDownProjectile();
          }
        }
      }
      this.lastIsFiring = this.inputState.IsFiring;
    }

    public override void Draw3D()
    {
      base.Draw3D();
      // Caches the screen position from this frame's camera projection.
      this.screenPosition = this.screen.Camera3D.Project(this.Position3D, Matrix.Identity).AsVec2();
    }

    public void RegenAmmo(float amount, float effectProportion)
    {
      // effectProportion becomes seconds of particle effect, and the perk scales the amount: 10
      // with a RegenAmmo of 0.25 adds 12.5.
      this.regenAmmoAmount = effectProportion;
      this.AddAmmo(amount * (1f + this.perks.RegenAmmo));
    }

    public void AddAmmo(float amount)
    {
      // Nothing is added once ammo is at or above Maximum. Below it the full amount is added here,
      // and any cap is left to Ammo.
      if (this.Ammo.Amount >= this.Ammo.Maximum)
      {
        return;
      }
      this.hud.AmmoBar.ForceShow();
      this.Ammo.Amount += amount;
    }

    public void FillAmmo(float percent)
    {
      // Unlike AddAmmo, this always shows the bar, plays a pickup sound and triggers a happy
      // reaction.
      this.Ammo.AddPercentage(percent);
      this.hud.AmmoBar.ForceShow();
      this.parentScreen.ParentGame.Audio.PlayPseudo3D("PickupAmmo", this);
      this.BeHappy();
    }

    public void RegenHealth(float amount, float effectProportion)
    {
      this.regenHealthAmount = effectProportion;
      this.AddHealth(amount * (1f + this.perks.RegenHealth));
    }

    public void AddHealth(float amount)
    {
      // Health is capped at the maximum: healing 30 at 90 of 100 stops at 100.
      if (this.hitPointsCurrent < this.hitPointsMaximum)
      {
        this.hitPointsCurrent += amount;
        if (this.hitPointsCurrent > this.hitPointsMaximum)
        {
          this.hitPointsCurrent = this.hitPointsMaximum;
        }
        this.hud.HealthBar.ForceShow();
      }
    }

    public void FillHealth(float percent)
    {
      // percent is a fraction of maximum HP, so 0.25 of 100 adds 25 before the cap.
      this.hitPointsCurrent += this.hitPointsMaximum * percent;
      this.hitPointsCurrent = Math.Min(this.hitPointsMaximum, this.hitPointsCurrent);
      this.hud.HealthBar.ForceShow();
      this.parentScreen.ParentGame.Audio.PlayPseudo3D("PickupHealth", this);
      this.BeHappy();
    }

    public void CollectLoot(int amount, PickupType jewelType)
    {
      // Tournament bots below the Heavy unlock get one extra loot when Rand.Next(0, 3) returns 0.
      if (GameStatus.Instance.IsTournament && this.IsBot && this.CurrentUnlock < WeaponSlot.Heavy && Rand.Next(0, 3) == 0)
      {
        amount++;
      }
      this.CurrentLoot += amount;
      // Each pickup restarts the jackpot window. Loot summed within it that reaches
      // JackpotLootCount awards a jackpot and restarts the count.
      this.jackpotTimer.Reset();
      this.jackpotCounter += amount;
      if (this.jackpotCounter >= this.Settings.JackpotLootCount)
      {
        if (this.IsLocalHumanPlayer && this.Profile != null)
        {
          this.Profile.Stats.Jackpots++;
        }
        this.parentScreen.ParentGame.Audio.Play("Bonus2");
        this.ShowBonusAnim("jackpot");
        SquareHeroesGame.Instance.NotifyCombo(ComboType.Jackpot, this);
        this.PlayBonusSound(ComboType.Jackpot);
        this.jackpotCounter = 0;
      }
      // An unlock refills ammo unless it reached Special, and local humans see the new-weapon clip
      // with the HUD hidden until it ends.
      if (this.UnlockWeapons())
      {
        if (this.CurrentUnlock <= WeaponSlot.Explosive)
        {
          this.Ammo.Fill();
        }
        if (this.IsLocalHumanPlayer)
        {
          this.parentScreen.ParentGame.Audio.PlayPseudo3D("Bonus2", this);
          if (this.newWeaponUpdateClip != null && !this.newWeaponUpdateClip.IsActivated)
          {
            this.newWeaponUpdateClip.Position = this.Position;
            this.newWeaponUpdateClip.Activate();
            this.newWeaponUpdateClip.Deactivate(this.newWeaponUpdateClip.ClipInstance.CurrentAnim.DurationInSeconds);
            this.hud.SetVisible(false);
          }
        }
        this.BeHappy();
        return;
      }
      // A pickup that unlocks nothing plays a smaller cue.
      this.parentScreen.ParentGame.Audio.PlayPseudo3D("Bonus3", this);
    }

    private void PlayBonusSound(ComboType combo)
    {
      // Combo sounds are looked up by the combo's index, and empty entries are silent. Local
      // humans hear them without position, others in pseudo-3D.
      string cue = Sounds.Combos[(int)combo];
      if (string.IsNullOrEmpty(cue))
      {
        return;
      }
      if (this.IsLocalHumanPlayer)
      {
        this.parentScreen.ParentGame.Audio.Play(cue);
      }
      else
      {
        this.parentScreen.ParentGame.Audio.PlayPseudo3D(cue, this);
      }
      this.lastBonusSoundPlayedTime = this.parentScreen.TotalTime;
    }

    public bool UnlockWeapons()
    {
      // Buys slots in order while loot covers the next cost and keeps what is left over. From
      // Melee with 10 loot and costs 4, 5 and 8, two slots unlock and 1 loot remains. Buying stops
      // after slot 4, Special.
      if (this.CurrentUnlock == WeaponSlot.Special || this.CurrentLoot == 0)
      {
        return false;
      }
      bool result = false;
      int nextSlot = (int)this.CurrentUnlock + 1;
      Weapon weapon = this.Weapons[nextSlot];
      while (nextSlot <= 4 && weapon.LootCost <= this.CurrentLoot)
      {
        this.CurrentLoot -= weapon.LootCost;
        this.CurrentUnlock = (WeaponSlot)nextSlot;
        nextSlot++;
        result = true;
        if (nextSlot <= 4)
        {
          weapon = this.Weapons[nextSlot];
        }
      }
      return result;
    }

    public void DoDeathmatchKill(Player victim)
    {
      // Killing a teammate in team modes costs a kill.
      if (GameStatus.Instance.IsAnyTeamMode && this.Faction == victim.Faction)
      {
        this.UpdateKills(-1);
      }
      else
      {
        // Kills count while in game, or on clients just after the match ended. Once the end has
        // been notified, the kill totals stop changing but the streak and bonuses still run.
        if (this.screen.LevelController.IsInGame || (!GameStatus.Instance.IsHostOrOffline && this.screen.LevelController.HasMatchJustEnded))
        {
          if (!this.screen.LevelController.HasBeenNotifiedMatchEnded)
          {
            this.UpdateKills(1);
            if (victim.IsHuman)
            {
              this.HumanKills++;
            }
          }
          this.KillStreak++;
          PlayerProfile playerProfile = this.IsLocalHumanPlayer ? this.Profile : null;
          if (this.KillStreak == KILLS_FOR_STREAK)
          {
            if (playerProfile != null)
            {
              playerProfile.Stats.KillStreaks++;
              this.KillStreaksInMatch++;
            }
            this.killingStreakParticles.Activate();
            this.ShowBonusAnim("killingStreak");
            SquareHeroesGame.Instance.NotifyCombo(ComboType.KillingStreak, this);
            this.PlayBonusSound(ComboType.KillingStreak);
          }
          if (victim.KillStreak >= KILLS_FOR_STREAK)
          {
            if (playerProfile != null)
            {
              playerProfile.Stats.StreaksBroken++;
            }
            this.ShowBonusAnim("streakBreaker");
            SquareHeroesGame.Instance.NotifyCombo(ComboType.StreakBreaker, this);
            this.PlayBonusSound(ComboType.StreakBreaker);
          }
          // The first kill of a versus level gets its own bonus, once per level.
          if (!this.screen.LevelController.IsFirstKillDone && !GameStatus.Instance.IsAnyCoopMode)
          {
            this.screen.LevelController.IsFirstKillDone = true;
            if (playerProfile != null)
            {
              playerProfile.Stats.FirstKills++;
            }
            this.ShowBonusAnim("firstKill");
            SquareHeroesGame.Instance.NotifyCombo(ComboType.FirstKill, this);
            this.PlayBonusSound(ComboType.FirstKill);
          }
          if (playerProfile != null)
          {
            // The best streak is stored as a ushort.
            playerProfile.Stats.KillStreakMax = (ushort)Math.Max(this.Profile.Stats.KillStreakMax, this.KillStreak);
            if (victim.IsBot)
            {
              this.Profile.Stats.KillsBot++;
            }
            else
            {
              this.Profile.Stats.KillsPlayer++;
            }
            AchievementManager.OnMadeKill(this);
          }
          this.RegisterKillForBonusTracker();
          if (GameStatus.Instance.Scenario.Mode == GameMode.TeamDeathmatch)
          {
            this.screen.LevelController.AddToFactionScore(this.Faction, 1);
          }
        }
        // Every non-team kill triggers a happy reaction, whether counted or not.
        this.BeHappy();
        // BOT_CHATTINESS is zero, so the victory chat line never fires.
        if (this.IsBot && this.IsLocalPlayer && Rand.NextFloat() < BOT_CHATTINESS)
        {
          SquareHeroesGame.Instance.ChatNotify(this, ChatMessageType.Victory);
        }
      }
      // End-of-level checks run after every kill, team kills included.
      this.screen.LevelController.DetectEndLevelOnScoreOrKill();
    }

    private void PlayVictorySound(float probability, float delay)
    {
      // Plays with the given probability. A positive delay defers it through a pending command,
      // and playback checks again that the player is alive.
      if (Rand.NextFloat() >= probability)
      {
        return;
      }
      if (delay <= 0f)
      {
        this.PlayVictorySound(null);
        return;
      }
      this.parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(this.parentScreen, delay, new EntityCommand.ExecuteDelegate(this.PlayVictorySound)));
    }

    private void PlayVictorySound(EntityCommand cmd)
    {
      if (this.Settings.VictorySounds.Count <= 0 || !this.isAlive)
      {
        return;
      }
      string cue = this.Settings.VictorySounds[Rand.Next(this.Settings.VictorySounds.Count)];
      if (this.IsLocalHumanPlayer)
      {
        this.parentScreen.ParentGame.Audio.Play(cue);
        return;
      }
      this.parentScreen.ParentGame.Audio.PlayPseudo3D(cue, this);
    }

    internal void ApplyNetworkKill(Player attackingPlayer)
    {
      // Routes a remote kill through ApplyNetworkDamage with all remaining HP, so death handling
      // runs as for a lethal network hit.
      float damageTaken = this.CurrentHP + float.Epsilon;
      this.ApplyNetworkDamage(damageTaken, attackingPlayer);
    }

    internal void ApplyNetworkDamage(float damageTaken, Player aggressor)
    {
      // Network damage has no source and is forced past TakeDamage's hit window. Hit or death
      // transitions run only when the player is not already in that state, so repeated messages do
      // not replay them.
      this.LastDamageSource = null;
      this.LastAttacker = aggressor;
      this.LastDamageType = DamageType.Network;
      this.TakeDamage(damageTaken, DamageType.Network, true, null, aggressor);
      if (this.isAlive)
      {
        if (this.currentState != State.Hit)
        {
          this.TransitionToHitState(null, DamageType.Network);
          return;
        }
        return;
      }
      else
      {
        if (this.currentState != State.Death)
        {
          this.TransitionToDeathState();
        }
        return;
      }
    }

    public void BeHappy()
    {
      // When an animation is still playing, queues itself as the deferred action, replacing any
      // action already queued.
      if (!this.IsAlive)
      {
        return;
      }
      if (this.FinishedCurrentAnim)
      {
        this.TransitionToHappyState();
        return;
      }
      this.onCurrentAnimationComplete = this.beHappyAction;
    }

    public override void PlayNextHitAnim()
    {
      if (!this.IsAlive)
      {
        return;
      }
      // A hit animation, like BeHappy, waits for the current animation and restarts the Hit timer
      // when it plays.
      if (this.FinishedCurrentAnim)
      {
        this.stateTransitionTimer.Reset(STATE_TIME_HIT);
        base.PlayNextHitAnim();
        return;
      }
      this.onCurrentAnimationComplete = this.playNextHitAnimAction;
    }

    public void ShowKillText(int value, float lifeSpan)
    {
      this.screen.TextManager.ShowKillText(value, this.AbovePlayer, this.PlayerInstanceSettings.Color, lifeSpan);
    }

    public void ShowGnomesText(int value, float lifeSpan)
    {
      // Team modes colour the text by faction, other modes by the player's colour.
      Color colour = GameStatus.Instance.IsAnyTeamMode ? this.Faction.GetFactionColour(null) : this.PlayerInstanceSettings.Color;
      this.screen.TextManager.ShowGnomesText(value, this.AbovePlayer, colour, lifeSpan);
    }

    public void DropLoot(Vector2 direction)
    {
      // Sprays all carried loot as coins and empties it, losing progress toward the next unlock.
      LevelController levelController = this.screen.LevelController;
      float minRadiansOffset = 10f;
      double jitter = 0.05;
      levelController.SpawnLootSpray(this, Vector2.Zero, direction, this.CurrentLoot, PickupType.Coin, minRadiansOffset, jitter);
      this.CurrentLoot = 0;
    }

    public int GetCostOfNextUnlock()
    {
      return this.Weapons[(int)(this.CurrentUnlock + 1)].LootCost;
    }

    public bool ShouldSlowDown
    {
      get
      {
        return !this.forceSlowdownTimer.Ready;
      }
    }

    internal void DoSpawn(Vector2 spawnPos)
    {
      // Places the player, then activates it, or tells the controller about a respawn when it is
      // already active. Team modes restart the halo flash.
      this.SetPosition(spawnPos);
      if (!base.IsActivated)
      {
        base.Activate();
      }
      else
      {
        this.playerController.OnRespawnActivatedPlayer();
      }
      if (GameStatus.Instance.IsAnyTeamMode)
      {
        this.teamHaloFlashCount = 0;
        this.teamHaloFlashTimer.Reset();
      }
      this.IsRespawning = false;
      this.IsRespawningDelayed = false;
    }

    internal void OnPlayerInputDisabledChanged(bool isDisabled)
    {
      // When input is disabled for a live player, the input state is cleared and movement and
      // thrust stop, so held input does not keep driving it.
      if (!isDisabled || !this.IsAlive)
      {
        return;
      }
      PlayerInputState.ClearState(ref this.inputState);
      this.ApplyForce(Vector2.Zero);
      this.UpdateThruster(0f);
    }

    internal void OnAddedToLevel()
    {
      // StayAlive starts with WinConditionOption lives. Two separate clones give level-end XP and
      // in-level popups their own baselines.
      this.score = ((GameStatus.Instance.Scenario.Mode == GameMode.StayAlive) ? GameStatus.Instance.Scenario.WinConditionOption.Value : 0);
      if (this.Profile != null)
      {
        this.profileStatsOnLevelStart = this.Profile.Stats.Clone();
        this.lastProfileStats = this.profileStatsOnLevelStart.Clone();
      }
    }

    internal void OnLevelEnding(bool completed)
    {
      if (this.IsLocalHumanPlayer)
      {
        this.ClearVibration();
      }
      // Advancing the combo timers by a full short interval closes any open burst, so its bonus
      // and XP count before the level ends.
      this.UpdateBonusCombos(this.killTimer.Interval);
      if (this.IsAlive)
      {
        this.UpdatePlayerRotations(0f);
        this.SetRotation(0f);
      }
      PlayerProfile playerProfile = this.IsLocalHumanPlayer ? this.Profile : null;
      // Only local humans whose stats were snapshotted at level start get profile updates.
      if (playerProfile == null || this.profileStatsOnLevelStart == null)
      {
        return;
      }
      if (completed)
      {
        this.ApplyLevelCompletedProfileStats();
        // XP is the total stat gain since the level started.
        int xp = playerProfile.Stats.GetXPDifference(this.profileStatsOnLevelStart);
        playerProfile.AddXP(xp);
        if (GameStatus.Instance.IsTournament)
        {
          GameStatus.Instance.TournamentLastResult = this.GetTournamentResult();
          if (this.IsWinner)
          {
            bool isComplete = false;
            int tournamentLevelId = GameStatus.Instance.TournamentLevelId;
            // Only for tournament level 17, the flag records whether this win completes it for the
            // first time. Winning other levels clears it.
            if (tournamentLevelId == 17)
            {
              isComplete = playerProfile.Tournament.GetIsComplete(tournamentLevelId);
              GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime = !isComplete;
            }
            else
            {
              GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime = false;
            }
            playerProfile.Tournament.SetIsComplete(tournamentLevelId);
          }
        }
        if (this.IsWinner)
        {
          playerProfile.RaiseRoundWon(this);
        }
        ushort level = playerProfile.Level;
        int profileXp = playerProfile.XP;
        StringBuilder stringBuilder = SingleStringBuilder.AcquireBuilder();
        if (playerProfile.CheckForLevelUp(this))
        {
          stringBuilder.Append(string.Format(Strings.ConsoleNotify_PlayerLevelUp, playerProfile.GamerTag, xp, playerProfile.Level));
        }
        else if (playerProfile.Level == PlayerProfile.HighestLevel)
        {
          if (GameStatus.Instance.Options.CurrentLanguage == GameOptions.Languages.English)
          {
            stringBuilder.Append(string.Format(Strings.ConsoleNotify_PlayerProgressMaxDemo, playerProfile.GamerTag, xp, PlayerProfile.HighestLevel));
          }
          else
          {
            stringBuilder.Append(string.Format(Strings.ConsoleNotify_PlayerProgressMax, playerProfile.GamerTag, xp, PlayerProfile.HighestLevel));
          }
        }
        else
        {
          float proportionToNextLevel = PlayerProfile.GetProportionToNextLevel(level, profileXp);
          // Progress is shown as a whole percentage toward the next level, so 0.456 shows as 45.
          stringBuilder.Append(string.Format(Strings.ConsoleNotify_PlayerProgress, playerProfile.GamerTag, xp, (int)(100f * proportionToNextLevel), level + 1));
        }
        SquareHeroesGame.Instance.ConsoleMessage(stringBuilder, playerProfile.Colour);
        AchievementManager.OnLevelCompleted(this);
        return;
      }
      // A level that ends without completing still grants XP for stat gains but records no games
      // played.
      if (this.profileStatsOnLevelStart != null)
      {
        playerProfile.AddXP(playerProfile.Stats.GetXPDifference(this.profileStatsOnLevelStart));
      }
    }

    internal void OnLevelStarting()
    {
      // Per-level counters reset, and the loadout returns to Melee with nothing unlocked.
      this.score = ((GameStatus.Instance.Scenario.Mode == GameMode.StayAlive) ? GameStatus.Instance.Scenario.WinConditionOption.Value : 0);
      this.AlienKills = 0;
      this.playerKills = 0;
      this.playerDeaths = 0;
      this.KillStreak = 0;
      this.LastKiller = null;
      this.LastAttacker = null;
      this.LastDamageSource = null;
      this.PlayerInstanceSettings.CurrentLoot = 0;
      this.PlayerInstanceSettings.CurrentUnlock = WeaponSlot.Melee;
      this.PlayerInstanceSettings.CurrentWeapon = WeaponSlot.Melee;
      this.SwitchToWeapon(WeaponSlot.Melee);
    }

    internal void NetworkHPRatio(float hitPointsRatio)
    {
      // These Network setters overwrite local values with the numbers the owning machine reports.
      this.CurrentHPRatio = hitPointsRatio;
    }

    internal void NetworkAmmoRatio(float ratio)
    {
      this.Ammo.AmountAsRatio = ratio;
    }

    internal void NetworkLoot(int loot)
    {
      this.CurrentLoot = loot;
    }

    internal void NetworkKills(int kills)
    {
      this.playerKills = kills;
    }

    internal void NetworkDeaths(int deaths)
    {
      this.playerDeaths = deaths;
    }

    internal void NetworkAlienKills(ushort kills)
    {
      this.AlienKills = kills;
    }

    internal void NetworkBagEquipped(bool isEquipped)
    {
      // Mirrors a remote bag state. Equipping switches to Special and starts 40 seconds of regen
      // particles for health or ammo bags, and unequipping expires the bag and stops both effects.
      if (!this.IsAlive)
      {
        return;
      }
      if (isEquipped && !this.IsBagEquipped)
      {
        this.SwitchToWeapon(WeaponSlot.Special);
        if (this.activeFrontArmWeapon != null)
        {
          switch (this.activeFrontArmWeapon.Settings.WeaponType)
          {
            case WeaponType.BagHealth:
              this.regenHealthAmount = 40f;
              break;
            case WeaponType.BagAmmo:
              this.regenAmmoAmount = 40f;
              break;
          }
        }
      }
      else if (!isEquipped)
      {
        this.OnFrontArmWeaponExpired();
        this.regenHealthAmount = 0f;
        this.regenAmmoAmount = 0f;
      }
    }

    internal void SwitchTeamsTo(Faction newFaction, bool sendSwitchTeams)
    {
      // Team modes only. A live player is killed first, and any scenario bot entry with the same
      // NetworkId takes the new faction.
      if (!GameStatus.Instance.IsAnyTeamMode)
      {
        return;
      }
      if (this.Faction != newFaction)
      {
        if (this.IsAlive)
        {
          this.Kill();
        }
        this.Faction = newFaction;
        this.PlayerInstanceSettings.Faction = newFaction;
        if (this.IsBot && GameStatus.Instance.Scenario.Bots != null)
        {
          foreach (BotInstance botInstance in GameStatus.Instance.Scenario.Bots)
          {
            if (botInstance.NetworkId == this.NetworkId)
            {
              botInstance.Faction = newFaction;
            }
          }
        }
        // The switch is sent to others only when asked and in a network game.
        if (sendSwitchTeams && GameStatus.Instance.IsNetworkGame)
        {
          Network.SendSwitchTeams(this, this.Faction);
        }
      }
    }

    public void UpdateScore(int amount)
    {
      // Every score change checks for the end of the level.
      this.score += amount;
      this.screen.LevelController.DetectEndLevelOnScoreOrKill();
    }

    public void UpdateKills(int amount)
    {
      // Only local players change their own counts; remote counts arrive through the network.
      // Kills never drop below 0.
      if (!this.IsLocalPlayer)
      {
        return;
      }
      this.playerKills += amount;
      if (this.playerKills < 0)
      {
        this.playerKills = 0;
      }
    }

    public void UpdateDeaths(int amount)
    {
      if (!this.IsLocalPlayer)
      {
        return;
      }
      this.playerDeaths += amount;
    }

    public void OnGnomeCaptured()
    {
      // Only local humans with a profile count captures and see the XP popup.
      if (!this.IsLocalHumanPlayer || this.Profile == null)
      {
        return;
      }
      this.Profile.Stats.GnomesCaptured++;
      AchievementManager.OnGnomeCaptured(this);
      this.ApplyAndShowXPDifference();
    }

    public PlayerStatistics GetStatistics()
    {
      // Counts are narrowed to byte, which by default keeps only the low 8 bits of larger values.
      // Alien kills are sent only in coop.
      return new PlayerStatistics
      {
        Deaths = (byte)this.PlayerDeaths,
        Kills = (byte)this.PlayerKills,
        Score = (byte)this.Score,
        AlienKills = (GameStatus.Instance.IsAnyCoopMode ? ((ushort)this.AlienKills) : (ushort)0)
      };
    }

    public PlayerState GetState()
    {
      // Snapshot sent for network sync and applied on the other side through ApplyState.
      return new PlayerState
      {
        Pos = base.Position,
        Faction = this.Faction,
        IsActivated = base.IsActivated,
        IsReady = this.IsReady,
        IsAlive = this.IsAlive,
        Stats = this.GetStatistics(),
        WeaponType = this.activeWeapon.Settings.WeaponType,
        IsBagEquipped = this.IsBagEquipped
      };
    }

    public void ApplyStatistics(PlayerStatistics stats)
    {
      // Alien kills are taken only in coop, matching GetStatistics.
      this.playerKills = stats.Kills;
      this.score = stats.Score;
      this.playerDeaths = stats.Deaths;
      if (GameStatus.Instance.IsAnyCoopMode)
      {
        this.AlienKills = stats.AlienKills;
      }
    }

    public void ApplyState(PlayerState state)
    {
      // isAlive is set directly, with no hit or death transition, and before NetworkBagEquipped,
      // which ignores dead players. Weapon and bag sync run after activation.
      this.Faction = state.Faction;
      this.SetPosition(state.Pos);
      this.isAlive = state.IsAlive;
      this.IsReady = state.IsReady;
      if (state.IsActivated)
      {
        if (!base.IsActivated)
        {
          base.Activate();
        }
      }
      else if (base.IsActivated)
      {
        base.Deactivate();
      }
      this.ApplyStatistics(state.Stats);
      this.SyncWeaponType(state.WeaponType);
      this.NetworkBagEquipped(state.IsBagEquipped);
    }

    internal void PlayHappyAnim()
    {
      // A rig without a happy face plays nothing.
      if (string.IsNullOrEmpty(this.Settings.FaceHappyAnim))
      {
        return;
      }
      this.PlayNamedAnim(this.Settings.FaceHappyAnim, false);
    }

    internal void PlayFaceAnimCurrent()
    {
      // Picks the attack face while aiming and the current default face otherwise.
      if (this.IsAiming)
      {
        this.PlayNamedAnim(this.Settings.FaceAttackAnim, false);
        return;
      }
      this.PlayNamedAnim(this.faceDefaultAnim, false);
    }

    public void SetVibrationConstant(float l, float r)
    {
      // Unlike SetVibrationFalloff, this passes the device index without checking it.
      int playerIndex = (int)this.PlayerInstanceSettings.InputDevice;
      Input.SetConstantPadVibration(playerIndex, l, r);
    }

    public void ClearVibration()
    {
      int playerIndex = (int)this.PlayerInstanceSettings.InputDevice;
      Input.UnsetConstantPadVibration(playerIndex);
    }

    internal void SetDefaultFaceAnim(string faceAnim)
    {
      // Empty or unchanged names are ignored. The new face is stored even while dead and played
      // only when alive.
      if (string.IsNullOrEmpty(faceAnim))
      {
        return;
      }
      if (this.faceDefaultAnim == faceAnim)
      {
        return;
      }
      this.faceDefaultAnim = faceAnim;
      if (!this.isAlive)
      {
        return;
      }
      this.PlayNamedAnim(this.faceDefaultAnim, false);
    }

    public bool CanManualRespawnNow
    {
      get
      {
        // Manual respawn is offered only in modes without coop or stay-alive rules, when not
        // spectating, and once the 3-second wait is over.
        return this.IsManualRespawnAvailable && this.TimeUntilRespawn == 0f;
      }
    }

    public bool IsManualRespawnAvailable
    {
      get
      {
        return !this.screen.LevelController.IsSpectating && !GameStatus.Instance.IsAnyCoopMode && !GameStatus.Instance.IsAnyStayAliveMode && !base.IsActivated && !this.IsRespawning;
      }
    }

    public float TimeUntilRespawn
    {
      get
      {
        // A 3-second wait after death: a death 1.2 seconds ago leaves 1.8, and the value never
        // drops below 0.
        return Math.Max(0f, 3f - (float)(this.parentScreen.TotalTime - this.LastDeathTime));
      }
    }

    private void PlaySound(string sound)
    {
      if (string.IsNullOrEmpty(sound))
      {
        return;
      }
      this.parentScreen.ParentGame.Audio.PlayPseudo3D(sound, this);
    }

    private void PlaySound(List<string> sounds)
    {
      // Picks one cue at random, and an empty list plays nothing.
      if (sounds.Count <= 0)
      {
        return;
      }
      this.parentScreen.ParentGame.Audio.PlayPseudo3D(sounds[Rand.Next(sounds.Count)], this);
    }

    public float InactiveTime
    {
      get
      {
        // Zero while the player is active or respawning, otherwise seconds since the last
        // deactivation.
        if (base.IsActivated || this.IsRespawning)
        {
          return 0f;
        }
        return (float)(this.parentScreen.TotalTime - this.LastDeathTime);
      }
    }

    public bool IsAFK
    {
      get
      {
        // Requires a real death time and more than 20 seconds inactive.
        return this.LastDeathTime > 0.0 && this.InactiveTime > INACTIVE_TIME_AFK;
      }
    }

    public Player ReplacementBot { get; set; }

    internal void NetworkBombState(byte firedSeq, Vector2 pos, Vector2 vel, float latency)
    {
      // Messages for projectiles no longer active are dropped.
      Projectile activeProjectileWithSeq = this.GetActiveProjectileWithSeq<Projectile>(firedSeq);
      if (activeProjectileWithSeq == null)
      {
        return;
      }
      activeProjectileWithSeq.NetworkBombState(pos, vel, latency);
    }

    internal void NetworkProximityMineCountdown(byte firedSeq, Vector2 pos, float latency)
    {
      ProximityMineProjectile activeProjectileWithSeq = this.GetActiveProjectileWithSeq<ProximityMineProjectile>(firedSeq);
      if (activeProjectileWithSeq == null)
      {
        return;
      }
      activeProjectileWithSeq.NetworkCountdown(pos, latency);
    }

    private T GetActiveProjectileWithSeq<T>(byte firedSeq) where T : Projectile
    {
      // Scans active entities for an exact type match, skipping subclasses of T, fired by this
      // player with the given sequence byte. Returns null when none matches.
      foreach (Entity entity in this.parentScreen.ActiveEntities)
      {
        if (entity.GetType() == typeof(T))
        {
          T projectile = (T)entity;
          if (projectile.parentWeapon.Holder == this && projectile.firedSeq == firedSeq)
          {
            return projectile;
          }
        }
      }
      return null;
    }

    public bool IsAlienKing
    {
      get
      {
        return this.IsBot && this.PlayerInstanceSettings.BotInstance.Character == TournamentCharacter.AlienKing;
      }
    }

    public string PlayerName
    {
      get
      {
        return this.PlayerInstanceSettings.PlayerName;
      }
    }

    public int Ping
    {
      get
      {
        // Remote bots report the session host's round-trip time, players with a NetworkGamer
        // report that gamer's, and all others report 0.
        if (this.IsBot && this.IsRemoteNetworkPlayer && Network.Session != null && Network.Session.Host != null)
        {
          TimeSpan roundTripTime = Network.Session.Host.RoundTripTime;
          return roundTripTime.Milliseconds;
        }
        if (this.NetworkGamer != null)
        {
          return this.NetworkGamer.RoundTripTime.Milliseconds;
        }
        return 0;
      }
    }
  }
}
