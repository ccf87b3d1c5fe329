/*
 * Asks for a gametag or email address and requests the matching profile. OK trims the entry and
 * checks it with the ProfileCreateScreen validators. It then disables the screen's input and calls
 * Guide.RetrieveProfile with two callbacks. Failures that can be retried (profile missing, name
 * required, sign-in timeout) turn input back on; other failures, and a sign-in success or cancel,
 * close the screen. A successful profile request also closes an active ProfileSelectScreen and
 * clears the name.
 */
using System;
using System.Linq;
using Gnomic;
using Gnomic.Inputs;
using Gnomic.Rendering;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
namespace SquareHeroes.Menu
{
	public class ProfileRetrieveScreen : MenuScreen

	{
		private TextInput txtNameInput;
		private bool gamepadPressedSinceActivate;
		
		public ProfileRetrieveScreen()
		{
			PassDraw = true;
			PassUpdate = true;
			PassInput = false;
		}
		
		public override void Initialize(GnomicGame game)
		{
			base.Initialize(game);
			CanNavigateBack = true;
			this.txtNameInput = GetEntity<TextInput>("txtNameInput");
			
			GetEntity<ImageButton>("imgNameBG").ClickedAction = delegate(IClickable c)
			{
				this.txtNameInput.SetFocus();
			};
			
			this.txtNameInput.OnTabMoveFocus = (fwd) =>
			{
				if (fwd)
				{
					SetSelectedItem(GetEntity<MenuItem>("mnuOK").MenuItemId, MenuInputs.None, false);
				}
			};
			
			GetEntity<MenuItem>("mnuName").OnItemExecuted = delegate(MenuItem itm) 
			{
				this.txtNameInput.SetFocus();
			};
			
			GetEntity<MenuItem>("mnuOK").OnItemExecuted = delegate(MenuItem mni) 
			{
				// Writes the trimmed text back into the field, so whitespace-only entry counts as
				// empty and nothing is sent.
				this.txtNameInput.TextValue = this.txtNameInput.TextValue.Trim();
				string gametag = this.txtNameInput.TextValue;
				if (!string.IsNullOrEmpty(gametag))
				{
					// Any text containing "@" is checked as an email; everything else is checked
					// as a gametag. An entry that fails validation leaves input enabled.
					if (gametag.Contains("@"))
					{
						// This is an email address
						gametag = gametag.Trim();
						if (!ProfileCreateScreen.ValidateEmail(gametag))
						    return;
					}
					else
					{
						// This is a gametag
						if (!ProfileCreateScreen.ValidateNewGametag(gametag))
						    return;
					}
					
					// Blocks further submissions while the request is pending. One of the
					// callbacks must turn input back on or close the screen.
					EnableInput(false);
					Guide.RetrieveProfile(this.txtNameInput.TextValue, "test", GameStatus.Instance.Options.LanguageCode, OnRequestProfileCallback, OnSignInCompleted);
				}
			};		
			
			GetEntity<MenuItem>("mnuCancel").OnItemExecuted = delegate(MenuItem mni) 
			{
				Deactivate();
			};
			
			DefaultItem = GetEntity<MenuItem>("mnuName");
		}
		
		protected override void OnActivate()
		{
			base.OnActivate();
			EnableInput(true);
			gamepadPressedSinceActivate = false;
		}
		
		private void OnGamepadTextEntered(bool success, string text)
		{
			if (success)
			{
				this.txtNameInput.TextValue = text;
			}
		}
		
		/// <summary>
		/// Toggles screen input together with the three menu items, so nothing can be clicked or
		/// navigated while disabled.
		/// </summary>
		private void EnableInput(bool enable)
		{
			HandleInput = enable;
			GetEntity<MenuItem>("mnuOK").MenuItemEnabled = enable;
			GetEntity<MenuItem>("mnuCancel").MenuItemEnabled = enable;
			GetEntity<MenuItem>("mnuName").MenuItemEnabled = enable;
		}
		
		protected override void OnDeactivate()
		{
			base.OnDeactivate();
			// An index of -1 clears the selection, so no item stays highlighted after the screen
			// closes.
			SetSelectedItem(-1, MenuInputs.None, false);
		}
		
		private void OnRequestProfileCallback(RequestProfileResult result, string otherFailureReason)
		{
		    switch (result)
		    {
			    case RequestProfileResult.FailureProfileDoesNotExist:
				{
					MessageBoxHelper.Show(Strings.MessageBox_ProfileNotFound_Title, Strings.MessageBox_ProfileNotFound_Text);
					// The user can correct the name and try again, so the screen stays open.
					EnableInput(true);
					break;
				}
				case RequestProfileResult.FailureCanNotRetrieveProfile:
				{
					MessageBoxHelper.Show(Strings.MessageBox_CannotRetrieveProfile_Title, Strings.MessageBox_CannotRetrieveProfile_Text);
					Deactivate();
					break;
				}
				case RequestProfileResult.FailureEmailSent:
				{
					MessageBoxHelper.Show(Strings.MessageBox_EmailSent_Title, Strings.MessageBox_EmailSent_Text);
					Deactivate();
					break;
				}
				case RequestProfileResult.FailureNameRequired:
				{
					MessageBoxHelper.Show(Strings.MessageBox_ProfileNameRequried_Title, Strings.MessageBox_ProfileNameRequried_Text);
					EnableInput(true);
					break;
				}
				case RequestProfileResult.FailureOther:
				{
					MessageBoxHelper.Show(Strings.MessageBox_Error_Title, otherFailureReason);
					Deactivate();
					break;
				}
			    // The screen stays open after this; closing it is left to OnSignInCompleted.
			    case RequestProfileResult.Success:
				{
					// Close the select profile screen just in case we are under it
					SquareHeroesGame game = SquareHeroesGame.Instance;
					ProfileSelectScreen s = game.GetScreen<ProfileSelectScreen>();
					if (s != null && s.IsActivated)
						s.Deactivate();
					// Clear the entered name
					this.txtNameInput.TextValue = "";
					break;
				}
			}
			
		}
		
		private void OnSignInCompleted(SignInResult result, string failReason)
		{
			switch (result)
			{
				case SignInResult.Success:
					// Deactivate is guarded by IsActivated because the screen may already have
					// been closed by another result.
					if (IsActivated)
						Deactivate();
					break;
				case SignInResult.Cancel:
					if (IsActivated)
						Deactivate();
					break;
				case SignInResult.Timeout:
					// A timeout re-enables input so the user can submit again.
					EnableInput(true);
					break;
			}
		}
		
		public override void Update(float dt)
		{
			base.Update (dt);
		}
	}
}
