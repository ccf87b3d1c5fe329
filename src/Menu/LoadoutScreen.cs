/*
 * Shows one player's four weapon slots and lets them cycle each slot through the weapons that
 * belong to it, storing the choice as an index in the profile's loadout. Initialize binds the
 * named UI entities and groups the profile's weapon list by slot. Each activation shifts the
 * layout by Offset and refreshes the slot images and detail texts from CurrentProfile. Changing an
 * option, moving the selection and readying all go through UpdateWeaponSlotGui and
 * UpdateItemNameAndStats. Leaving a slot that holds a locked weapon steps its index back, and
 * readying saves the profiles and applies the loadout to the matching in-level player.
 */
#region Using Statements
using System.Collections.Generic;
using System.Linq;
using Gnomic;
using Gnomic.Core;
using Gnomic.Effects;
using Gnomic.Entities;
using Gnomic.Framework.Audio;
using Gnomic.Inputs;
using Gnomic.Physics;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;
#endregion

namespace SquareHeroes.Menu
{
	/// <summary>
	/// Lets a player choose the weapon in each loadout slot.
	/// </summary>
	public class LoadoutScreen : MenuScreen
	{
        /// <summary>
        /// Tinted from the profile colour on each activation.
        /// </summary>
        public Image NamePlate { get; private set; }
        private Image hatImage;
        /// <summary>
        /// Size of the heavy-slot image as loaded. Every slot's weapon image is fitted within 90%
        /// of it, so the base size stays fixed however often a slot is redrawn.
        /// </summary>
        private Vector2 defaultWeaponImageSize;

		private MenuItem mnuReady;

        /// <summary>
        /// The weapons of PlayerProfile.Weapons grouped by slot, kept in list order. A loadout slot
        /// value is an index into the matching list.
        /// </summary>
        private Dictionary<WeaponSlot, List<WeaponSettings>> weaponsBySlot = new Dictionary<WeaponSlot, List<WeaponSettings>>(WeaponSlotEqualityComparer.Instance);
        /// <summary>
        /// The image entity for each slot, looked up by the name "weapon" followed by the slot's
        /// numeric value.
        /// </summary>
        private Dictionary<WeaponSlot, Image> weaponImages = new Dictionary<WeaponSlot, Image>(WeaponSlotEqualityComparer.Instance);

        private MenuOptionItem mnuWeapon1;
        private MenuOptionItem mnuWeapon2;
        private MenuOptionItem mnuWeapon3;
        private MenuOptionItem mnuWeapon4;
        
        private Text txtWeaponName;
        private Text txtWeaponInfo;
        private Text txtWeaponCost;
        private Text txtWeaponAmmo;

        private Image imgCoin;
        private Image imgAmmo;

        /// <summary>
        /// Must be set before activation, because OnActivate and every slot update read it.
        /// </summary>
        public PlayerProfile CurrentProfile;
        public Vector2 Offset; // Where this player's loadout is positioned

        public TeamSelectScreen TeamSelectScreen;

        /// <summary>
        /// Holds one entry per ObjectSettings entry, in the same order: a clone of each UI setting
        /// as loaded, or null for a non-UI setting.
        /// </summary>
        List<EntitySettings> backupSettings = new List<EntitySettings>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public LoadoutScreen()
        {
            // Drawing, updating and input are all passed through, so screens beneath this one keep
            // running while it is shown.
            PassDraw = true;
            PassUpdate = true;
            PassInput = true;
        }

