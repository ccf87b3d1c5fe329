using System;
using Gnomic;
using Gnomic.Inputs;
using Gnomic.UI;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Profile;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu
{
    /// <summary>
    /// Screen where a player types a hero name and an e-mail address, either to create a new hero
    /// and sign it in or, with IsEditMode, to rename a hero or change its e-mail.
    /// </summary>
    public class ProfileCreateScreen : MenuScreen
    {
        private const int MIN_GAMETAG_LENGTH = 3;
        private const int MAX_GAMETAG_LENGTH = 15;

        private TextInput txtNameInput;
        private TextInput txtEmailInput;

        public bool IsEditMode { get; set; }
        public string EditModeName { get; set; }
        public string EditModeEmail { get; set; }
        /// <summary>
        /// Set when an edit renamed the hero; the caller then moves the profile to the new name.
        /// </summary>
        public bool IsEditModeSuccess { get; set; }

        public ProfileCreateScreen()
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
            this.txtEmailInput = GetEntity<TextInput>("txtEmailInput");
            MenuItem mnuName = GetEntity<MenuItem>("mnuName");
            MenuItem mnuEmail = GetEntity<MenuItem>("mnuEmail");
            MenuItem mnuOK = GetEntity<MenuItem>("mnuOK");

            mnuName.OnItemExecuted = (mi) => this.txtNameInput.SetFocus();
            mnuEmail.OnItemExecuted = (mi) => this.txtEmailInput.SetFocus();
            mnuOK.OnItemExecuted = OnOKClicked;
            GetEntity<MenuItem>("mnuCancel").OnItemExecuted = (mi) => Deactivate();

            // Tabbing forward goes name -> e-mail -> OK.
            this.txtNameInput.OnTabMoveFocus = (fwd) =>
            {
                if (fwd)
                {
                    SetSelectedItem(mnuEmail.MenuItemId, MenuInputs.None, false);
                    this.txtEmailInput.SetFocus();
                }
            };
            this.txtEmailInput.OnTabMoveFocus = (fwd) =>
            {
                if (fwd)
                {
                    SetSelectedItem(mnuOK.MenuItemId, MenuInputs.None, false);
                }
            };

            DefaultItem = mnuName;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            IsEditModeSuccess = false;
            this.txtNameInput.TextValue = IsEditMode ? EditModeName : "";
            this.txtEmailInput.TextValue = IsEditMode ? (EditModeEmail ?? "") : "";
            this.txtNameInput.SetFocus();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            this.txtNameInput.RemoveFocus();
            this.txtEmailInput.RemoveFocus();
        }

        /// <summary>
        /// A hero name has 3 to 15 letters, digits, spaces, '-' or '_', starts with a letter or
        /// digit and is not the guest name. Shows a message when it fails.
        /// </summary>
        public static bool ValidateNewGametag(string gametag)
        {
            if (string.IsNullOrWhiteSpace(gametag))
            {
                MessageBoxHelper.Show(Strings.MessageBox_ProfileNameRequried_Title, Strings.MessageBox_ProfileNameRequried_Text);
                return false;
            }

            bool valid = gametag.Length >= MIN_GAMETAG_LENGTH && gametag.Length <= MAX_GAMETAG_LENGTH
                && char.IsLetterOrDigit(gametag[0]) && !Guide.GetIsGuestGamertag(gametag);
            foreach (char c in gametag)
            {
                valid &= char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_';
            }

            if (!valid)
            {
                MessageBoxHelper.Show(Strings.MessageBox_InvalidGametag_Title, Strings.MessageBox_InvalidGametag_Text);
            }
            return valid;
        }

        /// <summary>
        /// One '@' with text before it and a dotted domain after it, no spaces. Shows a message
        /// when it fails.
        /// </summary>
        public static bool ValidateEmail(string email)
        {
            int at = email == null ? -1 : email.IndexOf('@');
            bool valid = at > 0 && at == email.LastIndexOf('@') && email.IndexOf(' ') < 0
                && email.IndexOf('.', at) > at + 1 && !email.EndsWith(".");

            if (!valid)
            {
                MessageBoxHelper.Show(Strings.MessageBox_InvalidEmail_Title, Strings.MessageBox_InvalidEmail_Text);
            }
            return valid;
        }

        /// <summary>
        /// The e-mail may be left empty. A failed check or a taken name keeps the screen open.
        /// </summary>
        private void OnOKClicked(MenuItem mi)
        {
            string name = this.txtNameInput.TextValue.Trim();
            string email = this.txtEmailInput.TextValue.Trim();
            this.txtNameInput.TextValue = name;
            this.txtEmailInput.TextValue = email;

            if (!ValidateNewGametag(name) || (email.Length > 0 && !ValidateEmail(email)))
                return;

            if (IsEditMode)
            {
                bool renamed = !string.Equals(name, EditModeName, StringComparison.OrdinalIgnoreCase);
                if (!Guide.RenameStoredGamer(EditModeName, name, email))
                {
                    ShowNameTaken(name);
                    return;
                }
                if (renamed)
                    EditModeName = name;
                EditModeEmail = email;
                IsEditModeSuccess = renamed;
                Deactivate();
            }
            else
            {
                StoredGamer storedGamer = Guide.CreateStoredGamer(name, email);
                if (storedGamer == null)
                {
                    ShowNameTaken(name);
                    return;
                }
                storedGamer.Data = PlayerProfile.CreateDefault(storedGamer.Gamertag).ToBytes();
                Guide.PersistGamers();
                Deactivate();
                // The select screen signs the new hero in and closes when that completes.
                parentGame.GetScreen<ProfileSelectScreen>().SignIn(storedGamer);
            }
        }

        private static void ShowNameTaken(string name)
        {
            MessageBoxHelper.Show(Strings.MessageBox_GametagTaken_Title, string.Format(Strings.MessageBox_GametagTaken_Text, name));
        }
    }
}
