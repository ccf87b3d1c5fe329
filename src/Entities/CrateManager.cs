/*
 * Pools crate entities loaded from settings and spawns them at CrateSpawn level markers on a
 * timer. Initialize creates each crate, hooks its deactivation back into the pool and, in network
 * games, registers it for networking. OnPostInitialise gathers the spawn markers. On the host or
 * offline, Update picks a free marker when the timer fires, queues the spawn 0.4 seconds later
 * through DelayedActions and broadcasts it. Other machines reach the same path through
 * SpawnCrateIn. The pending marker and pickup are shared fields read by ActuallySpawnCrate.
 * GetCurrentStatus and ApplyStatus snapshot live crates and rebuild them along with the spawn
 * counter.
 */
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Util;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
    public class CrateManager : Entity
    {
        /* Optional Fields */
        public CrateManagerSettings Settings;

        /* Read-Only Fields */
        readonly CacheQueue<Crate> cratePool = new CacheQueue<Crate>();
        /// <summary>
        /// Holds every crate created in Initialize, active or not. cratePool holds only the
        /// inactive ones that are ready for reuse.
        /// </summary>
        readonly List<Crate> crates = new List<Crate>();
        /// <summary>
        /// Queued spawns only run when Update ticks this list.
        /// </summary>
        readonly DelayedActions delayedSpawnCrateActions = new DelayedActions();

        public List<Crate> Crates
        {
            get { return crates; }
        }

        /// <summary>
        /// True on the host or in an offline game. Other clients never start spawns themselves and
        /// rely on SpawnCrateIn being called for them.
        /// </summary>
        public bool IsCrateSpawnAuthority
        {
            get { return Network.IsHost || !GameStatus.Instance.IsNetworkGame;  }
        }

        /* Private Fields */
        SimpleTimer crateTimer;
        /// <summary>
        /// The pending spawn's marker index, also remembered as the last used marker.
        /// IsSpawnPosValid rejects it so the same marker is not chosen twice in a row.
        /// </summary>
        int crateSpawnPosId;
        int cratePickupId;

        internal List<LevelMarker> crateSpawnMarkers;

        /// <summary>
        /// Byte counter that wraps from 255 back to 0. It is incremented before each crate takes
        /// it, so the first spawn gets 1.
        /// </summary>
        byte crateSpawnId;
        LevelScreen levelScreen;

        /* Methods */

        #region Settings

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<CrateManagerSettings>(settings);
        }
        #endregion

        #region ScreenRefs

        /// <summary>
        /// Each crate is initialised and placed in the pool at once, so all of them are spawnable
        /// from the start. In network games they get network ids in the order of
        /// Settings.CrateSpawnTimeFirst's sibling list CrateSettingsFiles.
        /// </summary>
        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            levelScreen = (LevelScreen)parentScreen;

            foreach (string crateSettingsFile in Settings.CrateSettingsFiles)
            {
                CrateSettings settings = parentScreen.ParentGame.Content.Load<CrateSettings>(crateSettingsFile);

                Crate crate = (Crate)settings.CreateEntity();
                crate.Initialize(parentScreen);
                crate.Deactivated += OnCrateDeactivated;

                crates.Add(crate);
                cratePool.Insert(crate);

                if(GameStatus.Instance.IsNetworkGame)
                {
                    crate.NetworkId = NetworkLevelManager.AddCrate(crate);
                }
            }

            // The first spawn waits CrateSpawnTimeFirst. Update switches the interval to
            // CrateSpawnTimeGap after the first successful spawn.
            crateTimer = new SimpleTimer(Settings.CrateSpawnTimeFirst);
        }

        /// <summary>
        /// Markers are gathered here, after initialisation. Spawning indexes crateSpawnMarkers and
        /// needs this list to be set.
        /// </summary>
        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            crateSpawnMarkers = (parentScreen as LevelScreen).GetLevelMarkersOfType(LevelMarkerType.CrateSpawn);
        }
        #endregion

        /// <summary>
        /// Returning a deactivated crate to the pool is what lets the fixed set of crates be
        /// reused.
        /// </summary>
        void OnCrateDeactivated(Entity obj)
        {
            cratePool.Insert((Crate)obj);
        }

        #region Crate Spawning

        /// <summary>
        /// Scans the markers circularly from a random start. Example: with 5 markers and a start of
        /// 3, it tests 3, 4, 0, 1, 2. When spawnHealth is set, only markers whose data is "Health"
        /// qualify. With no markers, or none valid, it returns false and -1. Update always passes
        /// false.
        /// </summary>
        bool GetNextValidSpawnPosId(bool spawnHealth, out int spawnPosId)
        {
            if(crateSpawnMarkers.Count > 0)
            {
                int randomStart = Rand.Next(crateSpawnMarkers.Count);
                for(int i=0; i<crateSpawnMarkers.Count; i++)
                {
                    int testId = (randomStart + i) % crateSpawnMarkers.Count;

                    //health crates only spawn at health markers
                    if(spawnHealth && crateSpawnMarkers[testId].Settings.Data != "Health")
                    {
                        continue;
                    }

                    if(IsSpawnPosValid(testId))
                    {
                        spawnPosId = testId;
                        return true;
                    }
                }
            }

            spawnPosId = -1;
            return false;
        }

        /// <summary>
        /// A marker is invalid if it was the last one used or an active crate still sits on it.
        /// </summary>
        bool IsSpawnPosValid(int testPosId)
        {
            if(testPosId == crateSpawnPosId) return false;

            foreach(Crate crate in crates)
            {
                if(crate.IsActivated && crate.SpawnPosId == testPosId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the pending fields set by SpawnCrateIn or ApplyStatus. If the pool is empty, Fetch
        /// gives null and nothing spawns. The marker's data decides the crate's animation.
        /// </summary>
        void ActuallySpawnCrate()
        {
            Crate crate = cratePool.Fetch();
            if(crate != null)
            {
                crateSpawnId++;
                crate.SpawnId = crateSpawnId;
                crate.PickupId = cratePickupId;
                crate.SpawnPosId = crateSpawnPosId;
                crate.DefaultAnim = GetCrateAnimForSpawnMarker(crateSpawnMarkers[crateSpawnPosId]);
                crate.SetPosition(crateSpawnMarkers[crateSpawnPosId].Settings.Position);
                crate.Activate();
            }
        }

        /// <summary>
        /// Only one pending marker and pickup are stored, so a queued spawn uses whatever values
        /// were set last when its delay elapses.
        /// </summary>
        public void SpawnCrateIn(int spawnPosId, int pickupId, float seconds)
        {
            delayedSpawnCrateActions.AddAction(ActuallySpawnCrate, seconds);

            crateSpawnPosId = spawnPosId;
            cratePickupId = pickupId;
        }

        /// <summary>
        /// HasAnyCratesSpawned is true only in game with at least one active, living crate. The
        /// three arrays are parallel, one entry per such crate, and the pickup and marker ids are
        /// narrowed to bytes.
        /// </summary>
        public CrateManagerStatus GetCurrentStatus()
        {
            CrateManagerStatus status = new CrateManagerStatus();
            status.HasAnyCratesSpawned = levelScreen.LevelController.LevelState == LevelState.InGame;
            if(status.HasAnyCratesSpawned)
            {
                //get the list of spawned crates
                List<Crate> spawnedCrates = new List<Crate>();
                foreach(Crate crate in crates)
                {
                    if(crate.IsActivated && crate.IsAlive)
                    {
                        spawnedCrates.Add(crate);
                    }
                }

                if(spawnedCrates.Count == 0)
                {
                    status.HasAnyCratesSpawned = false;
                }
                else
                {
                    status.CurrentSpawnId = crateSpawnId;
                    status.CratesSpawnIds = new byte[spawnedCrates.Count];
                    status.CratesPositions = new byte[spawnedCrates.Count];
                    status.CratesPickUpIds = new byte[spawnedCrates.Count];
                    for(int i=0; i<spawnedCrates.Count; i++)
                    {
                        Crate crate = spawnedCrates[i];
                        status.CratesSpawnIds[i] = crate.SpawnId;
                        status.CratesPickUpIds[i] = (byte)crate.PickupId;
                        status.CratesPositions[i] = (byte)crate.SpawnPosId;
                    }
                }
            }
            return status;
        }

        public void ApplyStatus(CrateManagerStatus status)
        {
            if(status.HasAnyCratesSpawned)
            {
                for(int i=0; i<status.CratesSpawnIds.Length; i++)
                {
                    // Stored one lower because ActuallySpawnCrate increments before assigning.
                    // Example: snapshot id 7 becomes 6, and the crate gets 7. A snapshot id of 0
                    // wraps to 255, and the increment brings it back to 0.
                    crateSpawnId = (byte)(status.CratesSpawnIds[i]-1);
                    crateSpawnPosId = status.CratesPositions[i];
                    cratePickupId = status.CratesPickUpIds[i];
                    ActuallySpawnCrate();
                }
            }

            // Restores the counter afterwards so new spawns continue from the snapshot's value,
            // not from the last replayed crate.
            crateSpawnId = status.CurrentSpawnId;
        }

        #endregion

        #region Update

        public override void Update(float dt)
        {
            base.Update(dt);

            // Ticked before the authority check, so queued spawns also run on machines that are
            // not the authority.
            delayedSpawnCrateActions.Update(dt);

            //only actually add crate if crate spawn authority
            if(!IsCrateSpawnAuthority) return;

            //only bother doing this whilst in-game
            if(levelScreen.LevelController.LevelState != LevelState.InGame) return;

            crateTimer.Update(dt);
            if (crateTimer.Ready)
            {
                int posId;
                bool found = GetNextValidSpawnPosId(false, out posId);
                if(found)
                {
                    // The pickup is chosen once here and sent with the marker, so every machine
                    // spawns the same pickup type.
                    int pickupId = GetPickupForSpawnMarker(crateSpawnMarkers[posId]);
                    SpawnCrateIn(posId, pickupId, 0.4f);

                    if(GameStatus.Instance.IsNetworkGame)
                    {
                        Network.SendSpawnCrate((byte)posId, (byte)pickupId);
                    }

                    // The interval change and the reset happen only when a marker was found.
                    crateTimer.Interval = Settings.CrateSpawnTimeGap;
                    crateTimer.Reset();
                }
            }
        }

        /// <summary>
        /// For "Random" markers, a coin, ammo or health pickup is chosen with equal odds. Unknown
        /// marker data falls back to ammo.
        /// </summary>
        int GetPickupForSpawnMarker(LevelMarker levelMarker)
        {
            string data = levelMarker.Settings.Data;
            if (data == "Random")
            {
                int rng = Rand.Next(3);
                if (rng == 0) return (int)PickupType.Coin;
                if (rng == 1) return (int)PickupType.Ammo;
                return (int)PickupType.Health;
            }
            else if (data == "Ammo")
            {
                return (int)PickupType.Ammo;
            }
            else if (data == "Health")
            {
                return (int)PickupType.Health;
            }
            else
                return (int)PickupType.Ammo;
        }

        /// <summary>
        /// Random and unknown marker data both use the plain crate animation, so a random crate's
        /// look does not reveal its pickup.
        /// </summary>
        string GetCrateAnimForSpawnMarker(LevelMarker levelMarker)
        {
            string data = levelMarker.Settings.Data;
            if(data == "Random")
            {
                return "crate";
            }
            else if (data == "Ammo")
            {
                return "crateAmmo";
            }
            else if (data == "Health")
            {
                return "crateHealth";
            }
            else
                return "crate";
        }
        #endregion

    }/* End of class */
}/* End of namespace */
