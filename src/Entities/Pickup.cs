/*
 * Defines collectable pickups and what collecting each kind does. Settings give the type, a
 * lifetime and a minimum time before collection. Initialize hooks the physics collision callback,
 * gives loot its own collision group and registers the pickup in network games. When an alive
 * player touches an active pickup after the minimum time, the pickup deactivates and OnCollected
 * applies the effect: an ammo or health refill, respawning a dead player from their skull, or loot
 * worth the value from GetPickupValue. Activation records the time and hands the lifetime to
 * Deactivate.
 */
namespace SquareHeroes.Entities
{
    using AI.Path;
    using FarseerPhysics.Dynamics;
    using FarseerPhysics.Dynamics.Contacts;
    using Gnomic;
    using Gnomic.Entities;
    using Gnomic.Util;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;

    public class PickupSettings : SquareHeroesEntitySettings
    {
        public PickupType PickupType;
        [ContentSerializer(Optional = true)]
        public float Life = 20f;
        [ContentSerializer(Optional = true)]
        public float MinAliveTime = 0.5f;

        public PickupSettings()
        {
            EntityClass = "SquareHeroes.Entities.Pickup, SquareHeroesTypes";
            CollisionCategories = CollisionCategory.Pickup;
            CollidesWith = CollisionCategory.Terrain | CollisionCategory.Player;
        }
    }

    public class Pickup : SquareHeroesEntity
    {
        public PickupSettings Settings;
        /// <summary>
        /// The player this skull belongs to; it is read only for PlayerSkull pickups and must be
        /// set for them.
        /// </summary>
        public Player PlayerSoul;
        public bool InField = false;

        private const int COIN_VALUE = 1;
        private const int JEWEL_RED_VALUE = 1;
        private const int JEWEL_BLUE_VALUE = 2;
        private const int JEWEL_PURPLE_VALUE = 5;
        private double activateTime;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<PickupSettings>(settings);
        }

        public PickupType PickupType
        {
            get
            {
                return Settings.PickupType;
            }
        }

        public bool IsLoot
        {
            get
            {
                return (Settings.PickupType == PickupType.Coin || Settings.PickupType == PickupType.JewelPurple ||
                        Settings.PickupType == PickupType.JewelRed || Settings.PickupType == PickupType.JewelBlue);
            }
        }

        static public int GetPickupValue(PickupType type)
        {
            switch (type)
            {
                case PickupType.Coin:
                    return COIN_VALUE;
                case PickupType.JewelRed:
                    return JEWEL_RED_VALUE;
                case PickupType.JewelBlue:
                    return JEWEL_BLUE_VALUE;
                case PickupType.JewelPurple:
                    return JEWEL_PURPLE_VALUE;
            }
            // Non-loot types are worth nothing.
            return 0;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            body.OnCollision += body_OnCollision;

            // give each pickup its own collision group so two players don't pick up same loot simultaenously
            if (IsLoot)
            {
                // Example: the pickup with Id 7 gets group 507. In Farseer, bodies in different
                // positive groups fall back to category checks, so loot still meets players and
                // terrain.
                body.CollisionGroup = (short) (500 + Id);
            }

            // Network game
            if (GameStatus.Instance.IsNetworkGame)
            {
                // The returned id is stored as this pickup's network id.
                NetworkId = NetworkLevelManager.AddPickup(this);
            }
        }

        private bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            if (!IsActivated)
            {
                return false;
            }
            // Only fixtureB's body is checked for a Player.
            Player player = fixtureB.Body.UserData as Player;
            if (player != null)
            {
                // don't pick up if dead
                if (!player.IsAlive)
                {
                    return false;
                }

                // dead player can't pick up another dead player's bones
                if (PickupType == PickupType.PlayerSkull && player.Faction != Faction.None &&
                    player.Faction != PlayerSoul.Faction)
                {
                    return false;
                }

                // make sure this thing is alive for minimum time period so two players don't collect same loot simultaenously (which seems to be possible even with seperate collision groups since race condition on OnCollided)
                if (parentScreen.TotalTime - activateTime > Settings.MinAliveTime)
                {
                    // Deactivating first means the IsActivated check rejects further contacts once
                    // the pickup is inactive.
                    Deactivate();
                    OnCollected(player);
                }
                // Returning false tells Farseer to ignore the contact, so players pass through
                // pickups; returning true for anything else keeps that contact physical, for
                // example with terrain.
                return false;
            }
            return true;
        }

        protected virtual void OnCollected(Player player)
        {
            switch (Settings.PickupType)
            {
                case PickupType.Ammo:
                    player.FillAmmo(1f);
                    break;
                case PickupType.Health:
                    player.FillHealth(1f);
                    break;
                case PickupType.PlayerSkull:
                    // Respawns the skull's owner only if that player is not already active and is
                    // controlled locally.
                    if (!PlayerSoul.IsActivated && !PlayerSoul.IsRemoteNetworkPlayer)
                    {
                        screen.LevelController.StartSpawningPlayer(PlayerSoul,
                                                                   screen.LevelController.GetSpawnPos(PlayerSoul));
                    }
                    break;
                case PickupType.Coin:
                case PickupType.JewelRed:
                case PickupType.JewelBlue:
                case PickupType.JewelPurple:
                    // Example: a JewelPurple adds 5 and a Coin adds 1.
                    player.CollectLoot(GetPickupValue(Settings.PickupType), Settings.PickupType);
                    break;
                default:
                    break;
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Stored so the collision handler can measure how long the pickup has been active.
            activateTime = parentScreen.TotalTime;

            if (Settings.Life > 0)
            {
                Deactivate(Settings.Life);
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            InField = false;
        }
    }
}
