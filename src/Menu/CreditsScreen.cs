/*
 * Shows the credits one entry at a time. Each label and value pair is reset to its start position,
 * waits DELAY seconds, then both texts animate over SCROLL_DURATION. The end of the value text's
 * animation moves on to the next pair, and after the last pair the game returns to the menu and
 * this screen deactivates.
 */
using System.Collections.Generic;
using System.Text;
using Gnomic;
using Microsoft.Xna.Framework;
using SquareHeroes.Profile;
using Gnomic.IO;
using Gnomic.UI;
using Gnomic.Entities;

namespace SquareHeroes.Menu
{
    public class CreditsScreen : GameScreen
    {
        private const float SCROLL_DURATION = 4.2f;
        private const float DELAY = 1.6f;

        /// <summary>
        /// LABELS and VALUES are read in parallel by index, and Next bounds the index by
        /// LABELS.Length, so VALUES needs at least as many entries. An empty label shows no label
        /// text.
        /// </summary>
        private static readonly string[] LABELS =
        {
            "Credits_Code",
            "Credits_Art",
            "Credits_Code",
            "Credits_Code",
            "Credits_SoundDesign",
            "Credits_Voice",
            "Credits_Music",
            "Credits_Music",
            "Credits_QualityAssurance",
            "Credits_Writing",
            "Credits_Writing",
            "Credits_Translation",
            "Credits_Translation",
            ""
        };

        private static readonly string[] VALUES =
        {
            "Dana Whitfield",
            "Lee Harrow",
            "Chris Talbot",
            "Pat Greaves",
            "Sam Okafor",
            "Robin Hale - Bluecrest Audio",
            "Kim Ashby",
            "Jordan Pike",
            "Casey Lund",
            "Morgan Reeve",
            "Taylor Whitfield",
            "Lucia Ferran - ES, IT\nIrina Volkova - RU\nPaulo Mendes - PT-BR",
            "Anton Berger - DE\nClaire Dubois - FR\nNina Laurent - FR",
            "THE END"
        };

        /// <summary>
        /// Starts at -1 so that the first call to Next shows entry 0.
        /// </summary>
        private int index = -1;

        Text txtLabel;
        Text txtValue;

        List<UIEntityAnimator> anims;
        Vector2 txtLabelStartPos;
        Vector2 txtValueStartPos;

        float delay = 0f;  
        
        private void Next()
        {
            index++;

            // After the 14th entry, index reaches 14 and the credits end.
            if (index >= LABELS.Length)
            {
				SquareHeroesGame.Instance.ReturnToMenu();
                Deactivate();
                return;
            }

            txtLabel.SetPositionFromScreenCoords(txtLabelStartPos);
            txtValue.SetPositionFromScreenCoords(txtValueStartPos);
            // An empty key skips the resource lookup and leaves the label blank.
            txtLabel.TextValue = string.IsNullOrEmpty(LABELS[index]) ? string.Empty : parentGame.Resources.GetString(LABELS[index]);
            txtValue.TextValue = VALUES[index];

            // Resetting delay restarts the pause that Update counts before the next scroll.
            delay = 0f;
        }

        private void OnValueAnimComplete(UIEntityAnimator animator)
        {
            Next();
        }

        private void StartAnims()
        {
            foreach (var anim in anims)
            {
                anim.StartAnimation();
            }
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            txtLabel = GetEntity<Text>("txtLabel");
            txtValue = GetEntity<Text>("txtValue");
            txtLabelStartPos = ((UIEntitySettings)txtLabel.Settings).Position;
            txtValueStartPos = ((UIEntitySettings)txtValue.Settings).Position;

            anims = new List<UIEntityAnimator>();
            anims.Add(new UIEntityAnimator(txtLabel, new Vector2(0, -0.8f), Vector2.One, SCROLL_DURATION, true, true));
            // Only the value animation gets the completion callback, so Next runs once per entry,
            // not once for each of the two texts.
            var anim2 = new UIEntityAnimator(txtValue, new Vector2(0, -0.8f), Vector2.One, SCROLL_DURATION, true, true);
            anims.Add(anim2);
            anim2.OnAnimComplete = OnValueAnimComplete;        
        }

        protected override void OnActivate()
        {
 	        base.OnActivate();

            // Resetting the index makes a reactivation start again from the first entry.
            index = -1;
            // Camera control and player input on the level screen are turned off while the credits
            // run; this screen never turns them back on.
            ParentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = true;
            ParentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = true;
            Next();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // An idle label animation is taken to mean no scroll is running, so the pause is only
            // counted between scrolls.
            if (!anims[0].IsActivated)
            {
                delay += dt;
                if(delay >= DELAY)
                {
                    StartAnims();
                }
            }
        }
    }
}
