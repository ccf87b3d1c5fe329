using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SquareHeroes.Hud;
using SquareHeroes.Utils;
using Gnomic;
using Gnomic.Core;
using Gnomic.Graphics;
using Gnomic.Debugging;
using Gnomic.Meshes;
using Gnomic.Entities;
using Gnomic.Sprites;
using Gnomic.Physics;
using Gnomic.Inputs;
using Gnomic.Events;
using Gnomic.Util;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.PostProcess;
using FarseerPhysics.Dynamics;

namespace SquareHeroes
{
    public class LevelScreen : GameScreen
    {
        private const float POST_GAME_ZOOM = 30f;
        private Vector2 AveragePlayerPos;
        private bool isZoomedOut;
        private double lastZoomOutChangeTime;

        public Vector2 ScreenBoundsMin;
        public Vector2 ScreenBoundsMax;

        private string levelContentPath;

        // Camera.
        private Camera3D camera;
        private List<Player> followPlayers = new List<Player>(4);
        
        private List<VisiblePoint> visiblePoints = new List<VisiblePoint>(4);

        // Entity groups.
        public List<Player> AllPlayers = new List<Player>();
        public List<Player> ActivePlayers = new List<Player>();
        public List<Enemy> Enemies = new List<Enemy>();

        private CacheQueue<Explosion> explosions = new CacheQueue<Explosion>();

        // Referenced by game.
        private SquareHeroesGame game;

        public string levelContentBase = @"Content\";

        public PostProcessManager PostProcess;
        public FloatingTextManager TextManager;
        public Action<Player> PlayerSpawned;
        public bool IsLevelPaused;
        public bool IsCameraControllerDisabled;
        
        private CrateManager crateManager;
        public CrateManager CrateManager
        {
            get { return crateManager; }
        }

        internal Dictionary<ushort, Faction> pendingPlayerTeams = new Dictionary<ushort, Faction>();
        internal Dictionary<Player, int> playerTeamChangeCount = new Dictionary<Player, int>();

        public LevelScreen(string levelFilePath, bool isNetworkGame = false) : base()
        {
            levelFilePath = FileUtils.GetCurrentPlatformPath(levelFilePath);
            levelContentPath = Path.GetDirectoryName(levelFilePath);
            ObjectSettingsFile = levelFilePath;
            if (isNetworkGame) {
                IsNetworkEnabled = true;
                NetworkLevelManager.Reset();
            }
            // Controller logic.
            SetupAddRemoveCallbacks();
        }

        private void DetectPlayerDropInRespawn() {
            if (Input.ButtonJustDownMapped(Buttons.A) || Input.ButtonJustDownMapped(Buttons.LeftStick)) {
                if (SquareHeroesGame.Instance.IsPaused) {
                    return;
                }
                if (LevelController.LevelState != LevelState.InGame) {
                    return;
                }
                if (LevelController.ActiveLoadoutScreenCount > 0) {
                    return;
                }
                Player inputPlayer = null;
                for (int i = 0; i < AllPlayers.Count; i++) {
                    if (AllPlayers[i].IsLocalHumanPlayer) {
                        if (Input.LastNormalisedInputDevice == AllPlayers[i].PlayerInstanceSettings.InputDevice) {
                            inputPlayer = AllPlayers[i];
                        }
                    }
                }
                if (inputPlayer != null) {
                    if (inputPlayer.CanManualRespawnNow) {
                        LevelController.RespawnPlayer(inputPlayer);
                    }
                }
            }
        }

        private void SetupAddRemoveCallbacks() {
            EntityAddedCallbacks.Add(typeof(Enemy), delegate(Entity e) {
                Enemies.Add((Enemy)e);
            });
            EntityAddedCallbacks.Add(typeof(EnemyShip), delegate(Entity e) {
                Enemies.Add((Enemy)e);
            });
            EntityRemovedCallbacks.Add(typeof(Enemy), delegate(Entity e) {
                Enemies.Remove((Enemy)e);
            });
            EntityRemovedCallbacks.Add(typeof(EnemyShip), delegate(Entity e) {
                Enemies.Remove((Enemy)e);
            });
            EntityAddedCallbacks.Add(typeof(Player), delegate(Entity e) {
                ActivePlayers.Add((Player)e);
            });
            EntityRemovedCallbacks.Add(typeof(Player), delegate(Entity e) {
                ActivePlayers.Remove((Player)e);
            });
        }

