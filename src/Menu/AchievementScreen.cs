/*
 * Shows a popup naming an achievement, the player's gamer tag and the achievement's icon. It
 * passes input, drawing, updating and focus to the screens beneath it, so play continues
 * underneath. While it is active, it keeps pulling itself back to the top of the screen stack.
 */
using System.Linq;
using Gnomic;
using Gnomic.Graphics;

using Gnomic.Graphics.Sprites;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Gnomic.Diagnostics;
using Gnomic.Entities;

using Gnomic.Animation;
using Gnomic.UI;


using Microsoft.Xna.Framework.Input;
using Gnomic.Inputs;
using SquareHeroes.Profile;
using SquareHeroes.Entities;


namespace SquareHeroes.Menu
{
    public class AchievementScreen : GameScreen
    {
        Text txtName;
        Text txtAchievement;
        Image icon;
        Vector2 iconScreenSize;

        UnlocksScreen unlocksScreen;

        public AchievementScreen()
        {
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            // The Pass flags let the screens below keep drawing, updating and receiving input and
            // focus. Because HandleInput is false, the popup never consumes input itself.
            this.PassInput = true;
            this.PassDraw = true;
            this.PassUpdate = true;
            this.PassFocus = true;
            this.HandleInput = false;

            this.txtName = this.GetEntity<Text>("txtName");
            this.txtAchievement = this.GetEntity<Text>("txtAchievement");
            this.icon = this.GetEntity<Image>("imgIcon");
            // The designer-set icon size is kept as the base, so that each achievement's icon is
            // scaled from the same size and not from the last one shown.
            this.iconScreenSize = icon.Settings.Size;

            this.unlocksScreen = SquareHeroesGame.Instance.GetScreen<UnlocksScreen>();
        }

        public void SetAcheivement(Achievement achievement, PlayerProfile profile)
        {
            // The builder is cleared first so repeated calls don't pile up text, giving e.g.
            // "ACHIEVEMENT - " followed by the gamer tag.
            txtName.ClearBuilder();
            txtName.Append("ACHIEVEMENT - ");
            txtName.Append(profile.GamerTag);
            txtAchievement.TextValue = achievement.Name;

            icon.SourceRect = PlayerSheet.GetGraphicRect(achievement.Graphic);
            // The icon is sized from the stored base size and the graphic. OnSettingsTransformed
            // then applies the changed Size.
            icon.Settings.Size = PlayerSheet.GetScreenSizeHat(achievement.Graphic, this.iconScreenSize);
            icon.OnSettingsTransformed();
        }

        protected override void OnActivate()
        {
            base.OnActivate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (IsActivated)
            {
                var topScreen = parentGame.GetTopScreen();
                // If another screen has come on top, the popup moves back to the front, except
                // over fade and notification screens. This lets fades and notifications still
                // cover it.
                if (topScreen != this)
                {
                    if (topScreen.GetType() != typeof(FadeScreen) && topScreen.GetType() != typeof(NotificationScreen))
                    {
                        this.BringToFront();
                    }
                }
            }
        }

    }
}