		public override void Initialize(GnomicGame game)
		{
			base.Initialize(game);

            mnuReady = GetEntity<MenuItem>("mnuReady");
            mnuReady.OnItemExecuted = OnReady;

            mnuWeapon1 = GetEntity<MenuOptionItem>("mnuWeapon1");
            // All four weapon options share one handler, which recovers the slot from the item's
            // name.
            mnuWeapon1.OnOptionChanged = OnWeaponChanged;

            mnuWeapon2 = GetEntity<MenuOptionItem>("mnuWeapon2");
            mnuWeapon2.OnOptionChanged = OnWeaponChanged;

            mnuWeapon3 = GetEntity<MenuOptionItem>("mnuWeapon3");
            mnuWeapon3.OnOptionChanged = OnWeaponChanged;

            mnuWeapon4 = GetEntity<MenuOptionItem>("mnuWeapon4");
            mnuWeapon4.OnOptionChanged = OnWeaponChanged;

            txtWeaponName = GetEntity<Text>("txtWeaponName");
            txtWeaponInfo = GetEntity<Text>("txtWeaponInfo");
            txtWeaponCost = GetEntity<Text>("txtWeaponCost");
            txtWeaponAmmo = GetEntity<Text>("txtWeaponAmmo");

            imgCoin = GetEntity<Image>("imgCoin");
            imgAmmo = GetEntity<Image>("imgAmmo");

            NamePlate = GetEntity<Image>("namePlate");

            // These calls must run before defaultWeaponImageSize is read below, because that
            // lookup needs weaponImages to be filled.
            InitSlotItems(WeaponSlot.Light);
            InitSlotItems(WeaponSlot.Heavy);
            InitSlotItems(WeaponSlot.Explosive);
            InitSlotItems(WeaponSlot.Special);

            hatImage = GetEntity<Image>("hat");

            defaultWeaponImageSize = weaponImages[WeaponSlot.Heavy].Settings.Size;
		}

        private void InitSlotItems(WeaponSlot slot)
        {
            // The order of PlayerProfile.Weapons is kept, so the indices stored in the loadout
            // depend on it.
            weaponsBySlot[slot] = PlayerProfile.Weapons.Where(w => w.WeaponSlot == slot).ToList();
            // The slot's byte value gives the entity name. For example, a slot value of 2 looks up
            // "weapon2".
            weaponImages[slot] = GetEntity<Image>(string.Format("weapon{0}", (byte)slot));
        }

        protected override void LoadObjectSettings()
        {
            var content = ParentGame.Content as ContentTracker;
            var fromContent = content.LoadFromData<List<EntitySettings>>(ObjectSettingsFile);
            ObjectSettings.AddRange(fromContent);
            // Runs over every setting and appends one entry per setting, which keeps
            // backupSettings aligned by index with ObjectSettings.
            foreach (var setting in ObjectSettings)
            {
                var uiSetting = setting as UIEntitySettings;
                if (uiSetting == null)
                    backupSettings.Add(null);
                else
                    backupSettings.Add(uiSetting.Clone() as UIEntitySettings);    
            }
        }
        
        protected override void OnActivate()
        {
            // Each activation rewrites the live UI settings from the clones taken at load time,
            // scaled by one and shifted by Offset. The shift therefore starts from the loaded
            // positions instead of adding to the previous activation's.
            for (var i = 0; i < backupSettings.Count; i++)
            {
                var uiBackup = backupSettings[i] as UIEntitySettings;
                if (uiBackup != null)
                {
                    var uiSetting = ObjectSettings[i] as UIEntitySettings;
                    uiBackup.Transform(uiSetting, Vector2.One, Offset);
                }
            }
			base.OnActivate();
			
			// update GUI to what the current profile is
			GetEntity<Text>("txtPlayerName").TextValue = CurrentProfile.GamerTag;
			// The plate colour is the profile colour passed through ColourUtils.AdjustHSV with the
			// factors 1, 1.1 and 1.3.
			GetEntity<Image>("namePlate").Tint = ColourUtils.AdjustHSV(CurrentProfile.Colour, 1, 1.1f, 1.3f);
			UpdateGuiFromProfile();
		}

        public override void SetSelectedItem(int itemId, MenuInputs direction = default(MenuInputs), bool silently = false)
		{
            // CurrentItem is still the row being left here, because the base call below changes
            // the selection. A locked weapon in that row's slot is therefore stepped back before
            // the selection moves.
            if (CurrentItem == mnuWeapon1)
            {
                EnsureSlotValid(WeaponSlot.Light);
            }

            if (CurrentItem == mnuWeapon2)
            {
                EnsureSlotValid(WeaponSlot.Heavy);
            }

            if (CurrentItem == mnuWeapon3)
            {
                EnsureSlotValid(WeaponSlot.Explosive);
            }

            if (CurrentItem == mnuWeapon4)
            {
                EnsureSlotValid(WeaponSlot.Special);
            }
            
            // The selection changes here, and the details are refreshed afterwards so that they
            // describe the newly selected row.
            base.SetSelectedItem(itemId,direction, silently);
           
			// show weapon details
			UpdateItemNameAndStats();
		}

