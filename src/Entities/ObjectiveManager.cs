/*
 * Tracks progress toward a level's objectives and runs a completion action once every objective
 * reports complete. ApplySettings stores the objective list, and Initialize reads it, so
 * ApplySettings must come first. When the list holds a collect-artifacts objective, Initialize
 * adds an on-screen counter text. Activation resets the artifact count and redraws the counter.
 * Each CollectArtifact call raises the count, redraws the counter and checks all objectives again.
 */
using System;
using System.Linq;
using Gnomic;
using Gnomic.Entities;
using SquareHeroes.Weapons;
using Gnomic.Xna.Framework.Animation;
using Gnomic.Logic;
using Gnomic.UI;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework.Input.Touch;
using Gnomic.Audio;

namespace SquareHeroes.Entities
{
    public class ObjectiveManager : Entity
    {
        public ObjectiveManagerSettings Settings;

        public int ArtifactsCollected { get; private set; }
        public bool AllObjectivesComplete { get; private set; } // So we never fire the OnComplete more than once

        public Action OnCompleteAction;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            // Initialize and CheckObjectives both read Settings, so this cast result must be in
            // place before either runs.
            Settings = CastSettings<ObjectiveManagerSettings>(settings);
        }

        /// <summary>
        /// Null when the settings hold no collect-artifacts objective. artifactsText is created
        /// only when this is non-null, so the two are always tested together.
        /// </summary>
        CollectArtifactsObjective artifactsObjective;
        Text artifactsText;

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            artifactsObjective = Settings.FindObjective<CollectArtifactsObjective>();
            if (artifactsObjective != null)
            {
                artifactsText = parentScreen.AddText("Fonts\\MenuFontBold", "", Color.White, new Vector2(0.08f), new Vector2(-0.05f, -0.47f), true);
            }
        }

        private void UpdateObjectiveText()
        {
            if (artifactsObjective != null)
            {
                artifactsText.ClearBuilder();
                artifactsText.AppendNumber(ArtifactsCollected);
                artifactsText.Append('/');
                artifactsText.AppendNumber(artifactsObjective.ArtifactsRequired);
                // DestRect is read after the new text is built, so the width matches the current
                // count. Half of it is taken off the screen centre to centre the counter. For
                // example, width 100 on a 1280-wide screen gives x = 640 - 50 = 590.
                var size = artifactsText.DestRect;
                artifactsText.Position = new Vector2(parentScreen.ParentGame.ScreenWidth / 2 - size.Width / 2, artifactsText.Position.Y);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Only the count is reset here. AllObjectivesComplete stays as it was, so a finished
            // set of objectives cannot fire the action again.
            ArtifactsCollected = 0;
            UpdateObjectiveText();
        }

        public void CollectArtifact()
        {
            ArtifactsCollected += 1;
            this.UpdateObjectiveText();

            CheckObjectives();
        }

        private void CheckObjectives()
        {
            if (this.AllObjectivesComplete)
            {
                return;
            }

            // Every objective is evaluated, with no early exit, and &= keeps the result false once
            // any objective fails. An empty list leaves it true.
            bool allComplete = true;
            for (int i = 0; i < Settings.Objectives.Count; i++)
            {
                var objective = Settings.Objectives[i];
                allComplete &= objective.CheckIfComplete(this);
            }

            if (allComplete)
            {
                this.AllObjectivesComplete = true;
                if (OnCompleteAction != null)
                {
                    OnCompleteAction();
                }
            }
        }
    }
}
