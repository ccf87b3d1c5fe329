/*
 * Weapon enumerations: what a projectile does on impact, projectile kinds, the loadout slots a
 * weapon can fill, and the byte-sized list of every weapon.
 */
using System;

namespace SquareHeroes.Weapons
{
    #region ENUMS
    /// <summary>
    /// Stick keeps the projectile attached, and PassThroughEnemies lets it continue past enemies.
    /// </summary>
    public enum ImpactBehaviour
    {
        Expire,
        Bounce,
        Stick,
        PassThroughEnemies,
    }

    /// <summary>
    /// Values are explicit, so reordering the names does not change the numbers.
    /// </summary>
    public enum ProjectileType : int
    {
        Bullet = 0,
        Explosive = 1,
        Cluster = 2,
        Flame = 3,
    }

    /// <summary>
    /// Byte-backed and numbered from 0, with Melee as the default value.
    /// </summary>
    public enum WeaponSlot : byte
    {
        Melee = 0,
        Light,
        Heavy,
        Explosive,
        Special,
    }//End of Enum

    /// <summary>
    /// Explicit byte values, grouped by blank lines into 0–16 melee weapons, 17–23, 24–30 and 31–34
    /// bag items. New entries need unused numbers so existing ones keep their values.
    /// </summary>
    public enum WeaponType : byte
    {
        MeleeBat = 0,
        MeleeStick = 1,
        MeleeWrench = 2,
        MeleeChicken = 3,
        MeleeHammer = 4,
        MeleeBone = 5,
        MeleeShovel = 6,
        MeleeSai = 7,
        MeleeLollipop = 8,
        MeleeCrowbar = 9,
        MeleeMachete = 10,
        MeleeAxe = 11,
        MeleeFryingPan = 12,
        MeleeCane = 13,
        MeleeSledgeHammer = 14,
        MeleeLightSaberBlue = 15,
        MeleeLightSaberRed = 16,

        Pistol = 17,
        DoubleShot = 18,
        TripleShot = 19,
        Crossbow = 20,
        Shotgun = 21,
        Harpoon = 22,
        Laser = 23,

        FlameThrower = 24,
        RocketLauncher = 25,
        GrenadeLauncher = 26,
        StickyBomb = 27,
        Molotov = 28,
        ProximityMine = 29,
        BombLauncher = 30,

        BagHealth = 31,
        BagAmmo = 32,
        BagMachine = 33,
        BagNuke = 34,

    }//End of Enum
    #endregion

}//End of namespace
