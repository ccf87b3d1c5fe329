/*
 * An overlay where a player picks the red or blue team. Layout settings are loaded and cloned
 * once. Each activation rewrites the live settings from those clones shifted by Offset, finds the
 * player with the profile's gamertag in the current level, shows that player's team and focuses
 * OK. Toggling the option only flips IsRed and recolours the panel, and OK applies the choice to
 * the player and closes.
 */
using Gnomic;
using Gnomic.Core;
using Gnomic.Entities;
using Gnomic.Inputs;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using System;
using System.Collections.Generic;

namespace SquareHeroes.Menu
    {
    public class TeamSelectScreen : MenuScreen
        {
        Text txtTeam;
        Text txtNamePlate;
        Image namePlate;

        Image imgTeam;

        MenuItem mnuOK;
        MenuOptionItem mnuTeam;

        PlayerProfile currentProfile;
        public Color NamePlateTint { set { namePlate.Tint = value; } }
        public String NamePlateText { set { txtNamePlate.TextValue = value; } }

        public PlayerProfile CurrentProfile { set { currentProfile = value; } }

        public Vector2 Offset;

        Player currentPlayer;

        public bool IsRed { get; private set; }

        public static readonly Color BlueTeamTint = new Color (40, 40, 255);
        public static readonly Color RedTeamTint = new Color (255, 40, 40);

        /// <summary>
        /// Holds one entry per ObjectSettings item, in the same order, with null where the setting
        /// is not a UI setting. OnActivate relies on these indices lining up.
        /// </summary>
        List<EntitySettings> backupSettings = new List<EntitySettings> ();
        public TeamSelectScreen()
            {
            this.PassDraw = true;
            this.PassUpdate = true;
            this.PassInput = true;
            }

        public override void Initialize (GnomicGame game)
            {
            base.Initialize (game);

            txtTeam = base.GetEntity<Text> ("txtTeam");
            txtNamePlate = base.GetEntity<Text> ("txtPlayerName");

            namePlate = base.GetEntity<Image> ("namePlate");
            imgTeam = base.GetEntity<Image> ("teamBG");

            mnuTeam = base.GetEntity<MenuOptionItem> ("mnuTeam");
            mnuTeam.OnOptionChanged = OnTeamChanged;


            mnuOK = base.GetEntity<MenuItem> ("mnuOK");
            mnuOK.OnItemExecuted = OnOKPressed;
            }

        protected override void LoadObjectSettings ()
            {
            ContentTracker content = this.ParentGame.Content as ContentTracker;

            // Settings from the file are appended to ObjectSettings, and every entry is then
            // copied. Each activation can therefore start from the unshifted layout.
            var fromContent = content.LoadFromData<List<EntitySettings>> (this.ObjectSettingsFile);
            ObjectSettings.AddRange (fromContent);

            foreach (var setting in ObjectSettings)
                {
                var uiSetting = setting as UIEntitySettings;
                if (uiSetting == null)
                    {
                    backupSettings.Add (null);
                    }
                else
                    {
                    // The clone stays untouched and OnActivate transforms from it into the live
                    // setting. Repeated activations therefore do not stack offsets.
                    backupSettings.Add (uiSetting.Clone () as UIEntitySettings);
                    }
                }
            }


        void OnOKPressed(MenuItem mi)
            {
            var newTeam = IsRed ? Faction.Red : Faction.Blue;

            // The team switches only when the choice differs, so pressing OK on the current team
            // just closes the screen.
            if (currentPlayer.Faction != newTeam)
                {
                currentPlayer.SwitchTeamsTo (newTeam, true);
                }

            Deactivate ();
            }

        private bool OnTeamChanged (MenuOptionItem item, bool increment)
            {
            // With only two teams, either direction on the option just flips the flag.
            IsRed = !IsRed;
            UpdateTeamUI ();
            return true;
            }

        void UpdateTeamUI()
            {
            imgTeam.Tint = IsRed ? RedTeamTint : BlueTeamTint;
            txtTeam.TextValue = IsRed ? Resources.Strings.Red : Resources.Strings.Blue;
            }

        protected override void OnActivate ()
            {

            // The transform runs before base.OnActivate, so the shifted layout is in place as the
            // screen activates.
            for (int i = 0; i < backupSettings.Count; i++)
                {
                var uiBackup = backupSettings [i] as UIEntitySettings;
                if (uiBackup != null)
                    {
                    var uiSetting = ObjectSettings [i] as UIEntitySettings;
                    uiBackup.Transform (uiSetting, Vector2.One, Offset);
                    }
                }

            base.OnActivate ();
            // Precondition: CurrentProfile has been set. If no player in the level has this
            // gamertag, the screen closes at once.
            if (SquareHeroesGame.Instance.CurrentLevel.TryGetPlayerByGamertag (currentProfile.GamerTag, out currentPlayer))
                {
                // Takes the player's own profile object in place of the one passed in.
                currentProfile = currentPlayer.Profile;
                IsRed = currentPlayer.Faction == Faction.Red;
                UpdateTeamUI ();
                }
            else
                {
                Deactivate ();
                }

            // Focus starts on OK.
            SetSelectedItem (mnuOK.MenuItemId, MenuInputs.YES, true);
            }
        }
    }
