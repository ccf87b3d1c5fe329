/*
 * Shows the create-game menu in-game so the running scenario can be edited. It works on a clone of
 * the active scenario, relabels the buttons OK and Cancel, and shows the in-game background. It
 * hides the password field and lets screens below keep updating and drawing. Pressing play submits
 * the edited clone as a mode-change vote when a level is loaded, then closes this menu and the
 * pause screen.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Gnomic;
using Gnomic.UI;
using Microsoft.Xna.Framework.Input;
using Gnomic.Input;
using SquareHeroes.Resources;
#endregion

namespace SquareHeroes.Menu
{
    #region Edit game options menu
    class EditScenarioMenu : CreateGameMenu
    {
        #region Entities
        Text btnPlay, btnBack;
        Image background, backgroundInGame;
        #endregion

        #region Methods

        #region Initialization
        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);


            background = GetEntity<Image>("background");
            backgroundInGame = GetEntity<Image>("backgroundInGame");

            mnuPlay.OnItemExecuted = PlayButtonPressedVote;

            btnPlay = GetEntity<Text>("btnPlay");
            btnBack = GetEntity<Text>("btnBack");

            btnPlay.TextValue = Strings.MessageBox_Button_OK;
            btnBack.TextValue = Strings.MessageBox_Button_Cancel;

            background.IsVisible = false;
            backgroundInGame.IsVisible = true;

            HidePasswordField();
            PassUpdate = true;
            PassDraw = true;
        }
        #endregion

        #region Menu events
        protected override void OnActivate()
        {
            // Editing a clone leaves the live scenario untouched unless a vote applies the change.
            scenario = GameStatus.Instance.Scenario.Clone();
            base.OnActivate();
        }

        protected override bool OnConnectionTypeOptionChanged(bool inc)
        {
            // Returning false blocks any change to the connection type from this menu.
            return false;
        }

        private void PlayButtonPressedVote(MenuItem obj)
        {
            // With no level loaded, the edits are discarded and the menu simply closes.
            if (SquareHeroesGame.Instance.CurrentLevel != null)
                Voting.VoteChangeMode(scenario);
            Deactivate();
            SquareHeroesGame.Instance.HidePause();
        }
        #endregion

        #endregion
    }
    #endregion
}
