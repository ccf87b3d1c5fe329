/*
 * The base weapon entity, which holds its settings and the player holding it. It tracks a fire
 * cooldown that keeps running while the weapon is switched away. Fire starts the cooldown, spends
 * ammo and plays the holder's attack animation; the extra overloads just call it unless a subclass
 * overrides them. A static table maps each weapon type to an inventory slot.
 */
using System;
using System.Linq;
using Gnomic;
using Gnomic.Graphics;

using Gnomic.Graphics.Sprites;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Gnomic.Diagnostics;
using Gnomic.Entities;
using Gnomic.Graphics.Primitives;

using Gnomic.Anim;
using SquareHeroes;
using SquareHeroes.Profile;
using Gnomic.Inputs;

using Microsoft.Xna.Framework.Input;
using SquareHeroes.Resources;

using SquareHeroes.Entities;


namespace SquareHeroes.Weapons
{
    public class Weapon : Entity
    {
        public WeaponSettings Settings;

        /// <summary>
        /// The TotalTime at which the weapon was last switched away from. SwitchToWeapon uses it to
        /// take the time away off the cooldown.
        /// </summary>
        double switchAwayTime;
        protected float attackCooldown;

        public Player Holder;

        ClipAnim AttackAnim;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<WeaponSettings>(settings);
        }
        public int LootCost { get { return this.Settings.LootCost; } }
        public string WeaponAnim { get { return this.Settings.WeaponAnim; } }
        public bool IsMelee { get { return this.Settings.WeaponSlot == WeaponSlot.Melee; } }
        public int AmmoCost { get { return this.Settings.AmmoCost; } }

        /// <summary>
        /// A cooldown at or below zero means the weapon can fire. Update may leave it slightly
        /// negative.
        /// </summary>
        public virtual bool CanFire { get { return attackCooldown <= 0; } }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            if (!string.IsNullOrEmpty(Settings.AttackAnim))
            {
                // This needs Holder to be set before Initialize, because the animation is looked
                // up in the holder's clip animation set. A missing name would fail here.
                AttackAnim = this.Holder.ClipInstance.Clip.AnimSet[Settings.AttackAnim];
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (this.attackCooldown > 0)
            {
                this.attackCooldown -= dt;
            }
        }

        
        public virtual void Fire()
        {
            // Fire doesn't check CanFire or the remaining ammo itself. It just starts the cooldown
            // and subtracts AmmoCost.
            this.attackCooldown = Settings.FireDelay;
            Holder.Ammo.Amount -= Settings.AmmoCost;
            if (AttackAnim != null)
            {
                Holder.ClipInstance.Play(AttackAnim);
            }
        }

        public virtual void Fire(float tempVelocityMultiplier, float secondsBehind)
        {
            this.Fire();
        }

        public virtual void Fire(float tempVelocityMultiplier, float secondsBehind, Vector2 muzzlePos, Vector2 playerV)
        {
            this.Fire();
        }

        public virtual void SwitchToWeapon()
        {
            // The cooldown keeps running while the weapon is stowed. For example, a cooldown of
            // 1.5 that is stowed at 10.0 and drawn at 11.0 becomes 0.5. Being away for 2 seconds
            // clamps it to 0.
            double timeAway = this.parentScreen.TotalTime - switchAwayTime;
            attackCooldown = Math.Max(0, attackCooldown - (float)timeAway);
        }

        public virtual void SwitchFromWeapon()
        {
            switchAwayTime = parentScreen.TotalTime;
        }

        public static WeaponSlot GetWeaponSlotFromType(WeaponType type)
        {
            // Any type not listed here, including unknown values, lands in the Melee slot.
            switch (type)
            {
                case WeaponType.BagHealth:
                case WeaponType.BagAmmo:
                case WeaponType.BagMachine:
                case WeaponType.BagNuke:
                    return WeaponSlot.Special;

                case WeaponType.RocketLauncher:
                case WeaponType.GrenadeLauncher:
                case WeaponType.StickyBomb:
                case WeaponType.Molotov:
                case WeaponType.ProximityMine:
                case WeaponType.BombLauncher:
                    return WeaponSlot.Explosive;

                case WeaponType.Shotgun:
                case WeaponType.Harpoon:
                case WeaponType.Laser:
                case WeaponType.FlameThrower:
                    return WeaponSlot.Heavy;

                case WeaponType.Pistol:
                case WeaponType.DoubleShot:
                case WeaponType.TripleShot:
                case WeaponType.Crossbow:
                    return WeaponSlot.Light;
            }

            return WeaponSlot.Melee;
        }
        
    }

}