        private void PreDrawGroupHandler(int groupId) {
            GraphicsDevice g = parentGame.GraphicsDevice;
            switch (groupId) {
                case (int)DrawGroup.Background:
                    // Render it with the alpha transparency.
                    g.RasterizerState = RasterizerState.CullCounterClockwise;
                    g.BlendState = BlendState.NonPremultiplied;
                    g.DepthStencilState = DepthStencilState.DepthRead;
                    break;
                case (int)DrawGroup.Effects:
                    g.RasterizerState = RasterizerState.CullCounterClockwise;
                    g.BlendState = BlendState.Additive;
                    g.DepthStencilState = DepthStencilState.DepthRead;
                    break;
                case (int)DrawGroup.Foreground:
                    g.RasterizerState = RasterizerState.CullCounterClockwise;
                    g.BlendState = BlendState.NonPremultiplied;
                    g.DepthStencilState = DepthStencilState.DepthRead;
                    break;
            }
        }

        private void DoExplosionToEntity(SquareHeroesEntity source, SquareHeroesEntity aggressor, SquareHeroesEntity target, Vector2 position, float maxDamage, float damageFalloff, float distanceCutoff, Entity implement) {
            if (!target.IsActivated || !target.IsAlive) {
                return;
            }
            
            float distSq = Vector2.DistanceSquared(target.Position, position);
            
            if (distSq < distanceCutoff * distanceCutoff) {
                Vector2 opos = target.Position;
                if (!Physics.RayTerrainCollide(ref position, ref opos, Category.Cat1)) {
                    float dist = (float)Math.Sqrt(distSq);
                    float damage = maxDamage;
                    float damRatio = 1.0f;
                    if (dist > 1.5f) {
                        damRatio = 1.0f - (dist - 1.5f) / (distanceCutoff - 1.5f);
                        damRatio = (float)Math.Pow(damRatio, damageFalloff);
                        damage *= damRatio;
                    }
                    target.DoHit(damage, DamageType.Explosion, position, source, aggressor, implement);
                }
            }
        }

        private void OnExplosionDeactivated(Entity obj) {
            explosions.Insert((Explosion)obj);
        }
        
        public void AddVisiblePoint(Vector2 pos, double removeTime) {
            visiblePoints.Add(new VisiblePoint { Position = pos, RemoveTime = removeTime });
        }