        /// <summary>
        /// Steps the slot index down by one until the current weapon is unlocked or index zero is
        /// reached; index zero is kept even if it is locked. Example: indices 0 and 1 unlocked, 2
        /// and 3 locked, value 3 goes to 2, then to 1, and stops at 1.
        /// </summary>
        private void EnsureSlotValid(WeaponSlot slot)
        {
            bool changed = false;

            // if locked, auto-switch to an unlocked weapon in the slot
            while (!CurrentProfile.GetCurrentWeaponInSlot(slot).IsUnlockedBy(CurrentProfile))
            {
                int valueCount = CurrentProfile.Loadout.GetSlotValue(slot);
                if (valueCount == 0)
                {
                    break;
                }
                
                changed = true;
                valueCount--;
                CurrentProfile.Loadout.SetSlotValue(slot, valueCount);
            }

            // Only an actual change redraws the slot and re-enables the Ready item.
            if (changed)
            {
                UpdateWeaponSlotGui(slot);
                mnuReady.MenuItemEnabled = true;  
            }
        }
        
        void UpdateGuiFromProfile()
		{   
            UpdateWeaponSlotGui(WeaponSlot.Light);
            UpdateWeaponSlotGui(WeaponSlot.Heavy);
            UpdateWeaponSlotGui(WeaponSlot.Explosive);
            UpdateWeaponSlotGui(WeaponSlot.Special);

			UpdateItemNameAndStats();
		}

		void UpdateItemNameAndStats()
		{
            // The details are hidden when nothing is selected or the Ready item is selected.
            if (CurrentItem != null && CurrentItem != mnuReady)
            {
                txtWeaponName.IsVisible = true;
                txtWeaponInfo.IsVisible = true;

                int weaponSlotId;
                // The slot comes from the last character of the item's name: "mnuWeapon3" yields
                // 3, which is cast directly to WeaponSlot. A name that doesn't end in a digit
                // leaves the detail texts as they were.
                if (int.TryParse(CurrentItem.Name.Substring(CurrentItem.Name.Length - 1), out weaponSlotId))
                {
                    var weaponSettings = CurrentProfile.GetCurrentWeaponInSlot((WeaponSlot)weaponSlotId);

                    txtWeaponName.TextValue = parentGame.Resources.GetString(weaponSettings.WeaponName);

                    // A locked weapon shows how to unlock it instead of its stats.
                    if (weaponSettings.IsUnlockedBy(CurrentProfile))
                    {
                        txtWeaponInfo.TextValue = weaponSettings.GetStatsText();
                    }
                    else
                    {
                        txtWeaponInfo.TextValue = weaponSettings.GetUnlockText();
                    }

                    // The cost text and coin icon appear only for a slot id above zero.
                    txtWeaponCost.IsVisible = weaponSlotId > 0;
                    imgCoin.IsVisible = weaponSlotId > 0;

                    if (weaponSlotId > 0)
                    {
                        txtWeaponCost.ClearBuilder();
                        txtWeaponCost.AppendNumber(weaponSettings.LootCost);
                    }

                    // The ammo line shows only when the cost line shows and the weapon's ammo cost
                    // is positive. The text follows the image's visibility.
                    imgAmmo.IsVisible = weaponSlotId > 0 && weaponSettings.AmmoCost > 0;
                    txtWeaponAmmo.IsVisible = imgAmmo.IsVisible;

                    if (imgAmmo.IsVisible)
                    {
                        txtWeaponAmmo.ClearBuilder();
                        txtWeaponAmmo.AppendNumber(weaponSettings.AmmoCost);
                    }
                }

            }
            else
            {
                txtWeaponName.IsVisible = false;
                txtWeaponInfo.IsVisible = false;
                txtWeaponCost.IsVisible = false;
                txtWeaponAmmo.IsVisible = false;
                imgCoin.IsVisible = false;
                imgAmmo.IsVisible = false;
            }
		}

