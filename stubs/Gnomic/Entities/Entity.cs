// Stand-in for the Gnomic engine's entity system (Gnomic.Entities): entities with settings made
// from data, their life cycle on a screen (initialize, activate, deactivate, update, draw) and the
// deferred commands a screen runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gnomic.Util;

namespace Gnomic.Entities
{
    public class Entity
    {
        static int lastId;

        protected GameScreen parentScreen;
        protected bool isActivated;
        int activationSerial;
        int activationCount;
        bool postInitDone;

        public Entity()
        {
            Id = ++lastId;
            Children = new List<Entity>();
            IsVisible = true;
            IsEnabled = true;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public EntitySettings Settings { get; set; }
        public Entity Parent { get; set; }
        public List<Entity> Children { get; set; }
        public GameScreen ParentScreen { get { return parentScreen; } set { parentScreen = value; } }
        public bool IsActivated { get { return isActivated; } }
        public bool IsInitialized { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public int LastUsageSequence { get; set; }

        public event Action<Entity> Activated;
        public event Action<Entity> Deactivated;

        /// <summary>Takes name and children from the settings; subclasses read their own fields.</summary>
        public virtual void ApplySettings(EntitySettings settings)
        {
            Settings = settings;
            settings.CreatedEntity = this;
            Name = settings.Name;
            Children = new List<Entity>();
            foreach (EntitySettings childSettings in settings.Children ?? new List<EntitySettings>())
            {
                Entity child = childSettings.CreateEntity();
                child.Parent = this;
                Children.Add(child);
            }
        }

        protected T CastSettings<T>(EntitySettings settings) where T : EntitySettings
        {
            T typed = settings as T;
            if (typed == null)
                throw new InvalidCastException(string.Format("{0} needs settings of type {1}, not {2}", GetType().Name, typeof(T).Name, settings == null ? "null" : settings.GetType().Name));
            return typed;
        }

        public virtual void Initialize(GameScreen parentScreen)
        {
            this.parentScreen = parentScreen;
            parentScreen.RegisterEntity(this);
            foreach (Entity child in Children)
                if (!child.IsInitialized)
                    child.Initialize(parentScreen);
            OnInitialize();
            IsInitialized = true;
            // Post-initialised once the whole Initialize override (and any layout being loaded) is
            // done: on the screen's next update, or on activation once the screen is initialized.
            if (!postInitDone)
                parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, 0.0, c => PostInitialiseOnce()));
        }

        protected virtual void OnInitialize()
        {
        }

        /// <summary>Runs once after Initialize, when the entity can look up the rest of its screen.</summary>
        public virtual void OnPostInitialise()
        {
            postInitDone = true;
        }

        internal void PostInitialiseOnce()
        {
            if (IsInitialized && !postInitDone)
                OnPostInitialise();
        }

        public virtual void Deinitialize()
        {
            IsInitialized = false;
        }

        public void Activate()
        {
            activationSerial++;
            if (isActivated)
                return;
            if (parentScreen != null && parentScreen.IsInitialized)
                PostInitialiseOnce();
            isActivated = true;
            activationCount++;
            OnActivate();
            if (Activated != null)
                Activated(this);
        }

        public void Activate(GameScreen screen)
        {
            if (!IsInitialized || parentScreen != screen)
                Initialize(screen);
            Activate();
        }

        public void Deactivate()
        {
            activationSerial++;
            if (!isActivated)
                return;
            isActivated = false;
            OnDeactivate();
            if (Deactivated != null)
                Deactivated(this);
        }

