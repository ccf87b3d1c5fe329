using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.UI;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Gnomic.Util;

namespace SquareHeroes.Hud
{
    /// <summary>
    /// Manages the show of floating text.
    /// </summary>
    public sealed class FloatingTextManager
    {
        /// <summary>
        /// One pool per concrete text type, keyed by the runtime type so a deactivated text returns
        /// to the pool it came from.
        /// </summary>
        Dictionary<Type, CacheQueue<Text>> m_textPools;
        GameScreen m_screen = null;

        /// <summary>
        /// Constructs a new instance of FloatingTextManager.
        /// </summary>
        /// <param name="screen">The game screen where this text manager belongs.</param>
        public FloatingTextManager(GameScreen screen)
        {
            m_screen = screen;
            m_textPools = new Dictionary<Type, CacheQueue<Text>>();

            // The class name string must name the same type as T, or OnTextDeactivated would look
            // up a pool key that was never added and throw.
            InitializePool<KillText>(5, @"Fonts\MenuFontBold",0.065f, "SquareHeroes.Hud.KillText, SquareHeroesTypes");
            InitializePool<XpText>(5, @"Fonts\MenuFontBold",0.05f, "SquareHeroes.Hud.XpText, SquareHeroesTypes");
            InitializePool<GnomeText>(5,@"Fonts\MenuFontBold",0.065f,"SquareHeroes.Hud.GnomeText, SquareHeroesTypes");
        }

        private void InitializePool<T>(int maxActive, string fontName, float fontHeight, string className) where T : Text
        {
            Type objType = typeof(T);
            // The factory runs only when the pool has nothing to hand back; maxActive caps how
            // many texts of this type can be on screen at once.
            m_textPools[objType] = new CacheQueue<Text>(maxActive, () =>
            {
                var text = m_screen.AddText(fontName, string.Empty, Color.White, new Vector2(fontHeight),
                    Vector2.Zero,Vector2.Zero, HorizontalAlignment.Center, true, false, className);
                // Returning texts to the pool on deactivation is what keeps the pool from running
                // dry after the first few spawns.
                text.Deactivated += OnTextDeactivated;
                return text;
            });
        }

        /// <summary>
        /// Uses the entity's runtime type, so a text of an unregistered type would throw
        /// KeyNotFoundException here.
        /// </summary>
        private void OnTextDeactivated(Entity text)
        {
            Type objType = text.GetType();
            m_textPools[objType].Insert(text as Text);
        }

        /// <summary>
        /// Shows a new amount of kill for the text.
        /// </summary>
        /// <param name="count">The kill amount of the text.</param>
        /// <param name="worldPosition">The world position of where the text will spawned.</param>
        /// <param name="tint">The color of the text.</param>
        /// <param name="lifeSpan">The lifespawn of the text in the game.</param>
        public bool ShowKillText(int count, Vector2 worldPosition, Color tint, float lifeSpan)
        {
            // Fetch yields null once maxActive texts are live, so callers must treat false as "not
            // shown" rather than an error.
            KillText text = m_textPools[typeof(KillText)].Fetch() as KillText;
            if (text == null)
                return false; // No more texts are availiable, so drop the message.

            text.Count = count;
            text.LifeSpan = lifeSpan;
            text.VelocityFalloff = 0.5f;
            Vector2 floatVelocity = new Vector2(0.0f, -1.0f);

            text.SpawnAt(worldPosition, floatVelocity, tint);
            return true;
        }

        /// <summary>
        /// Shows a new amount of xp for the text.
        /// </summary>
        /// <param name="xp">The xp amount of the text.</param>
        /// <param name="worldPosition">The world position of where the text will spawned.</param>
        /// <param name="tint">The color of the text.</param>
        /// <param name="lifeSpan">The lifespawn of the text in the game.</param>
        public bool ShowXpText(int xp, Vector2 worldPosition, Color tint, float lifeSpan)
        {
            XpText text = m_textPools[typeof(XpText)].Fetch() as XpText;
            if (text == null)
                return false; // No more texts are availiable, so drop the message.

            text.Count = xp;
            text.LifeSpan = lifeSpan;
            text.VelocityFalloff = 0.5f;
            // Xp text rises at half the speed of kill and gnome text, so they separate when
            // spawned at the same spot.
            Vector2 floatVelocity = new Vector2(0.0f, -0.5f);

            text.SpawnAt(worldPosition, floatVelocity, tint);
            return true;
        }

        public bool ShowGnomesText(int count, Vector2 worldPosition, Color tint, float lifeSpan)
        {
            GnomeText text = m_textPools[typeof(GnomeText)].Fetch() as GnomeText;
            if (text == null)
                return false; // No more texts are availiable, so drop the message.

            text.Count = count;
            text.LifeSpan = lifeSpan;
            text.VelocityFalloff = 0.5f;
            Vector2 floatVelocity = new Vector2(0.0f, -1.0f);

            text.SpawnAt(worldPosition, floatVelocity, tint);
            return true;
        }

    }
}
