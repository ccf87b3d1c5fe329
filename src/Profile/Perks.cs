/*
 * Set of eight fractional modifiers for damage, protection and regeneration, loaded from content
 * where each field may be omitted and then stays 0. Lookups map a damage type to its attack or
 * defence modifier, GetPerkText renders nonzero values as percentage lines, and AddPerks sums
 * another set into this one.
 */
using System;
using Gnomic.Util;
using SquareHeroes.Entities;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Profile
{
	public class Perks
	{
		[ContentSerializer(Optional = true)]
		public float DamageExplosive;
		[ContentSerializer(Optional = true)]
		public float DamageProjectile;
		[ContentSerializer(Optional = true)]
		public float DamageMelee;

		[ContentSerializer(Optional = true)]
		public float ProtectExplosive;
		[ContentSerializer(Optional = true)]
		public float ProtectProjectile;
		[ContentSerializer(Optional = true)]
		public float ProtectMelee;

		[ContentSerializer(Optional = true)]
		public float RegenHealth;
		[ContentSerializer(Optional = true)]
		public float RegenAmmo;

		/// <summary>
		/// Only Projectile, Melee and Explosion have modifiers; any other damage type gets 0.
		/// </summary>
		public float GetAttackModifier ( DamageType dmgType )
		{
			switch ( dmgType )
			{
					case DamageType.Projectile:
							return DamageProjectile;
					case DamageType.Melee:
							return DamageMelee;
					case DamageType.Explosion:
							return DamageExplosive;
			}
			return 0.0f;
		}

		public float GetDefenceModifier ( DamageType dmgType )
		{
			switch ( dmgType )
			{
					case DamageType.Projectile:
							return ProtectProjectile;
					case DamageType.Melee:
							return ProtectMelee;
					case DamageType.Explosion:
							return ProtectExplosive;
			}
			return 0.0f;
		}

		/// <summary>
		/// Writes one line per nonzero field, all positive values first and then all negatives,
		/// each in a fixed field order. Example: DamageMelee 0.25 gives a line of "+", 25 formatted
		/// by P0 as a percentage, then the melee-damage string. A zero field is omitted, and an
		/// all-zero set returns an empty string.
		/// </summary>
		public string GetPerkText ()
		{
			string ret = "";

			if ( DamageMelee > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", DamageMelee < 0 ? "-" : "+", Math.Abs ( DamageMelee ), Resources.Strings.HatPerk_MeleeDamage );
			}
			if ( DamageProjectile > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", DamageProjectile < 0 ? "-" : "+", Math.Abs ( DamageProjectile ), Resources.Strings.HatPerk_ProjectileDamage );
			}
			if ( DamageExplosive > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", DamageExplosive < 0 ? "-" : "+", Math.Abs ( DamageExplosive ), Resources.Strings.HatPerk_ExplosiveDamage );
			}
			if ( ProtectMelee > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", ProtectMelee < 0 ? "-" : "+", Math.Abs ( ProtectMelee ), Resources.Strings.HatPerk_MeleeProtection );
			}
			if ( ProtectProjectile > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", ProtectProjectile < 0 ? "-" : "+", Math.Abs ( ProtectProjectile ), Resources.Strings.HatPerk_ProjectileProtection );
			}
			if ( ProtectExplosive > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", ProtectExplosive < 0 ? "-" : "+", Math.Abs ( ProtectExplosive ), Resources.Strings.HatPerk_ExplosiveProtection );
			}
			if ( RegenAmmo > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", RegenAmmo < 0 ? "-" : "+", Math.Abs ( RegenAmmo ), Resources.Strings.HatPerk_AmmoBagRegen );
			}
			if ( RegenHealth > 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", RegenHealth < 0 ? "-" : "+", Math.Abs ( RegenHealth ), Resources.Strings.HatPerk_HealthBagRegen );
			}

			/* negatives */
			if ( DamageMelee < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", DamageMelee < 0 ? "-" : "+", Math.Abs ( DamageMelee ), Resources.Strings.HatPerk_MeleeDamage );
			}
			if ( DamageProjectile < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", DamageProjectile < 0 ? "-" : "+", Math.Abs ( DamageProjectile ), Resources.Strings.HatPerk_ProjectileDamage );
			}
			if ( DamageExplosive < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", DamageExplosive < 0 ? "-" : "+", Math.Abs ( DamageExplosive ), Resources.Strings.HatPerk_ExplosiveDamage );
			}
			if ( ProtectMelee < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", ProtectMelee < 0 ? "-" : "+", Math.Abs ( ProtectMelee ), Resources.Strings.HatPerk_MeleeProtection );
			}
			if ( ProtectProjectile < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", ProtectProjectile < 0 ? "-" : "+", Math.Abs ( ProtectProjectile ), Resources.Strings.HatPerk_ProjectileProtection );
			}
			if ( ProtectExplosive < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", ProtectExplosive < 0 ? "-" : "+", Math.Abs ( ProtectExplosive ), Resources.Strings.HatPerk_ExplosiveProtection );
			}
			if ( RegenAmmo < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", RegenAmmo < 0 ? "-" : "+", Math.Abs ( RegenAmmo ), Resources.Strings.HatPerk_AmmoBagRegen );
			}
			if ( RegenHealth < 0.0f)
			{
				ret += String.Format ( "{0}{1:P0} {2}\n", RegenHealth < 0 ? "-" : "+", Math.Abs ( RegenHealth ), Resources.Strings.HatPerk_HealthBagRegen );
			}

			return ret;
		}

		/// <summary>
		/// Adds the fields one by one, so opposite values cancel: 0.1 plus -0.05 leaves 0.05.
		/// </summary>
		internal void AddPerks ( Perks perks )
		{
			DamageExplosive += perks.DamageExplosive;
			DamageProjectile += perks.DamageProjectile;
			DamageMelee += perks.DamageMelee;

			ProtectExplosive += perks.ProtectExplosive;
			ProtectProjectile += perks.ProtectProjectile;
			ProtectMelee += perks.ProtectMelee;

			RegenHealth += perks.RegenHealth;
			RegenAmmo += perks.RegenAmmo;
		}
	}
}
