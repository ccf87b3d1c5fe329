/*
 * A special "bag" weapon that acts every frame instead of on firing, with behaviour chosen by its
 * WeaponType. The nuke variant watches for the holder's death: it sets off a large explosion at
 * that spot and starts screen effects, then schedules a fade-out half a second later. The health
 * and ammo variants regenerate the holder, and in team or co-op modes also nearby same-faction
 * players with distance falloff, until a timer set on switching to the weapon runs out. The
 * amounts regenerated are added to the holder's statistics, and the achievement hook runs for
 * local human holders.
 */
using System;
using Gnomic.Entities;
using Gnomic.Inputs;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.PostProcess;
using SquareHeroes.Profile;
namespace SquareHeroes.Weapons
{
    public class BagWeapon : Weapon
    {
        /// <summary>
        /// This timer is reset from SecondsActive on every switch to the weapon. It counts down
        /// only for holders who are not remote network players, so the expiry is decided on the
        /// holder's own machine.
        /// </summary>
        float secondsRemaining;
        /// <summary>
        /// The alive state from the previous update. Comparing it with the current state detects
        /// the moment of death, so the nuke fires once per death and not every frame while dead.
        /// </summary>
        bool wasAlive;
        public BagWeaponSettings Settings;

        /// <summary>
        /// The death position is kept so that NukeFadeout, which runs later, places its ring
        /// distortion where the explosion happened.
        /// </summary>
        Vector2 lastNukePos;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<BagWeaponSettings>(settings);
        }

        public override void SwitchToWeapon()
        {
            base.SwitchToWeapon();
            this.secondsRemaining = Settings.SecondsActive;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // While input is disabled, nothing runs, not even the wasAlive update. A death during
            // that time is then caught on the first update after input returns, if the holder is
            // still dead.
            if (this.Holder.screen.IsPlayerInputDisabled)
                return;

            if (Settings.WeaponType == WeaponType.BagNuke)
            {
                if (!Holder.IsAlive && wasAlive)
                {
                    lastNukePos = this.Holder.Position;

                    Holder.screen.DoExplosion(Holder, Holder, lastNukePos, 
                        3, BagWeaponSettings.NUKE_DAMAGE, 
                        2, 20, this);

                    Holder.screen.PostProcess.ActivateDistortionSprite(lastNukePos, 
                        3, 1, DistortSpriteType.Warp );
                    Holder.screen.PostProcess.BloomLerpTo(BloomSettings.Nuke, 5);

                    // NukeFadeout runs 0.5 seconds later, restoring the default bloom and adding a
                    // ring distortion.
                    Holder.screen.AddPendingCommand(EntityCommand.CreateFromCache(Holder.screen, 0.5f, NukeFadeout));

                }

                wasAlive = Holder.IsAlive;

            }
            else
            {

                if (!Holder.IsAlive)
                    return;

                //Only remove if the hat is for this player.
                if (!Holder.IsRemoteNetworkPlayer)
                {
                    this.secondsRemaining -= dt;
                    // Once the timer drops below zero, the holder is told the weapon expired.
                    // Returning skips this frame's effect and the achievement hook.
                    if (this.secondsRemaining < 0)
                    {
                        Holder.OnFrontArmWeaponExpired();
                        return;
                    }
                }


                // The stat adds the actual change in HP, read before and after, not the requested
                // amount. A capped regen therefore counts only what was gained.
                float previousValue = Holder.CurrentHP;
                ApplyEffect(Holder, Settings.RateOfEffect * dt, 1);
                if (Settings.WeaponType == WeaponType.BagHealth)
                {
                    Holder.HealthRegenerated += Holder.CurrentHP - previousValue;
                }

                // The perk multiplier is built here but used only for teammates. The holder's own
                // effect above always uses proportion 1 with no perk bonus.
                float speedMultiplWithPerks = 1;
                if (Settings.WeaponType == WeaponType.BagHealth)
                {
                    speedMultiplWithPerks += Holder.perks.RegenHealth;
                }
                else if (Settings.WeaponType == WeaponType.BagAmmo)
                {
                    speedMultiplWithPerks += Holder.perks.RegenAmmo;
                }

                //teammates only get effect within a distance from the holder.. OTHERWISE
                //unlimited ability is pretty damn lame
                if (GameStatus.Instance.IsAnyTeamMode || GameStatus.Instance.IsAnyCoopMode)
                {
                    LevelScreen ls = parentScreen as LevelScreen;

                    foreach (Player ap in ls.ActivePlayers)
                    {
                        if (ap != Holder && ap.Faction == Holder.Faction)
                        {
                            float distance = Vector2.Distance(Holder.Position, ap.Position);
                            if (distance <= Settings.Range)
                            {
                                // The falloff is (1 - distance/Range) raised to FalloffOfEffect.
                                // For example, with Range 100, a distance of 50 and
                                // FalloffOfEffect 2, this gives 0.5² = 0.25, while distance 0
                                // gives 1 and distance 100 gives 0.
                                float percent = (float)Math.Pow((1 - (distance / Settings.Range)), Settings.FalloffOfEffect);

                                // The value read before the effect is HP for health bags and ammo
                                // amount otherwise. The difference afterwards goes into the
                                // matching team statistic.
                                previousValue = Settings.WeaponType == WeaponType.BagHealth ? ap.CurrentHP : ap.Ammo.Amount;
                                ApplyEffect(ap, Settings.RateOfEffect * percent * dt * speedMultiplWithPerks, percent * speedMultiplWithPerks);

                                if (Settings.WeaponType == WeaponType.BagHealth)
                                {
                                    Holder.TeamHealthRegenerated += ap.CurrentHP - previousValue;
                                }
                                else if (Settings.WeaponType == WeaponType.BagAmmo)
                                {
                                    Holder.TeamAmmoRegenerated += ap.Ammo.Amount - previousValue;
                                }
                            }
                        }
                    }
                }
            }

            if (Holder.IsLocalHumanPlayer)
            {
                AchievementManager.OnBagWeaponEffectApplied(Holder);
            }
        }

        void NukeFadeout(EntityCommand e)
        {
            // The fade-out is skipped if the level has left the InGame state within the half
            // second.
            if (Holder.screen.LevelController.LevelState == LevelState.InGame)
            {
                Holder.screen.PostProcess.BloomLerpTo(BloomSettings.Default, 0.2f);
                Holder.screen.PostProcess.ActivateDistortionSprite(lastNukePos, 3,
                    2.5f, DistortSpriteType.Ring);
            }
        }

        /// <summary>
        /// Only ammo and health bags have an effect. Any other type, including nuke, does nothing
        /// here.
        /// </summary>
        void ApplyEffect(Player player, float amount, float effectProportion)
        {
            switch (Settings.WeaponType)
            {
                default:
                    return;
                case WeaponType.BagAmmo:
                    player.RegenAmmo(amount, effectProportion);
                    break;
                case WeaponType.BagHealth:
                    player.RegenHealth(amount, effectProportion);
                    break;
            }
        }

    }

}