        public void ControlCamera(float dt)
        {
            int numOutside = 0;
            int numVis = 0;
            // Always show a 20 x 20 unit square around the player for infantry.
            float camSquareRadius = 10f;
            // The player camera constraint square is determined by the typical view of the maximal camera position.
            Camera3D c = Camera3D;
            float maxCamXYRad = LevelController.Settings.ScreenDepthMax * (float)Math.Tan(c.FieldOfView * 0.5f);
            Vector2 boundsMin = Vector2.One * float.PositiveInfinity;
            Vector2 boundsMax = Vector2.One * float.NegativeInfinity;
            followPlayers.Clear();
            if (LevelController.IsPostGame) {
                foreach (Player p in AllPlayers) {
                    if (p.IsWinner) {
                        followPlayers.Add(p);
                        break;
                    }
                }
            } else if (GameStatus.Instance.IsAnyCoopMode) {
                foreach (Player p in ActivePlayers) {
                    if (!p.IsBot && p.IsReady && !p.IsAFK) {
                        followPlayers.Add(p);
                    }
                }
                if (followPlayers.Count == 0) {
                    // If there's no followPlayers, then just follow the active, non-king players that are ready.
                    foreach (Player p in ActivePlayers) {
                        if (!p.IsAlienKing && p.IsReady && !p.IsAFK) {
                            followPlayers.Add(p);
                        }
                    }
                }
            } else {
                foreach (Player p in AllPlayers) {
                    if (p.IsLocalHumanPlayer && p.IsReady && !p.IsAFK) {
                        // Only human player input should dictate where the camera is.
                        if (p.IsAlive || p.HasLivesLeft) {
                            followPlayers.Add(p);
                        }
                    }
                }
                if (followPlayers.Count == 0) {
                    // If there's no followPlayers, then just follow active, ready players.
                    foreach (Player p in ActivePlayers) {
                        if (p.IsReady && p.IsAlive) {
                            followPlayers.Add(p);
                        }
                    }
                }
            }
            {
                Vector2 pos;
                if (followPlayers.Count == 1) {
                    pos = followPlayers[0].Position;
                    AveragePlayerPos = pos;
                    boundsMin.X = pos.X - camSquareRadius;
                    boundsMin.Y = pos.Y - camSquareRadius;
                    boundsMax.X = pos.X + camSquareRadius;
                    boundsMax.Y = pos.Y + camSquareRadius;
                } else if (followPlayers.Count > 0) {
                    AveragePlayerPos = Vector2.Zero;
                    foreach (Player p in followPlayers) {
                        pos = p.Position;
                        AveragePlayerPos += pos;
                        boundsMin.X = Math.Min(boundsMin.X, pos.X - camSquareRadius);
                        boundsMin.Y = Math.Min(boundsMin.Y, pos.Y - camSquareRadius);
                        boundsMax.X = Math.Max(boundsMax.X, pos.X + camSquareRadius);
                        boundsMax.Y = Math.Max(boundsMax.Y, pos.Y + camSquareRadius);
                    }
                    AveragePlayerPos /= (float)followPlayers.Count;
                }
                for (int i = 0; i < visiblePoints.Count; i++) {
                    Vector2 vis = visiblePoints[i].Position;
                    if (Vector2.Distance(AveragePlayerPos, vis) > maxCamXYRad) {
                        continue;
                    }
                    ++numVis;
                    boundsMin.X = Math.Min(boundsMin.X, vis.X - camSquareRadius);
                    boundsMin.Y = Math.Min(boundsMin.Y, vis.Y - camSquareRadius);
                    boundsMax.X = Math.Max(boundsMax.X, vis.X + camSquareRadius);
                    boundsMax.Y = Math.Max(boundsMax.Y, vis.Y + camSquareRadius);
                }
                
                // Camera follows a solo player pretty closely.
                if (followPlayers.Count == 1 && numOutside == 0 && numVis == 0) {
                    Camera3D.TargetPos = new Vector3(AveragePlayerPos, LevelController.IsPostGame ? POST_GAME_ZOOM : LevelController.Settings.ScreenDepthMin);
                }
                // Camera zooms out to encapsulate all players.
                else if (followPlayers.Count > 0 || numOutside > 0 || numVis > 0) {
                    Vector2 diff = boundsMax - boundsMin;
                    Vector2 hsize = diff * 0.5f;
                    Vector2 target = boundsMin + hsize;
                    float tan = 0.5f * LevelController.Settings.ScreenDepthMax * (float)Math.Tan(c.FieldOfView * 0.5f);
                    Vector2 max = new Vector2(tan * c.AspectRatio, tan);
                    ScreenBoundsMin = target - max;
                    ScreenBoundsMax = target + max;

                    // Constrain players to current screen bounds, if required.
                    if (GameStatus.Instance.IsAnyTeamMode) {
                        foreach (Player player in followPlayers) {
                            player.RestrictToRegion(ScreenBoundsMin, ScreenBoundsMax);
                        }
                    }

                    float zoom = LevelController.Settings.ScreenDepthMin;
                    if (LevelController.IsPostGame && followPlayers.Count > 0) {
                        zoom = POST_GAME_ZOOM;
                    } else {
                        float yToScreenDepth = diff.Y / (float)Math.Tan(c.FieldOfView * 0.5f);
                        float xToScreenDepth = diff.X / (float)Math.Tan(c.FieldOfView * 0.5f * c.AspectRatio);
                        zoom = Math.Min(
                            Math.Max(Math.Max(yToScreenDepth, xToScreenDepth), LevelController.Settings.ScreenDepthMin),
                            LevelController.Settings.ScreenDepthMax);
                    }
                    
                    bool doZoomOut = (numOutside > 0 || numVis > 0) && zoom > LevelController.Settings.ScreenDepthMin;
                    if (doZoomOut != isZoomedOut && TotalTime - lastZoomOutChangeTime > 2.0) {
                        isZoomedOut = doZoomOut;
                        lastZoomOutChangeTime = TotalTime;
                        if (!doZoomOut) {
                            zoom = LevelController.Settings.ScreenDepthMin;
                        }
                    }
                    
                    c.TargetPos = new Vector3(target, zoom);

                }
                RemoveExpiredVisiblePoints();
            }
        }
        
        private void RemoveExpiredVisiblePoints() {
            for (int i = visiblePoints.Count - 1; i >= 0; --i) {
                if (totalTime > visiblePoints[i].RemoveTime) {
                    visiblePoints.RemoveAt(i);
                }
            }
        }
        