        /// <summary>
        /// Redraws one slot: the image is tinted black when the weapon is locked and white
        /// otherwise, takes the weapon's sprite rectangle, and is sized from 90% of
        /// defaultWeaponImageSize. OnSettingsTransformed is called after Settings.Size is changed.
        /// </summary>
        void UpdateWeaponSlotGui(WeaponSlot slot)
        {
            var profileWeapon = CurrentProfile.GetCurrentWeaponInSlot(slot);

            bool locked = CurrentProfile == null || !profileWeapon.IsUnlockedBy(CurrentProfile);

            var image = weaponImages[slot];
            image.Tint = locked ? Color.Black : Color.White;
            image.SourceRect = PlayerSheet.GetGraphicRect(profileWeapon.WeaponGraphicName);
            image.Settings.Size = PlayerSheet.GetScreenSizeWeapon(profileWeapon.WeaponGraphicName, defaultWeaponImageSize * 0.9f);
            image.OnSettingsTransformed();
        }

        /// <summary>
        /// Checks all four slots the same way leaving each row would, then runs the Ready path with
        /// no menu item.
        /// </summary>
        internal void ForceReady()
        {
            EnsureSlotValid(WeaponSlot.Light);
            EnsureSlotValid(WeaponSlot.Heavy);
            EnsureSlotValid(WeaponSlot.Explosive);
            EnsureSlotValid(WeaponSlot.Special);

            OnReady(null);
        }

        private void OnReady(MenuItem obj)
        {
            // The profiles are saved before any player is updated.
            SquareHeroesGame.Instance.PersistPlayerProfiles();

            if (SquareHeroesGame.Instance.CurrentLevel != null)
            {
                foreach (var player in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
                {
                    // Players are matched to this screen by profile reference. Each match applies
                    // the loadout and, in a network game, sends the change to the other players.
                    if (player.Profile == CurrentProfile)
                    {
                        player.ApplyLoadoutChanges();

                        if (GameStatus.Instance.IsNetworkGame)
                        {
                            Network.SendLoadoutChanged(player);
                        }
                    }
                }
            }
            
            Deactivate(0.1f);
        }

		private bool OnHatChanged(MenuOptionItem item, bool increment)
		{
			// modular increment based on increment option above
			int val = CurrentProfile.Hat;
			val += (increment ? 1 : -1) + PlayerProfile.Hats.Count;
			val %= PlayerProfile.Hats.Count;
			CurrentProfile.Hat = (ushort)val;
			
			// update GUI as name will change
			UpdateItemNameAndStats();

			return true;
		}

		private bool OnWeaponChanged(MenuOptionItem item, bool increment)
		{
            // The slot is parsed from the option's name, as in UpdateItemNameAndStats. There is no
            // lock check here, so locked weapons are still stepped onto and shown black.
            var weaponSlotId = int.Parse(item.Name.Substring(item.Name.Length - 1));
            var slot = (WeaponSlot)weaponSlotId;

            // modular increment based on increment option on our list
            var availableWeapons = weaponsBySlot[slot];
			int weaponValue = CurrentProfile.Loadout.GetSlotValue(slot);
			// Adding the list count before the modulo keeps the value non-negative, because C# %
			// keeps the sign of the dividend. With 5 weapons: index 0 decremented gives 0 - 1 + 5
			// = 4, and 4 % 5 = 4; index 4 incremented gives 4 + 1 + 5 = 10, and 10 % 5 = 0.
			weaponValue += (increment ? 1 : -1) + availableWeapons.Count;
			weaponValue %= availableWeapons.Count;
            CurrentProfile.Loadout.SetSlotValue(slot, weaponValue);

            // update GUI
            UpdateWeaponSlotGui(slot);
			
            // update GUI as name will change
			UpdateItemNameAndStats();

			return true;
		}

		public override void Update(float dt)
		{
			base.Update(dt);
		}
  	}
}