        /// <summary>Deactivates after timer seconds unless the entity is activated or deactivated again first.</summary>
        public void Deactivate(float timer)
        {
            if (timer <= 0 || parentScreen == null)
            {
                Deactivate();
                return;
            }
            int serial = ++activationSerial;
            parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, timer, c =>
            {
                if (activationSerial == serial)
                    Deactivate();
            }));
        }

        protected virtual void OnActivate()
        {
        }

        protected virtual void OnDeactivate()
        {
        }

        protected virtual void OnCommandMessage(string messageType, string messageArg)
        {
        }

        internal void SendCommandMessage(string messageType, string messageArg)
        {
            OnCommandMessage(messageType, messageArg);
        }

        public virtual void Update(float dt)
        {
        }

        public virtual void Draw3D()
        {
        }

        public virtual void Draw2D(SpriteBatch spriteBatch)
        {
        }

        /// <summary>Placeholder drawing of the stand-in, called by the screen for active visible entities.</summary>
        internal virtual void DrawStandIn(SpriteBatch sb)
        {
        }

        public T GetChildByName<T>(string name, bool recursive = false) where T : Entity
        {
            T found = FindChildByName<T>(name, recursive);
            Gnomic.UI.UIEntity ui = this as Gnomic.UI.UIEntity;
            if (found == null && ui != null && parentScreen != null)
            {
                // UI layouts are not shipped: a missing child is made like the screen's missing entities.
                found = Activator.CreateInstance<T>();
                found.Name = name;
                found.Parent = this;
                Children.Add(found);
                Gnomic.UI.UIEntity childUI = found as Gnomic.UI.UIEntity;
                if (childUI != null)
                {
                    childUI.Position = ui.Position + new Vector2(12, 24 * Children.Count);
                }
                found.Initialize(parentScreen);
                found.Activate();
            }
            return found;
        }

        private T FindChildByName<T>(string name, bool recursive) where T : Entity
        {
            foreach (Entity child in Children)
            {
                T typed = child as T;
                if (typed != null && child.Name == name)
                    return typed;
                if (recursive)
                {
                    T found = child.FindChildByName<T>(name, true);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        public T GetChildByType<T>(bool recursive = true) where T : Entity
        {
            foreach (Entity child in Children)
            {
                T typed = child as T;
                if (typed != null)
                    return typed;
                if (recursive)
                {
                    T found = child.GetChildByType<T>(true);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }

        /// <summary>A value in [0, 1) that is the same on every machine for this entity, x and activation.</summary>
        public float GetCurrentPseudoRandom(float x)
        {
            return FastHash.GetHashFloat((uint)BitConverter.SingleToInt32Bits(x) ^ FastHash.GetHash((uint)(Id * 7919 + activationCount)));
        }
    }

    public class EntitySettings
    {
        public EntitySettings()
        {
            ActivateByDefault = true;
            Children = new List<EntitySettings>();
        }

        /// <summary>Type to create, "Namespace.Type, Assembly" or just "Namespace.Type".</summary>
        public string EntityClass { get; set; }
        public string Name { get; set; }
        public bool ActivateByDefault { get; set; }
        public Vector2 Position { get; set; }
        public List<EntitySettings> Children { get; set; }

        [XmlIgnore]
        public Entity CreatedEntity { get; set; }

        /// <summary>Makes the entity named by EntityClass and applies these settings to it.</summary>
        public Entity CreateEntity()
        {
            Type type = FindType(EntityClass) ?? typeof(Entity);
            Entity entity = (Entity)Activator.CreateInstance(type);
            entity.ApplySettings(this);
            return entity;
        }

        public virtual EntitySettings Clone()
        {
            EntitySettings copy = (EntitySettings)MemberwiseClone();
            copy.CreatedEntity = null;
            copy.Children = Children.Select(c => c.Clone()).ToList();
            return copy;
        }

        static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            Type type = Type.GetType(name);
            if (type != null)
                return type;
            string fullName = name.Split(',')[0].Trim();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(fullName);
                if (type != null)
                    return type;
            }
            throw new TypeLoadException("Entity class not found: " + name);
        }
    }

    public enum CommandType { Activate, Deactivate, DeactivateWhenCurrentParticlesExpire, Message }

    /// <summary>A command a screen runs after Delay seconds: a delegate, or a CommandType on an entity named or numbered.</summary>
    public class EntityCommand
    {
        public delegate void ExecuteDelegate(EntityCommand cmd);

        GameScreen screen;
        ExecuteDelegate action;

        public string EntityName { get; set; }
        public int EntityId { get; set; }
        public CommandType CommandType { get; set; }
        public double Delay { get; set; }
        public string MessageType { get; set; }
        public string MessageArg { get; set; }

        public static EntityCommand CreateFromCache(GameScreen screen, double delay, ExecuteDelegate action)
        {
            return new EntityCommand { screen = screen, Delay = delay, action = action };
        }

        public static EntityCommand CreateFromCache(GameScreen screen, int entityId, CommandType type, float delay)
        {
            return new EntityCommand { screen = screen, EntityId = entityId, CommandType = type, Delay = delay };
        }

        public static EntityCommand CreateFromCache(GameScreen screen, string entityName, CommandType type, float delay)
        {
            return new EntityCommand { screen = screen, EntityName = entityName, CommandType = type, Delay = delay };
        }

        /// <summary>The screen that runs a command loaded from data.</summary>
        internal GameScreen Screen { get { return screen; } set { screen = value; } }

        internal void Execute()
        {
            if (action != null)
            {
                action(this);
                return;
            }
            Entity target = screen == null ? null : screen.AllEntities.FirstOrDefault(e => EntityName != null ? e.Name == EntityName : e.Id == EntityId);
            if (target == null)
                return;
            switch (CommandType)
            {
                case CommandType.Activate:
                    target.Activate();
                    break;
                case CommandType.Deactivate:
                    target.Deactivate();
                    break;
                case CommandType.DeactivateWhenCurrentParticlesExpire:
                    var emitter = target as ParticleEmitterEntity;
                    if (emitter != null)
                        emitter.DeactivateWhenCurrentParticlesExpire();
                    else
                        target.Deactivate();
                    break;
                case CommandType.Message:
                    target.SendCommandMessage(MessageType, MessageArg);
                    break;
            }
        }
    }

    /// <summary>Data object the engine's editor edits through a view model class.</summary>
    public interface IEditableObject
    {
        string ViewModelClass { get; }
    }
}
