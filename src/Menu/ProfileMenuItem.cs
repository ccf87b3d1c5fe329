namespace SquareHeroes.Menu
{
    using Gnomic;
    using Gnomic.Util;
    using Gnomic.UI;
    using Gnomic.Inputs;

    /// <summary>
    /// Menu item on the profile edit screen that passes input it does not handle itself on to that screen.
    /// </summary>
    public class ProfileMenuItem : MenuItem
    {
        /// <summary>
        /// Override to handle input for each item.
        /// </summary>
        /// <param name="menuInput"></param>
        protected override bool HandleMenuInput(MenuInputs menuInput)
        {            
            bool retVal = base.HandleMenuInput(menuInput);
            if (!retVal)
            {
                // Every child class of MenuItem extends mabye-handlable input to the parent class.
                ProfileEditScreen parent = this.parentScreen as ProfileEditScreen;
                if (parent.OnUnhandledProfileItemInput(this, menuInput))
                {
                    retVal = true;

                    // The selection sound plays only when the screen actually handled the input,
                    // and only if a sound name is set.
                    if (!string.IsNullOrEmpty(MenuScreen.SfxItemSelected))
                    {
                        this.parentScreen.ParentGame.Audio.Play(MenuScreen.SfxItemSelected);
                    }
                }
            }
            return retVal;            
        }
    }
}