        private bool isPlayerInputDisabled;
        public bool IsPlayerInputDisabled {
            get { return isPlayerInputDisabled; }
            set { 
                if (value != isPlayerInputDisabled) {
                    isPlayerInputDisabled = value;
                    foreach (Player p in ActivePlayers) {
                        p.OnPlayerInputDisabledChanged(value);
                    }
                }
                if (!value && IsHumanPlayerInputDisabled) {
                    IsHumanPlayerInputDisabled = false;
                }
            }
        }
        private bool isHumanPlayerInputDisabled;
        public bool IsHumanPlayerInputDisabled {
            get { return isHumanPlayerInputDisabled || isPlayerInputDisabled; }
            set { 
                if (value != isHumanPlayerInputDisabled) {
                    isHumanPlayerInputDisabled = value;
                    foreach (Player p in ActivePlayers) {
                        if (!p.IsBot) {
                            p.OnPlayerInputDisabledChanged(value);
                        }
                    }
                }
            }
        }
        
        public bool IsNetworkEnabled { get; private set; }
        
        public LevelController LevelController { get; private set; }
        internal LevelStatus levelStatus;
        
        [Conditional("TWEAK_KEYS")]
        private void HandleTweakKeys() {
            if (Input.KeyJustDown(Keys.Scroll)) {
                ConsoleScreen c = parentGame.GetScreen<ConsoleScreen>();
                if (c != null) {
                    c.DrawEnabled = !c.DrawEnabled;
                    InGameLeaderboard l = parentGame.GetScreen<InGameLeaderboard>();
                    l.DrawEnabled = c.DrawEnabled;
                }
            }
            if (Input.KeyJustDown(Keys.Home)) {
                draw2DEnabled = !draw2DEnabled;
            }
            if (Input.KeyJustDown(Keys.End)) {
                IsCameraControllerDisabled = !IsCameraControllerDisabled;
            }
            if (Input.KeyJustDown(Keys.F1)) {
                EnablePhysicsDebug3D = !EnablePhysicsDebug3D;
            }

            if (Input.KeyJustDown(Keys.F7) && ActivePlayers.Count > 0) {
                Vector2 pos = new Vector2(ActivePlayers[0].Position.X, ActivePlayers[0].Position.Y - 3);
                LevelController.SpawnPickup(PickupType.Coin, pos);
                if (Input.KeyDown(Keys.LeftShift) || Input.KeyDown(Keys.RightShift)) {
                    for (int i = 0; i < 9; ++i) {
                        LevelController.SpawnPickup(PickupType.Coin, pos);
                    }
                }
            }

            if (Input.KeyJustDown(Keys.F4) || Input.KeyJustDown(Keys.F5))
            {
                foreach (Player p in AllPlayers)
                {
                    if (!Input.KeyJustDown(Keys.F5) || !p.PlayerInstanceSettings.IsBot)
                    {
                        p.CurrentLoot += 20;
                        p.UnlockWeapons();
                        p.FillAmmo(1f);
                        p.FillHealth(1f);
                    }
                }
            }

            if (Input.KeyJustDown(Keys.F6))
            {
                AddNewBotPlayer();
            }

            if (Input.KeyJustDown(Keys.F8))
            {
                foreach (Player player in AllPlayers)
                {
                    if (!player.IsBot)
                    {
                        player.Profile.Stats.KillsPlayer += 5;
                    }
                }
            }

            if (Input.KeyJustDown(Keys.F12))
            {
                foreach (Player killer in AllPlayers)
                {
                    if (!killer.IsBot)
                    {
                        foreach (Player bot in ActivePlayers)
                        {
                            if (bot.IsBot && bot.IsAlive)
                            {
                                bot.LastDamageSource = null;
                                bot.LastAttacker = killer;
                                bot.Kill();
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }
        
        internal bool TryGetRandomPlayerPos(Faction faction, out Vector2 pos) {
            int offset = Rand.Next(ActivePlayers.Count);
            for (int i = 0; i < ActivePlayers.Count; ++i) {
                Player p = ActivePlayers[(offset + i) % ActivePlayers.Count];
                if (!p.IsAlive) {
                    continue;
                }
                if (faction == Faction.None || faction == p.Faction) {
                    pos = p.Position;
                    return true;
                }
            }
            pos = Vector2.Zero;
            return false;
        }
        internal bool TryGetPlayerByGamertag(string gamertag, out Player player) {
            foreach (Player p in AllPlayers) {
                if (String.CompareOrdinal(p.PlayerInstanceSettings.PlayerName, gamertag) == 0) {
                    player = p;
                    return true;
                }
            }
            player = null;
            return false;
        }
        public Player GetClosestTargetPlayer(Vector2 toPos, Faction notOfFaction, float maxDist = 9999f, Player skipPlayer = null)
        {
            float closestDistSq = maxDist * maxDist;
            Player result = null;
            foreach (Player activePlayer in ActivePlayers)
            {
                if (activePlayer != skipPlayer && activePlayer.IsAlive && (notOfFaction == Faction.None || activePlayer.Faction != notOfFaction))
                {
                    Vector2 vec = activePlayer.Position - toPos;
                    float distSq = vec.LengthSquared();
                    if (distSq < closestDistSq)
                    {
                        result = activePlayer;
                        closestDistSq = distSq;
                    }
                }
            }
            return result;
        }

        public Enemy GetClosestTargetEnemy(Vector2 toPos, Faction notOfFaction, float maxDist)
        {
            float closestDistSq = maxDist * maxDist;
            Enemy result = null;
            foreach (Enemy enemy in Enemies)
            {
                if (enemy.IsAlive && (notOfFaction == Faction.None || enemy.Faction != notOfFaction))
                {
                    Vector2 vec = enemy.Position - toPos;
                    float distSq = vec.LengthSquared();
                    if (distSq < closestDistSq)
                    {
                        result = enemy;
                        closestDistSq = distSq;
                    }
                }
            }
            return result;
        }

        public void FillEmptySlotsWithBots() {
            if (IsNetworkEnabled && !Network.IsHost) {
                return;
            }
            while (GameStatus.Instance.GetBotCount() < 5 && GetActivePlayerCount() < GameStatus.Instance.Scenario.MaxPlayers) {
                AddNewBotPlayer();
            }
        }

        public void KickAllBots() {
            if (IsNetworkEnabled && !Network.IsHost) {
                return;
            }
            for (int i = 0; i < AllPlayers.Count; ++i) {
                Player p = AllPlayers[i];
                if (p.IsBot && !p.IsAlienKing) {
                    SquareHeroesGame.Instance.KickPlayer(p, false);
                    --i;
                }
            }
        }

        public int GetActivePlayerCount() {
            int count = 0;
            foreach (Player p in AllPlayers) {
                if (!p.IsAFK) {
                    ++count;
                }
            }
            return count;
        }

        public Player AddNewBotPlayer(Faction? faction = null) {
            if (IsNetworkEnabled && !Network.IsHost) {
                return null;
            }
            if (GameStatus.Instance.GetBotCount() >= 5) {
                return null;
            }
            var botInst = new BotInstance {
                Name = RandomNames.GetRandomName(),
                Skill = GameStatus.Instance.Scenario.BotSkill,
                Faction = faction.HasValue ? faction.Value : GameStatus.Instance.GetDefaultFaction(),
                Seed = Rand.Next(),
                Character = GetUnusedBotCharacter(),
            };
            var playerInst = PlayerInstanceSettings.CreateBot(botInst, true);
            GameStatus.Instance.Players.Add(playerInst);
            var newBot = CreatePlayerFromInstance(playerInst);
            botInst.NetworkId = newBot.NetworkId;
            GameStatus.Instance.Scenario.Bots.Add(botInst);
            Vector2 spawnPos = LevelController.GetSpawnPos(newBot);
            if (IsNetworkEnabled) {
                if (LevelController.LevelState < LevelState.CountingDownToStartGame) {
                    LevelController.TransitionToCountingDownToLevelStart();
                }
                Network.SendBotAdded(newBot);
            }
            LevelController.StartSpawningPlayer(newBot, spawnPos, 0.4f);
            return newBot;
        }

        TournamentCharacter GetUnusedBotCharacter() {
            int offset = Rand.Next(5);
            for (int i = 0; i < 5; ++i) {
                TournamentCharacter character = (TournamentCharacter)((offset + i) % 5 + 1);
                bool used = false;
                foreach (Player p in AllPlayers) {
                    if (p.IsBot && p.PlayerInstanceSettings.BotInstance.Character == character) {
                        used = true;
                        break;
                    }
                }
                if (!used) {
                    return character;
                }
            }
            return TournamentCharacter.Robot;
        }

        public Player CreatePlayerFromInstance(PlayerInstanceSettings playerInst) {
            if (playerInst.Profile != null) {
                playerInst.ApplyPlayerProfile(playerInst.Profile);
            }
            var pSets = parentGame.Content.Load<PlayerSettings>(playerInst.SettingsFile);
            if (GameStatus.Instance.IsAnyTeamMode) {
                if (playerInst.Faction == Faction.None) {
                    if (pendingPlayerTeams.ContainsKey(playerInst.NetworkGamerId)) {
                        playerInst.Faction = pendingPlayerTeams[playerInst.NetworkGamerId];
                        pendingPlayerTeams.Remove(playerInst.NetworkGamerId);
                    } else {
                        playerInst.Faction = Faction.Red;
                    }
                }
            } else if (GameStatus.Instance.IsKingslayerMode) {
                if (!playerInst.IsBot || playerInst.BotInstance.Character != TournamentCharacter.AlienKing) {
                    playerInst.Faction = Faction.Red;
                }
            } else {
                playerInst.Faction = Faction.None;
            }
            var player = pSets.CreateEntity() as Player;
            player.Name = playerInst.PlayerName;
            player.PlayerInstanceSettings = playerInst;
            player.Initialize(this);
            if (IsNetworkEnabled) {
                if (playerInst.IsBot) {
                    if (Network.IsHost && playerInst.NetworkGamerId < 1) {
                        player.NetworkId = NetworkLevelManager.AddBotPlayer(player);
                    } else {
                        player.NetworkId = NetworkLevelManager.AddBotPlayer(player, playerInst.NetworkGamerId);
                    }
                } else {
                    NetworkGamer gamer = playerInst.NetworkGamer;
                    gamer.Tag = player;
                    player.NetworkGamer = gamer;
                    player.NetworkId = NetworkLevelManager.AddHumanPlayer(player);
                }
                playerInst.NetworkGamerId = player.NetworkId;
            }
            if (player.IsBot) {
                player.IsReady = true;
            }
            AllPlayers.Add(player);
            player.OnAddedToLevel();
            return player;
        }

        public Vector2 SpawnPlayer(Player player, Vector2 spawnPos) {
            
            player.DoSpawn(spawnPos);

            return spawnPos;
        }
        
        public void RemovePlayer(Player player) {
            if (player.IsActivated) {
                player.Deactivate();
            }
            AllPlayers.Remove(player);
        }

        List<SquareHeroesEntity> explodableEntities = new List<SquareHeroesEntity>();
        List<SquareHeroesEntity> explodableEntitiesToAdd = new List<SquareHeroesEntity>();
        List<SquareHeroesEntity> explodableEntitiesToRemove = new List<SquareHeroesEntity>();

        public void AddExplodableEntity(SquareHeroesEntity e) {
            explodableEntitiesToAdd.Add(e);
        }

        public void RemoveExplodableEntity(SquareHeroesEntity e) {
            explodableEntitiesToRemove.Add(e);
        }

        public void DoExplosion(SquareHeroesEntity source, SquareHeroesEntity aggressor, Vector2 position, float visualScale,
                                float maxDamage, float damageFalloff, float distanceCutoff, Entity implement) {
            Explosion explosion = explosions.Fetch();
            if (explosion != null) {
                explosion.Position = position;
                explosion.Scale = new Vector2(visualScale);
                explosion.Rotation = MathHelper.TwoPi * (float)Rand.NextDouble();
                explosion.Activate();
            }
            float distFromCamera = Vector2.Distance(position, VectorUtils.AsVec2(camera.Position));
            if (distFromCamera < 50f) {
                float v = (50f - distFromCamera) / 50f;
                camera.DoShake(visualScale * v * v, 0.6f);
            }
            parentGame.Audio.PlayPseudo3D(Rand.NextDouble() < 0.5 ? "Explosion1" : "Explosion2", source);

            // Ignore sources for this for now.
            PostProcess.ActivateDistortionSprite(position, 2f, 0.5f, DistortSpriteType.Ring);

            // Do explosion to all enemies, players and explodables.
            foreach (Enemy e in Enemies) {
                DoExplosionToEntity(source, aggressor, e, position, maxDamage, damageFalloff, distanceCutoff, implement);
            }
            foreach (Player p in ActivePlayers) {
                DoExplosionToEntity(source, aggressor, p, position, maxDamage, damageFalloff, distanceCutoff, implement);
            }
            foreach (SquareHeroesEntity e in explodableEntities) {
                DoExplosionToEntity(source, aggressor, e, position, maxDamage, damageFalloff, distanceCutoff, implement);
            }
            if (crateManager != null) {
                foreach (Crate c in crateManager.Crates) {
                    DoExplosionToEntity(source, aggressor, c, position, maxDamage, damageFalloff, distanceCutoff, implement);
                }
            }
        }

        public LevelStatus GetLevelStatus() {
            if (levelStatus == null) {
                levelStatus = new LevelStatus();
            }
            levelStatus.LevelState = LevelController.LevelState;
            switch (LevelController.LevelState) {
                case LevelState.CountingDownToStartGame:
                    levelStatus.Seconds = LevelController.SecondsEllapsedTillMatchStart;
                    break;
                case LevelState.InGame:
                    levelStatus.Seconds = LevelController.SecondsRemainingTillMatchEnd;
                    break;
                case LevelState.PostGame:
                    levelStatus.Seconds = LevelController.SecondsTillNextLevel;
                    break;
                case LevelState.WaitingForPlayers:
                default:
                    levelStatus.Seconds = 0f;
                    break;
            }
            levelStatus.Faction = GameStatus.Instance.GetDefaultFaction();
            levelStatus.PlayerStates = LevelController.GetPlayerStates();
            if (GameStatus.Instance.IsAnyGnomeMode) {
                levelStatus.GnomeSpawnManagerStatus = LevelController.GnomeSpawnManager.GetStatus();
                levelStatus.GnomeStatus = LevelController.GnomeSpawnManager.Gnome.GetGnomeStatus();
            }
            if (crateManager != null) {
                levelStatus.CrateManagerStatus = crateManager.GetCurrentStatus();
            }
            levelStatus.IsFirstKillDone = LevelController.IsFirstKillDone;
            if (GameStatus.Instance.IsAnyTeamMode) {
                levelStatus.RedScore = (byte)LevelController.GetFactionScore(Faction.Red);
                levelStatus.BlueScore = (byte)LevelController.GetFactionScore(Faction.Blue);
            }
            return levelStatus;
        }

        public void ApplyLevelStatusOnInitialize(LevelStatus levelStatus) {
            this.levelStatus = levelStatus;
        }
        
        public bool GetIsActivePlayerNearPos(Vector2 pos, float radius){
            foreach (Player p in AllPlayers) {
                if (p.IsActivated) {
                    float dist = Vector2.Distance(p.Position, pos);
                    if (dist < radius) {
                        return true;
                    }
                }
            }
            return false;
        }
        
        public int GetAlivePlayersInFaction(Faction faction) {
            int count = 0;
            foreach (Player p in AllPlayers) {
                if (p.Faction == faction && p.IsAlive) {
                    ++count;
                }
            }
            return count;
        }
        
        public override void Initialize(GnomicGame game) {
            
            PreDrawGroup = this.PreDrawGroupHandler;
            
            parentGame = game;
            this.game = game as SquareHeroesGame;

            content = new ContentTracker(game.Services, game.UseSourceAssets);
            Content.RootDirectory = Path.Combine(levelContentBase, levelContentPath);
            
            Physics = new PhysicsSystem(this, SquareHeroesGame.GRAVITY);
            PostProcess = new PostProcessManager();
            PostProcess.Initialise(this);

            base.Initialize(game);
            
            Camera3D = camera = new Camera3D(base.ParentGame.Services);
            
            LevelController = base.GetEntity<LevelController>();
            
            // Prepare a pool of explosions.
            ExplosionSettings expSettings = parentGame.Content.Load<ExplosionSettings>("Weapons/Explosion");
            for (int i = 0; i < 10; ++i) {
                Explosion exp = (Explosion)expSettings.CreateEntity();
                exp.Initialize(this);
                exp.Deactivated += OnExplosionDeactivated;
                explosions.Insert(exp);
            }

            TextManager = new FloatingTextManager(this);

            crateManager = base.GetEntity<CrateManager>();
            ProcessAddRemoves();

            foreach (PlayerInstanceSettings p in GameStatus.Instance.Players) {
                CreatePlayerFromInstance(p);
            }

            if (levelStatus != null) {
                LevelController.ApplyLevelStatus(levelStatus);
                if (levelStatus.CrateManagerStatus != null) {
                    crateManager.ApplyStatus(levelStatus.CrateManagerStatus);
                }
            }

            Vector2 spawnPos = LevelController.GetAveragePlayerSpawnPosition(Faction.None);
            camera.Position = new Vector3(spawnPos, camera.Position.Z);
            camera.TargetPos = new Vector3(spawnPos, LevelController.DefaultCameraZ);
            RespawnText.Create(this);
            
            // In case of exceptions.
            ConsoleScreen console = parentGame.GetScreen<ConsoleScreen>();
            if (console != null) {
                console.Activate();
            }
            ProcessAddRemoves();
        }

        public override void Deinitialize() {
            base.Deinitialize();
            NetworkLevelManager.Reset();
            PostProcess.Deinitialize();
        }

        public override void Update(float dt) {
            if (IsLevelPaused) {
                camera.Update(dt);
                return;
            }

            base.Update(dt);
            
            if (!IsHumanPlayerInputDisabled) {
                DetectPlayerDropInRespawn();
            }
#if TWEAK_KEYS
            HandleTweakKeys();
#endif
            if (!IsCameraControllerDisabled) {
                ControlCamera(dt);
            }

            if (GameStatus.Instance.IsHostOrOffline && GameStatus.Instance.Scenario.AutoFillBots &&
                GameStatus.Instance.Options.ReplaceInactivePlayersWithBots &&
                !GameStatus.Instance.IsTournament && !GameStatus.Instance.IsAnyCoopMode && !GameStatus.Instance.IsAnyStayAliveMode &&
                LevelController.IsInGame) {
                AddReplacementBots();
            }

            if (explodableEntitiesToAdd.Count > 0) {
                foreach (SquareHeroesEntity e in explodableEntitiesToAdd) {
                    explodableEntities.Add(e);
                }
                explodableEntitiesToAdd.Clear();
            }
            if (explodableEntitiesToRemove.Count > 0) {
                foreach (SquareHeroesEntity e in explodableEntitiesToRemove) {
                    explodableEntities.Remove(e);
                }
                explodableEntitiesToRemove.Clear();
            }

            camera.Update(dt);
            PostProcess.Update(dt);
        }

        private void AddReplacementBots() {
            int allCount = AllPlayers.Count;
            int numBots = 0;
            int afkCount = 0;
            int activeCount = 0;
            for (int i = 0; i < allCount; ++i) {
                Player p = AllPlayers[i];
                if (p.IsBot) {
                    ++numBots;
                } else if (p.IsAFK) {
                    if (p.ReplacementBot == null) {
                        ++afkCount;
                    }
                } else {
                    ++activeCount;
                }
            }
            if (numBots < 5 && afkCount > 0 && numBots + activeCount < GameStatus.Instance.Scenario.MaxPlayers) {
                for (int i = 0; i < allCount; ++i) {
                    Player player = AllPlayers[i];
                    if (player.IsAFK && player.ReplacementBot == null) {
                        player.ReplacementBot = AddNewBotPlayer(player.Faction);
                        player.ReplacementBot.PlayerInstanceSettings.BotInstance.IsTemporary = true;
                        break;
                    }
                }
            }
        }

        internal List<LevelMarker> GetLevelMarkersOfType(LevelMarkerType levelMarkerType) {
            List<LevelMarker> list = new List<LevelMarker>();
            foreach (Entity entity in AllEntities) {
                LevelMarker levelMarker = entity as LevelMarker;
                if (levelMarker != null && levelMarker.MarkerType == levelMarkerType) {
                    list.Add(levelMarker);
                }
            }
            return list;
        }

        internal int GetHumanPlayerCount() {
            int humanPlayerCount = 0;
            foreach (Player player in AllPlayers) {
                if (!player.IsBot) {
                    ++humanPlayerCount;
                }
            }
            return humanPlayerCount;
        }

        internal int GetLocalHumanPlayerCount() {
            int humanPlayerCount = 0;
            foreach (Player player in AllPlayers) {
                if (player.IsLocalHumanPlayer) {
                    ++humanPlayerCount;
                }
            }
            return humanPlayerCount;
        }

        internal int GetHumanPlayerInFactionCount(Faction faction) {
            int count = 0;
            foreach (Player player in AllPlayers) {
                if (!player.IsBot && player.Faction == faction) {
                    ++count;
                }
            }
            return count;
        }

        internal int GetPlayersInFactionCount(Faction faction) {
            int count = 0;
            foreach (Player player in AllPlayers) {
                if (player.Faction == faction) {
                    ++count;
                }
            }
            return count;
        }

        internal int GetBotsExcludingKingCount() {
            int count = 0;
            foreach (Player player in AllPlayers) {
                if (player.IsBot && !player.IsAlienKing) {
                    ++count;
                }
            }
            return count;
        }
        
        internal void OnSwitchTeamsRequested(Player player, Faction faction) {
            if (!player.IsBot) {
                int c = 0;
                playerTeamChangeCount.TryGetValue(player, out c);
                if (c >= 1 && GetHumanPlayerInFactionCount(faction) >= GetHumanPlayerInFactionCount(faction.Next())) {
                    return;
                }
                playerTeamChangeCount[player] = c + 1;
            }
            player.SwitchTeamsTo(faction, true);
        }

        public override void Draw(SpriteBatch spriteBatch) {
            if (TotalTime < 0.05f) {
                // Number required for correct star display. Too high will mean blowing up.
                return;
            }
            PostProcess.PreDraw();
            base.Draw(spriteBatch);
            PostProcess.PostDraw();
        }
    }
}
