/*
 * Lists the stored gamers that have a readable profile, or are guests, in a grid, and signs in the
 * one the player picks; buttons create, retrieve or delete heroes. Each activation rebuilds the
 * list from Gamers. It parses saved profile bytes or, when a gamer has no data, copies a matching
 * profile from the old local storage read in Initialize. It also subscribes the grid's row
 * handler, which OnDeactivate removes. Picking a row locks input and starts an asynchronous
 * sign-in whose callback either closes the screen or unlocks input again.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.Graphics;
using Gnomic.Inputs;
using Gnomic.UI;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Gnomic.Effects;
using System.Linq;
using SquareHeroes.Resources;
#endregion

namespace SquareHeroes.Menu
{
	/// <summary>
	/// This menu screen handles select an existing profile to use or creation of a new one to
	/// represent a local user for a Single Player or Multi-Player online game using Live.
	/// </summary>
	public class ProfileSelectScreen : MenuScreen
	{
        /// <summary>
        /// Creating or retrieving a profile is refused once the list holds this many entries.
        /// </summary>
        private const int MAX_PROFILES = 9;

        private MenuItem mnuProfilesGrid;
        private Grid grdProfiles;
        List<ProfileGridItem> profileList;
        bool signInDisabled;
        /// <summary>
        /// Set on the first activation, so the automatic jump to profile creation happens once per
        /// screen instance.
        /// </summary>
        bool hasBeenShown;
        bool incognito;

        /// <summary>
        /// Row data for the grid: the display name and the stored gamer it came from.
        /// </summary>
        private class ProfileGridItem
        {
            public string Name { get; set; }
            public StoredGamer StoredGamer { get; set; }
        }

        /// <summary>
        /// Profiles read from local storage once, in Initialize. A gamer with no data but a
        /// matching gamertag gets one of these copied in.
        /// </summary>
        List<SquareHeroes.Profile.PlayerProfile> oldPlayerProfiles;
        /// <summary>
        /// Static, so at most one parse-error message is shown across all instances and
        /// activations.
        /// </summary>
        static bool hasProfileParseErrorBeenShown = false;

		public List<StoredGamer> Gamers { get; set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public ProfileSelectScreen()
		{
			PassDraw = true;
			PassUpdate = true;
			// Unlike drawing and updating, input is not passed to the screens beneath.
			PassInput = false;
		}

        /// <summary>
        /// Locks or unlocks the grid and both buttons together. It is used to freeze the screen
        /// while a sign-in is in progress.
        /// </summary>
        private void EnableInput(bool enable)
        {
            mnuProfilesGrid.MenuItemEnabled = enable;
            GetEntity<MenuItem>("mnuNewProfile").MenuItemEnabled = enable;
            GetEntity<MenuItem>("mnuRetrieveProfile").MenuItemEnabled = enable;
            grdProfiles.IsEnabled = enable;
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            CanNavigateBack = true;

            mnuProfilesGrid = GetEntity<MenuItem>("mnuProfiles");
            grdProfiles = GetEntity<Grid>("grdProfiles");

            var mnuClose = GetEntity<MenuItem>("mnuClose");
            mnuClose.OnItemExecuted = ((MenuItem mi) => { Deactivate(); });

            var mnuNewProfile = GetEntity<MenuItem>("mnuNewProfile");
            mnuNewProfile.OnItemExecuted = OnNewProfilePressed;

            var mnuRetrieveProfile = GetEntity<MenuItem>("mnuRetrieveProfile");
            // Retrieving is guarded by the same profile count limit as creating.
            mnuRetrieveProfile.OnItemExecuted = ((MenuItem mi) => { if (ValidateProfileCount()) { parentGame.GetScreen<ProfileRetrieveScreen>().Activate(); } });

            oldPlayerProfiles = PlayerProfileLocalStorage.ReadPlayerProfiles();

            DefaultItem = mnuProfilesGrid;
        }


		private bool ValidateProfileCount()
		{
			// Counts the rows built by the last activation, guests included, so nine rows block
			// both create and retrieve.
			if (profileList.Count >= MAX_PROFILES)
			{
				MessageBoxHelper.Show(Strings.MessageBox_TooManyHeroes_Title,
					Strings.MessageBox_TooManyHeroes_Text,
					null, MessageBoxButtons.OK);
				return false;
			}
			return true;
		}

        private void OnNewProfilePressed(MenuItem mi)
        {
			if (ValidateProfileCount())
			{
				// Records which input device pressed the button, for use by the creation screen.
				SquareHeroesGame.Instance.NewProfileInputDevice = Input.LastNormalisedInputDevice;
				var profileCreateScreen = parentGame.GetScreen<ProfileCreateScreen>();
				profileCreateScreen.IsEditMode = false;
				profileCreateScreen.Activate();
			}
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            incognito = GnomicGame.IsNoAvi;

            profileList = new List<ProfileGridItem>();
            // Gamers must be set before activation. A gamer ends up in the list only if its data
            // parses, it is a guest, or an old local profile matches its gamertag.
            foreach (var gamer in Gamers)
            {
                if (gamer.Data != null)
                {
                    SquareHeroes.Profile.PlayerProfile p;
                    var parseResult = SquareHeroes.Profile.PlayerProfile.TryReadFromBytes(gamer.Data, out p);

                    switch (parseResult)
                    {
                        // Corrupted data and data from a newer game version are both skipped.
                        // Because of the static flag, only the first such gamer gets a message.
                        case SquareHeroes.Profile.ParseProfileResult.FailedCorrupted:
                            if (!hasProfileParseErrorBeenShown)
                            {
                                SquareHeroesGame.Instance.ShowMessage(Strings.MessageBox_ProfileParseError_Title, string.Format(Strings.MessageBox_ProfileParseError_Corrupted, gamer.Gamertag));
                            }

                            hasProfileParseErrorBeenShown = true;
                            continue;

                        case SquareHeroes.Profile.ParseProfileResult.FailedProfileForNewerVersion:
                            if (!hasProfileParseErrorBeenShown)
                            {
                                SquareHeroesGame.Instance.ShowMessage(Strings.MessageBox_ProfileParseError_Title, string.Format(Strings.MessageBox_ProfileParseError_NewerVersion, gamer.Gamertag));
                            }

                            hasProfileParseErrorBeenShown = true;
                            continue;

                        case SquareHeroes.Profile.ParseProfileResult.Success:
                            // The parsed profile goes into Tag, and ProfileRowSelected later
                            // requires it before allowing sign-in.
                            gamer.Tag = p;
                            profileList.Add(new ProfileGridItem() { Name = gamer.Gamertag, StoredGamer = gamer });
                            continue;
                    }
                }
                else
                {
                    if (Guide.GetIsGuestGamertag(gamer.Gamertag))
                    {
                        // Guests are listed with no parsed profile in Tag.
                        profileList.Add(new ProfileGridItem() { Name = gamer.Gamertag, StoredGamer = gamer });
                    }
                    else if (oldPlayerProfiles.Count > 0)
                    {
                        // Matched by exact gamertag. The match is serialised into the gamer's
                        // Data, so later activations take the parse path instead.
                        var p = oldPlayerProfiles.Find((pp) => pp.GamerTag == gamer.Gamertag);

                        if (p != null)
                        {
                            gamer.Data = p.ToBytes();
                            gamer.Tag = p;
                            profileList.Add(new ProfileGridItem() { Name = gamer.Gamertag, StoredGamer = gamer });
                        }
                    }
                }
            }

            grdProfiles.DataSource = profileList;

            // on start up, lily pad may have mouse but doesn't move it
            if (profileList.Count > 0 && Input.MouseStaticTime > 10 * 1.0f)
            {
                grdProfiles.FocusedRowId = 0;
            }

            // Added on each activation and removed in OnDeactivate.
            grdProfiles.OnSelectedRowChanged += ProfileRowSelected;

            // Column 1 of each row is treated as the delete control, and its click handler is set
            // on every rebuild.
            for (int i = 0; i < profileList.Count; ++i)
            {
                var item = grdProfiles.GetCell(i, 1) as IClickable;
                item.ClickedAction = DeleteProfileClicked;
            }

            EnableInput(true);

            // On the first activation only, and only if fewer than two profiles were found, the
            // creation screen opens straight away.
            if (!hasBeenShown)
            {
                hasBeenShown = true; // no matter what
                if (profileList.Count < 2)
                {
                    OnNewProfilePressed(null);
                }
            }
        }

        private void DeleteProfileClicked(IClickable c)
        {
            // The row is taken from the grid's focus, and nothing happens when the focus id is
            // negative.
            var selectedRow = grdProfiles.FocusedRowId;

            if (selectedRow >=0)
            {
                var profile = profileList[selectedRow];

                // Guest entries can't be deleted; the player only gets a notice.
                if (Guide.GetIsGuestGamertag(profile.Name))
                {
                    MessageBoxHelper.Show(Strings.MessageBox_DeleteGuest_Title, Strings.MessageBox_DeleteGuest_Text, null, MessageBoxButtons.OK);
                }
                else
                {
                    MessageBoxHelper.Show(Strings.MessageBox_DeleteHero_Title, string.Format(Strings.MessageBox_DeleteHero_Text, profile.Name), (MessageBoxResponse response) =>
                        {
                            if (response == MessageBoxResponse.Yes)
                            {
                                 // If the player we are trying to delete is signed in, sign him out first
                                foreach (SignedInGamer gamer in SignedInGamer.SignedInGamers)
                                {
                                    if (gamer.Gamertag == profile.Name)
                                    {
                                        Guide.SignOut(gamer);
                                        break;
                                    }
                                }
                                // The row is dropped and the grid rebound only if the local store
                                // reports that the deletion succeeded.
                                if (SignedInGamer.DeleteGamerFromLocalStore(profile.Name))
                                {
                                    profileList.Remove(profile);
                                    grdProfiles.DataSource = profileList;
                                }
                            }
                        }, MessageBoxButtons.YesNo);
                }
            }
        }

		public override void Update(float dt)
		{
			base.Update(dt);

			// once we've released the input, reenable it
			signInDisabled = false;
		}

		/// <summary>
		/// Once we've chosen profile to use then sign it in.
		/// </summary>
        private void ProfileRowSelected(Grid grd, int rowId)
        {
            // A pick is ignored when no row is chosen, when the grid item is disabled (as it is
            // during a pending sign-in), or when SignIn has run since the last Update.
            if (rowId > -1 && mnuProfilesGrid.MenuItemEnabled && !signInDisabled)
            {
                var gamer = profileList[rowId].StoredGamer;
                var hasAvi = gamer.Tag != null;

                // A row needs a parsed profile in Tag, or a guest gamertag, to sign in; any other
                // row does nothing.
                if (hasAvi || Guide.GetIsGuestGamertag(gamer.Gamertag))
                {
                    SignIn(gamer);
                }
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            // Matches the subscription in OnActivate, so handlers don't pile up across
            // activations; StopSignIn then ends any sign-in still running.
            grdProfiles.OnSelectedRowChanged -= ProfileRowSelected;

            Guide.StopSignIn();
        }

        void OnSignInCompleted(SignInResult result, string failReason)
        {
            // Cancelled and Completed both close the screen if it is still active. Failed only
            // unlocks input, and any other result changes nothing here.
            switch (result)
            {
				case SignInResult.Cancelled:
				case SignInResult.Completed:
					if (IsActivated)
					{
						// cancel and complete sign in
						Deactivate();
					}
                    break;

                case SignInResult.Failed:
                    // reenable sign in screen
                    EnableInput(true);
                    break;
            }
        }

		public void SignIn(StoredGamer storedGamer)
		{
			// ignore further sign in requests until the next update
			signInDisabled = true;

			// not selected a profile anymore
			grdProfiles.SelectedRowId = -1;

			var options = SignInOptions.None;
			if (incognito)
			{
				// locks current profile out of online system, but allows
				// us to test local co-op capability as automatically
				// ensures gamers are not the same
				options |= SignInOptions.LocalOnly;
			}

            SquareHeroesGame.Instance.signingInSteamId = null; // unknown

			// Input stays locked until OnSignInCompleted reports a failure or the screen closes.
			EnableInput(false);

			// Sign-in is asynchronous, and OnSignInCompleted receives the result.
			Guide.SignInGamer(
				storedGamer,
				"test",
				GameStatus.Instance.Options.LanguageCode,
				OnSignInCompleted,
				options);
        }
    }
}
