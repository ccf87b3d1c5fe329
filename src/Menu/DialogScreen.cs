using Gnomic;
using Gnomic.Anim;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Menu
{
    /// <summary>
    /// Screen for displaying menu-driven (if any) dialog and visuals. Disables input in the level.
    /// </summary>
    class DialogScreen : GameScreen
    {

        public DialogScreen()
        {
            base.PassDraw   = true;
            base.PassUpdate = true;
            // Blocking PassInput stops menu input from reaching screens below. The level's own
            // player and camera input is switched off separately in OnActivate.
            base.PassInput  = false; // disable input to lower screens/level.
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // GetScreen is called once per flag. A LevelScreen has to be registered whenever this
            // dialog activates or deactivates.
            this.ParentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = true;
            this.ParentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // The flags are cleared unconditionally, so a dialog closing here re-enables level
            // input even if something else had disabled it.
            this.ParentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = false;
            this.ParentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = false;
        }
    }
}
