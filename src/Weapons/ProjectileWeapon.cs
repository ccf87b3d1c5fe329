using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Weapons
{
    /// <summary>
    /// Ranged weapon. Fires pooled Projectiles from the muzzle along the aim, records each shot for
    /// the network, holds hold-down and hold-always projectiles at the muzzle, and replays shots
    /// of remote players.
    /// </summary>
    public class ProjectileWeapon : Weapon
    {
        public ProjectileWeaponSettings Settings;

        private List<Projectile> projectiles = new List<Projectile>();
        private Projectile holdingProjectile;

        /// <summary>
        /// The last shot fired, sent to the other machines by the controllers.
        /// </summary>
        internal ProjectileFireDetail lastFireDetail;
        /// <summary>
        /// Life left of a held projectile when it was thrown, so a remote copy keeps the same fuse.
        /// </summary>
        internal float holdingProjectileLifeLeftWhenFired;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<ProjectileWeaponSettings>(settings);
        }

        public override void Fire()
        {
            base.Fire();

            if (Settings.IsHoldDown)
            {
                // The projectile is thrown later by FireHoldDownProjectile when fire is released.
                if (holdingProjectile == null)
                    holdingProjectile = FetchProjectile();
                Holder.justStartedHoldingDown = true;
                PlaySound(Settings.FireSound);
                return;
            }

            Projectile projectile = holdingProjectile ?? FetchProjectile();
            holdingProjectile = null;
            Launch(projectile);
            PlaySound(Settings.FireSound);
        }

        /// <summary>
        /// Throws the held projectile; false when nothing is held (for example it already
        /// exploded in the hand).
        /// </summary>
        internal bool FireHoldDownProjectile()
        {
            if (holdingProjectile == null || !holdingProjectile.IsActivated || !holdingProjectile.IsAlive)
            {
                holdingProjectile = null;
                return false;
            }

            holdingProjectileLifeLeftWhenFired = holdingProjectile.LifeLeft;
            Launch(holdingProjectile);
            holdingProjectile = null;
            PlaySound(Settings.FireSoundRelease);
            return true;
        }

        internal void NetworkStartHoldingDown()
        {
            if (holdingProjectile == null)
                holdingProjectile = FetchProjectile();
            PlaySound(Settings.FireSound);
        }

        /// <summary>
        /// Replays a remote shot from its fire detail, secondsBehind late.
        /// </summary>
        internal void NetworkFire(ref float secondsBehind, ref ProjectileFireDetail detail, ref float speedUpMultiplier, float lifeLeft = float.NaN)
        {
            base.Fire();

            Projectile projectile = holdingProjectile ?? FetchProjectile();
            holdingProjectile = null;
            projectile.NetworkFire(ref secondsBehind, ref detail, ref speedUpMultiplier, lifeLeft);
            StartFireSoundLoop(projectile);
            PlaySound(Settings.IsHoldDown ? Settings.FireSoundRelease : Settings.FireSound);
        }

        internal void SetLastFireDetail(Vector2 pos, Vector2 additionalVelocity, float rotation, byte firedSeq)
        {
            lastFireDetail.Pos = pos;
            lastFireDetail.AdditionalV = additionalVelocity;
            lastFireDetail.Rotation = rotation;
            lastFireDetail.FiredSeq = firedSeq;
        }

        public virtual Vector2 GetMuzzlePosition()
        {
            if (Settings.IsFrontArm)
                return Holder.GetWorldPositionFrontArm(Settings.MuzzleOffsetPixels);
            return Holder.GetWorldPositionWeaponArm(Settings.MuzzleOffsetPixels);
        }

        protected virtual Vector2 GetAimDirection()
        {
            return Holder.AimDirection;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (holdingProjectile != null)
            {
                // A held projectile can die in the hand when its life runs out.
                if (!holdingProjectile.IsActivated || !holdingProjectile.IsAlive || !Holder.IsAlive)
                {
                    ReleaseHeldProjectile();
                    return;
                }

                Vector2 aim = GetAimDirection();
                holdingProjectile.SetPosition(GetMuzzlePosition());
                holdingProjectile.SetVelocity(Holder.GetVelocity());
                holdingProjectile.SetRotation((float)Math.Atan2(-aim.Y, -aim.X));
            }
            else if (Settings.IsHoldAlways && !Settings.IsHoldDown && CanFire && Holder.IsAlive && Holder.ActiveWeapon == this)
            {
                holdingProjectile = FetchProjectile();
            }
        }

        public override void SwitchFromWeapon()
        {
            base.SwitchFromWeapon();
            ReleaseHeldProjectile();
        }

        void ReleaseHeldProjectile()
        {
            if (holdingProjectile != null && holdingProjectile.IsActivated)
                holdingProjectile.Deactivate();
            holdingProjectile = null;
        }

        /// <summary>
        /// Takes an inactive projectile from the pool, or makes a new one, and activates it on the
        /// holder's side.
        /// </summary>
        Projectile FetchProjectile()
        {
            Projectile projectile = null;
            foreach (Projectile p in projectiles)
            {
                if (!p.IsActivated)
                {
                    projectile = p;
                    break;
                }
            }

            if (projectile == null)
            {
                projectile = (Projectile)Settings.ProjectileSettings.CreateEntity();
                // Projectile.Initialize reads the weapon settings, so the weapon is set first.
                projectile.parentWeapon = this;
                projectile.Initialize(parentScreen);
                projectiles.Add(projectile);
            }

            projectile.Faction = Holder.Faction;
            projectile.Activate();
            projectile.SetPosition(GetMuzzlePosition());
            return projectile;
        }

        void Launch(Projectile projectile)
        {
            // Projectile.Fire records the shot through SetLastFireDetail.
            projectile.Fire(GetMuzzlePosition(), GetAimDirection(), Holder.GetVelocity() * Settings.HolderVelocityFactor);
            StartFireSoundLoop(projectile);
        }

        void StartFireSoundLoop(Projectile projectile)
        {
            // The projectile stops this cue when it dies.
            if (!string.IsNullOrEmpty(Settings.FireSoundLoop))
                projectile.fireSoundCue = parentScreen.ParentGame.Audio.PlayPseudo3D(Settings.FireSoundLoop, true, projectile);
        }

        void PlaySound(string sound)
        {
            if (!string.IsNullOrEmpty(sound))
                parentScreen.ParentGame.Audio.PlayPseudo3D(sound, Holder);
        }
    }
}
