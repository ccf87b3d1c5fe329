// Stand-in for the Gnomic engine's screen: a layer of the game's screen stack that holds entities
// (from its layout file when one exists, otherwise made on first lookup), pending commands, an
// optional physics system and camera, and updates and draws its active entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Gnomic.Core;
using Gnomic.Entities;
using Gnomic.Graphics;
using Gnomic.Inputs;
using Gnomic.Physics;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Gnomic
{
    public class GameScreen
    {
        private struct PendingCommand
        {
            public EntityCommand Command;
            public double Time;
        }

        private readonly HashSet<Entity> registered = new HashSet<Entity>();
        private readonly List<PendingCommand> pendingCommands = new List<PendingCommand>();
        /// <summary>The placeholders in the order made, each with the slot it was given.</summary>
        private readonly List<(UIEntity Entity, Vector2 Slot)> fallbackSlots = new List<(UIEntity, Vector2)>();
        private Point fallbackScreenSize;
        private float deactivateTimer;

        protected GnomicGame parentGame;
        protected ContentManager content;
        protected double totalTime;
        protected bool draw2DEnabled = true;

        public string Name { get; set; }
        public string ObjectSettingsFile { get; set; }
        public List<EntitySettings> ObjectSettings { get; set; } = new List<EntitySettings>();
        public List<Entity> AllEntities { get; set; } = new List<Entity>();
        public List<Entity> ActiveEntities { get; set; } = new List<Entity>();
        public Dictionary<Type, Action<Entity>> EntityAddedCallbacks { get; set; } = new Dictionary<Type, Action<Entity>>();
        public Dictionary<Type, Action<Entity>> EntityRemovedCallbacks { get; set; } = new Dictionary<Type, Action<Entity>>();
        public Action<GameScreen> OnDeactivated { get; set; }
        public Action<int> PreDrawGroup { get; set; }
        public Camera3D Camera3D { get; set; }
        public PhysicsSystem Physics { get; set; }
        public InputDevice RestrictInput { get; set; }

        public bool IsInitialized { get; private set; }
        public bool IsActivated { get; private set; }
        public bool IsDeactivating { get; private set; }
        public bool DrawEnabled { get; set; } = true;
        public bool HandleInput { get; set; } = true;
        public bool EnablePhysicsDebug3D { get; set; }
        public bool PassDraw { get; set; }
        public bool PassUpdate { get; set; }
        public bool PassInput { get; set; }
        public bool PassFocus { get; set; }

        /// <summary>Set by the game each frame: this screen receives input.</summary>
        internal bool HasFocus { get; set; }

        public GnomicGame ParentGame { get { return parentGame; } }
        public ContentManager Content { get { return content; } }
        public ContentManager GameContent { get { return parentGame.Content; } }
        public double TotalTime { get { return totalTime; } }

        public virtual void Initialize(GnomicGame game)
        {
            parentGame = game;
            if (content == null)
            {
                content = game.Content;
            }
            LoadObjectSettings();
            // All of the layout's entities exist before any initializes, so each can find the others.
            List<Entity> created = ObjectSettings.Select(s => s.CreateEntity()).ToList();
            created.ForEach(RegisterEntity);
            for (int i = 0; i < created.Count; i++)
            {
                created[i].Initialize(this);
                if (ObjectSettings[i].ActivateByDefault)
                {
                    created[i].Activate();
                }
            }
            ProcessAddRemoves();
            foreach (Entity entity in AllEntities.ToArray())
            {
                entity.PostInitialiseOnce();
            }
            IsInitialized = true;
        }

        /// <summary>Reads the layout named by ObjectSettingsFile, if it exists under Content.</summary>
        protected virtual void LoadObjectSettings()
        {
            if (!string.IsNullOrEmpty(ObjectSettingsFile))
            {
                ObjectSettings.AddRange(((ContentTracker)parentGame.Content).LoadFromData<List<EntitySettings>>(ObjectSettingsFile));
            }
        }

        public virtual void Deinitialize()
        {
            foreach (Entity entity in AllEntities.ToArray())
            {
                entity.Deinitialize();
            }
            IsInitialized = false;
        }

        public void Unload()
        {
            if (IsActivated)
            {
                Deactivate();
            }
            Deinitialize();
            AllEntities.Clear();
            ActiveEntities.Clear();
            registered.Clear();
            pendingCommands.Clear();
            if (content != parentGame.Content)
            {
                content.Unload();
            }
        }

        public void Activate()
        {
            Activate(0);
        }

        /// <summary>insertIndex counts from the top of the active stack: 0 is on top.</summary>
        public void Activate(int insertIndex)
        {
            if (IsActivated)
            {
                return;
            }
            IsActivated = true;
            IsDeactivating = false;
            parentGame.QueueInsert(this, insertIndex);
            OnActivate();
        }

        public void Deactivate()
        {
            if (!IsActivated)
            {
                return;
            }
            IsActivated = false;
            IsDeactivating = false;
            parentGame.QueueRemove(this);
            OnDeactivate();
            if (OnDeactivated != null)
            {
                OnDeactivated(this);
            }
        }

        public virtual void Deactivate(float timer)
        {
            if (timer <= 0)
            {
                Deactivate();
                return;
            }
            IsDeactivating = true;
            deactivateTimer = timer;
        }

        public void BringToFront()
        {
            if (IsActivated)
            {
                parentGame.QueueInsert(this, 0);
            }
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate()
        {
        }

        protected virtual void OnFocus()
        {
        }

        internal void Focus()
        {
            OnFocus();
        }

        /// <summary>Seeded by InitPseudoRandom so every peer draws the same sequence.</summary>
        internal Random PseudoRandom { get; private set; } = new Random();

        public void InitPseudoRandom(int seed)
        {
            PseudoRandom = new Random(seed);
        }

        public virtual void Update(float dt)
        {
            totalTime += dt;
            if (fallbackSlots.Count > 0 && fallbackSlots[0].Entity.ScreenSize != fallbackScreenSize)
            {
                PlaceFallbackEntities();
            }
            if (IsDeactivating && (deactivateTimer -= dt) <= 0)
            {
                Deactivate();
            }
            ProcessAddRemoves();
            if (Physics != null)
            {
                Physics.Step(dt);
            }

            for (int i = 0; i < pendingCommands.Count; i++)
            {
                if (pendingCommands[i].Time <= totalTime)
                {
                    EntityCommand command = pendingCommands[i].Command;
                    pendingCommands.RemoveAt(i--);
                    command.Execute();
                }
            }

            foreach (Entity entity in ActiveEntities.ToArray())
            {
                if (entity.IsActivated)
                {
                    entity.Update(dt);
                }
            }
            ProcessAddRemoves();
        }

        public virtual void Draw(SpriteBatch spriteBatch)
        {
            Entity[] visible = ActiveEntities.Where(e => e.IsActivated && e.IsVisible).ToArray();
            foreach (Entity entity in visible)
            {
                entity.Draw3D();
            }
            if (!draw2DEnabled)
            {
                return;
            }
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            foreach (Entity entity in visible)
            {
                entity.Draw2D(spriteBatch);
                entity.DrawStandIn(spriteBatch);
            }
            spriteBatch.End();
        }

        public void ApplyRenderBatch(int drawGroup)
        {
            if (PreDrawGroup != null)
            {
                PreDrawGroup(drawGroup);
            }
        }

        /// <summary>Runs cmd after time seconds, or after the command's own delay when time is negative.</summary>
        public void AddPendingCommand(EntityCommand cmd, double time = -1, int x = 0)
        {
            if (cmd.Screen == null)
            {
                cmd.Screen = this;
            }
            pendingCommands.Add(new PendingCommand { Command = cmd, Time = totalTime + (time >= 0 ? time : cmd.Delay) });
        }

        protected void ClearPendingCommands()
        {
            pendingCommands.Clear();
        }

        /// <summary>Called from Entity.Initialize so entities made outside AddEntity are tracked too.</summary>
        internal void RegisterEntity(Entity entity)
        {
            if (registered.Add(entity))
            {
                AllEntities.Add(entity);
            }
        }

        internal Entity AddEntity(Entity entity, bool activate = true)
        {
            if (registered.Contains(entity))
            {
                return entity;
            }
            RegisterEntity(entity);
            entity.Initialize(this);
            if (activate)
            {
                entity.Activate();
            }
            return entity;
        }

        public Entity CreateAndInitialiseEntity(EntitySettings settings)
        {
            return AddEntity(settings.CreateEntity(), settings.ActivateByDefault);
        }

        /// <summary>Brings ActiveEntities in line with each entity's IsActivated, running the added/removed callbacks.</summary>
        protected void ProcessAddRemoves()
        {
            foreach (Entity entity in ActiveEntities.Where(e => !e.IsActivated).ToArray())
            {
                ActiveEntities.Remove(entity);
                RunCallback(EntityRemovedCallbacks, entity);
            }
            foreach (Entity entity in AllEntities.Where(e => e.IsActivated && !ActiveEntities.Contains(e)).ToArray())
            {
                ActiveEntities.Add(entity);
                RunCallback(EntityAddedCallbacks, entity);
            }
        }

        private static void RunCallback(Dictionary<Type, Action<Entity>> callbacks, Entity entity)
        {
            for (Type type = entity.GetType(); type != null; type = type.BaseType)
            {
                Action<Entity> callback;
                if (callbacks.TryGetValue(type, out callback))
                {
                    callback(entity);
                    return;
                }
            }
        }

        public T GetEntity<T>() where T : Entity
        {
            return AllEntities.OfType<T>().FirstOrDefault() ?? CreateFallbackEntity<T>(null);
        }

        public T GetEntity<T>(string name) where T : Entity
        {
            return AllEntities.OfType<T>().FirstOrDefault(e => e.Name == name) ?? CreateFallbackEntity<T>(name);
        }

        public T GetActiveEntity<T>(string name) where T : Entity
        {
            return AllEntities.OfType<T>().FirstOrDefault(e => e.Name == name && e.IsActivated)
                ?? (AllEntities.OfType<T>().Any(e => e.Name == name) ? null : CreateFallbackEntity<T>(name));
        }

        public List<T> GetAllEntities<T>() where T : Entity
        {
            return AllEntities.OfType<T>().ToList();
        }

        /// <summary>
        /// Layouts are editor scenes that are not shipped: an entity the layout lacks is made with
        /// default settings and placed down the screen in the order asked for.
        /// </summary>
        private T CreateFallbackEntity<T>(string name) where T : Entity
        {
            T entity = Activator.CreateInstance<T>();
            entity.Name = name ?? typeof(T).Name;
            AddEntity(entity, false);
            UIEntity ui = entity as UIEntity;
            if (ui != null)
            {
                fallbackSlots.Add((ui, ui.Position));
                PlaceFallbackEntities();
            }
            // Activated once placed, so children it makes on activation are placed beside it.
            entity.Activate();
            return entity;
        }

        /// <summary>
        /// Down the left, taking each one's height, then further columns to the right while a whole
        /// column fits on the screen, then again from the left, half a row lower. Laid anew when the
        /// screen's size changes; a placeholder the game has moved from its slot stays where it is.
        /// </summary>
        private void PlaceFallbackEntities()
        {
            Vector2 pos = new Vector2(80, 60);
            for (int i = 0; i < fallbackSlots.Count; i++)
            {
                UIEntity ui = fallbackSlots[i].Entity;
                fallbackScreenSize = ui.ScreenSize;
                float h = Math.Max(28f, ui.PixelSize.Y + 4);
                if (pos.Y + h > fallbackScreenSize.Y)
                    pos = pos.X + 800 <= fallbackScreenSize.X ? new Vector2(pos.X + 400, 60) : new Vector2(80, 74);
                if (ui.Position == fallbackSlots[i].Slot)
                    ui.Position = pos;
                fallbackSlots[i] = (ui, pos);
                pos.Y += h;
            }
        }

        public Image AddSprite(string texture, Vector2 size, Vector2 position, Vector2 pivot)
        {
            ImageSettings settings = new ImageSettings();
            settings.Size = size;
            settings.Position = position;
            settings.Pivot = pivot;
            settings.EntityClass = typeof(Image).AssemblyQualifiedName;
            Image image = (Image)CreateAndInitialiseEntity(settings);
            image.Texture = content.Load<Texture2D>(texture);
            return image;
        }

        public Text AddText(string font, string text, Color color, Vector2 size, Vector2 position, bool activate)
        {
            return AddText(font, text, color, size, position, Vector2.Zero, default(HorizontalAlignment), false, activate);
        }

        /// <summary>area, align and centred have no counterpart in the stand-in's text settings.</summary>
        public Text AddText(string font, string text, Color color, Vector2 size, Vector2 position, Vector2 area, HorizontalAlignment align, bool centred, bool activate, string entityClass = null)
        {
            TextSettings settings = new TextSettings();
            settings.Text = text;
            settings.Tint = color;
            settings.Size = size;
            settings.Position = position;
            settings.ActivateByDefault = activate;
            settings.EntityClass = entityClass ?? typeof(Text).AssemblyQualifiedName;
            return (Text)CreateAndInitialiseEntity(settings);
        }
    }
}
