/*
 * Prompts for a network game password. OK passes the typed text to
 * FindNetworkGamesMenu.JoinSelectedGame and closes the screen; Cancel clears the text and closes.
 * Clicking the field's background or executing the password item refocuses the text input.
 */
using Gnomic;
using Gnomic.Inputs;
using Gnomic.Rendering;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
namespace SquareHeroes.Menu
{
	public class PasswordInputScreen : MenuScreen
	{
		private TextInput txtPassword;
		private Text txtPasswordLabel;
		private MenuItem btnPasswordOK;
		private MenuItem btnPasswordCancel;
		private MenuItem mnuPassword;
		private Image bgPassword;
		private ImageButton txtPasswordBG;
		private bool gamepadPressedSinceActivate;

		public override void Initialize(GnomicGame game)
		{
			base.Initialize(game);
			this.mnuPassword = GetEntity<MenuItem>("mnuPassword");
			this.btnPasswordOK = GetEntity<MenuItem>("mnuPasswordOK");
			this.btnPasswordCancel = GetEntity<MenuItem>("mnuPasswordCancel");
			this.btnPasswordOK.OnItemExecuted = (mi) => OnPasswordOKClick(mi);
			this.btnPasswordCancel.OnItemExecuted = (mi) => OnPasswordCancelClick(mi);
			this.txtPasswordLabel = GetEntity<Text>("txtPasswordLabel");
			this.txtPassword = GetEntity<TextInput>("txtPassword");
			this.txtPasswordBG = GetEntity<ImageButton>("txtPasswordBG");
			this.bgPassword = GetEntity<Image>("bgPassword");
			
			this.txtPasswordBG.ClickedAction = (c) =>
			{
				this.txtPassword.SetFocus();
			};
			
			this.mnuPassword.OnItemExecuted = (itm) =>
			{
				this.txtPassword.SetFocus();
			};
			
			// Tabbing forward moves the selection to OK when it is enabled and to Cancel
			// otherwise. Tabbing backward does nothing.
			this.txtPassword.OnTabMoveFocus = (fwd) =>
			{
				if (fwd)
				{
					if (this.btnPasswordOK.MenuItemEnabled)
					{
						SetSelectedItem(this.btnPasswordOK.MenuItemId, MenuInputs.None, false);
					}
					else
					{
						SetSelectedItem(this.btnPasswordCancel.MenuItemId, MenuInputs.None, false);
					}
				}
			};
			
			PassDraw = true;
		}
		
		protected override void OnActivate()
		{
			base.OnActivate();
			this.gamepadPressedSinceActivate = false;
			// Starts with the password item selected and the field focused, so typing works at
			// once.
			SetSelectedItem(this.mnuPassword.MenuItemId, MenuInputs.None, false);
			this.txtPassword.SetFocus();
		}
		
		public override void Deactivate(float timer)
		{
			base.Deactivate(timer);
			// Drops keyboard focus so the hidden field stops taking keystrokes.
			this.txtPassword.RemoveFocus();
		}
		
		private void OnPasswordOKClick(MenuItem mi)
		{
			parentGame.GetScreen<FindNetworkGamesMenu>().JoinSelectedGame(txtPassword.TextValue);
			Deactivate();
		}
		
		private void OnPasswordCancelClick(MenuItem mi)
		{
			if (txtPassword.TextLength > 0)
				txtPassword.ClearBuilder();
			
			Deactivate();
		}

		public override void Update(float dt)
		{
			base.Update (dt);
			// Re-evaluated every frame, so OK is only usable while the field is shown and holds at
			// least one character.
			btnPasswordOK.MenuItemEnabled = txtPassword.IsVisible && txtPassword.TextLength > 0;
		}
		
	}
}
