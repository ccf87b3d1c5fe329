/*
 * Menu screen for editing a player profile: hat, melee weapon, colour, controller and name. Hats
 * and available melee weapons are each shown through four menu items and images that act as a
 * scrolling window; startPosHats and startPosMelees hold the list index of the first visible
 * entry, so visible slot i shows entry startPos + i. Selecting a slot shows its name and stats or
 * unlock text; executing an unlocked slot writes the choice into CurrentProfile and updates the
 * gamer card. CurrentProfile must be assigned before activation, and OK saves all profiles and
 * closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnomic;
using Gnomic.Inputs;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu
{
	/// <summary>
	/// Both windows assume at least four entries in their lists, since every slot is filled from
	/// startPos + i.
	/// </summary>
	class ProfileEditScreen : MenuScreen
	{
		GamerCard gamerCard;
		List<MenuItem> menuItemsMelees = new List<MenuItem>();
		List<Image> imagesMelees = new List<Image>();
		List<MenuItem> menuItemsHats = new List<MenuItem>();
		List<Image> imagesHats = new List<Image>();
		List<MeleeWeaponSettings> melees;
		Vector2 defaultSizeMelee;
		int startPosMelees = 0;
		Vector2 defaultSizeHat;
		int startPosHats = 0;
		Text txtItemName;
		Text txtItemStats;
		public PlayerProfile CurrentProfile;
		MenuItem mnuSetController;
		
		public ProfileEditScreen()
		{
			PassUpdate = true;
		}
		
		public override void Initialize(GnomicGame game)
		{
			base.Initialize(game);
			
			mnuSetController = GetEntity<MenuItem>("mnuSetController");
			mnuSetController.OnItemExecuted = OnSetController;
			GetEntity<MenuItem>("mnuOK").OnItemExecuted = OnOK;
			GetEntity<MenuItem>("mnuEditName").OnItemExecuted = OnEditHero;
			GetEntity<MenuItem>("mnuMeleeLeft").OnItemExecuted = mi => OnMeleesMoved(-1);
			GetEntity<MenuItem>("mnuMeleeRight").OnItemExecuted = mi => OnMeleesMoved(+1);
			GetEntity<MenuItem>("mnuHatLeft").OnItemExecuted = mi => OnHatsMoved(-1);
			GetEntity<MenuItem>("mnuHatRight").OnItemExecuted = mi => OnHatsMoved(+1);
			
			// assign card
			gamerCard = GetEntity<GamerCard>();
			
			// melee weapon items and graphics
			melees = new List<MeleeWeaponSettings>(from sett in PlayerProfile.Weapons where sett.WeaponSlot == WeaponSlot.Melee && sett.IsAvailable select (MeleeWeaponSettings) sett);
			for(int i = 0; i < 4; i++)
			{
				var mi = GetEntity<MenuItem>("mnuMelee"+i);
				mi.OnItemExecuted = MeleeToggled;
				menuItemsMelees.Add(mi);
				imagesMelees.Add(GetEntity<Image>("imgMelee"+i));
			}
			defaultSizeMelee = imagesMelees[0].Settings.Size;
			// hat items and graphics
			for(int i = 0; i < 4; i++)
			{
				var mi = GetEntity<MenuItem>("mnuHat"+i);
				mi.OnItemExecuted = HatToggled;
				menuItemsHats.Add(mi);
				imagesHats.Add(GetEntity<Image>("imgHat"+i));
			}
			defaultSizeHat = imagesHats[0].Settings.Size;
			// colour slider
			GetEntity<Slider>("btnColourSlider").OnValueChanged += ProfileEditScreen_OnColourValueChanged;
			
			txtItemName  = GetEntity<Text>("txtItemName");
			txtItemStats = GetEntity<Text>("txtItemStats");
		}
		
		// called from item base class
		internal bool OnUnhandledProfileItemInput(ProfileMenuItem mni, MenuInputs menuInput)
		{
			// left/right inputs move list if unhandled by navigation in parent class
			int oldHats = startPosHats;
			int oldMelees = startPosMelees;
			if(menuItemsHats[0] == mni && menuInput == MenuInputs.Left)
			{
				OnHatsMoved(-1);
			}
			else if(menuItemsHats[menuItemsHats.Count-1] == mni && menuInput == MenuInputs.Right)
			{
				OnHatsMoved(+1);
			}
			else if(menuItemsMelees[0] == mni && menuInput == MenuInputs.Left)
			{
				OnMeleesMoved(-1);
			}
			else if(menuItemsMelees[menuItemsMelees.Count-1] == mni && menuInput == MenuInputs.Right)
			{
				OnMeleesMoved(+1);
			}
			// Reports true only when a window actually scrolled, so input at either end of a list,
			// where clamping keeps the position, returns false.
			return oldHats != startPosHats || oldMelees != startPosMelees;
		}
		
		void OnHatsMoved(int offset)
		{
			// Clamps the window so its four slots stay inside the list. Example: 10 hats, start 5,
			// offset +4 gives min(max(9,0), 6) = 6.
			startPosHats = Math.Min(Math.Max(startPosHats + offset, 0), PlayerProfile.Hats.Count - menuItemsHats.Count);
			UpdateHatImages();
			int ind = menuItemsHats.IndexOf(CurrentItem);
			// If the selected item is a hat slot, its text is refreshed because a different hat
			// now sits under it.
			if(ind >= 0) UpdateItemTextHat(startPosHats + ind);
		}
		
		void OnMeleesMoved(int offset)
		{
			startPosMelees = Math.Min(Math.Max(startPosMelees + offset, 0), melees.Count - menuItemsMelees.Count);
			UpdateMeleeImages();
			int ind = menuItemsMelees.IndexOf(CurrentItem);
			if(ind >= 0) UpdateItemTextMelee(startPosMelees + ind);
		}
		
		void ProfileEditScreen_OnColourValueChanged(Slider slider)
		{
			gamerCard.CurrentProfile.Colour = PlayerProfile.GetColourFromHue(slider.SliderProportion);
			gamerCard.UpdateColour();
		}
		
		protected override void OnActivate()
		{
			base.OnActivate();
			gamerCard.CurrentProfile = CurrentProfile;
			// The slider is set from one minus the profile colour's hue.
			GetEntity<Slider>("btnColourSlider").SliderProportion = 1-ColourUtils.GetHue(CurrentProfile.Colour);
			// Starts the window at the equipped hat, or at the last full window when that hat is
			// near the end. Example: 10 hats with hat 8 equipped gives start 6, so it shows in the
			// third slot.
			startPosHats = Math.Min(PlayerProfile.Hats.Count - menuItemsHats.Count, CurrentProfile.Hat);
			UpdateHatImages();
			startPosMelees = Math.Min(melees.Count - menuItemsMelees.Count, CurrentProfile.Loadout.Slot1);
			UpdateMeleeImages();
			ClearItemText();
			gamerCard.Refresh();
			GetEntity<Text>("demoText").IsVisible = true;
			GetEntity<Image>("demoBG").IsVisible = true;
			// refresh controllers
			PCGamepadManager.RefreshPads(true);
		}
		
		void ClearItemText()
		{
			txtItemName.TextValue = string.Empty;
			txtItemStats.TextValue = string.Empty;
		}
		
		void UpdateItemTextHat(int hatId)
		{
			var hat = PlayerProfile.Hats[hatId];
			txtItemName.TextValue = parentGame.Resources.GetString(hat.Name);
			if(hat.IsUnlockedBy(CurrentProfile))
				txtItemStats.TextValue = hat.GetUnlockText(false) + "\n" + hat.Perks.GetPerkText();
			else
				txtItemStats.TextValue = hat.GetUnlockText(true);
		}
		
		void UpdateItemTextMelee(int meleeId)
		{
			var weap = melees[meleeId];
			txtItemName.TextValue  = parentGame.Resources.GetString(weap.WeaponName);
			if(weap.IsUnlockedBy(CurrentProfile))
				txtItemStats.TextValue = weap.GetStatsText();
			else
				txtItemStats.TextValue = weap.GetUnlockText();
		}
		
		// assign the last used controller to this player and update gamerCard accordingly
		void OnSetController(MenuItem mi)
		{
			// The profile being edited must belong to a current player, since playerInst is used
			// without a null check.
			var playerInst = GameStatus.Instance.GetPlayerByProfile(gamerCard.CurrentProfile);
			var newInputDevice = Input.LastNormalisedInputDevice;
			PlayerInstanceSettings playerToClear = null;
			// find prior owner of the new controller
			foreach(var player in GameStatus.Instance.Players)
			{
				if(player.InputDevice == newInputDevice)
				{
					playerToClear = player;
					break;
				}
			}

			// swap controller if there was a prior owner
			if(playerToClear != null && playerToClear != playerInst)
				playerToClear.InputDevice = playerInst.InputDevice;
			playerInst.InputDevice = newInputDevice;
			
			// update card
			gamerCard.ChangeInputDevice(newInputDevice);
		}
		
		void OnEditHero(MenuItem obj)
		{
			var pcs = parentGame.GetScreen<ProfileCreateScreen>();
			pcs.IsEditMode = true;
			pcs.EditModeName = CurrentProfile.GamerTag;
			var signedInGamer = SignedInGamer.SignedInGamers.FirstOrDefault(g => g.Gamertag == CurrentProfile.GamerTag);
			pcs.EditModeEmail = signedInGamer != null ? signedInGamer.Email : string.Empty;
			pcs.Activate();
			// The handler is removed again in OnEditHeroDone, so it runs once per edit.
			pcs.OnDeactivated += OnEditHeroDone;
		}
		
		void OnEditHeroDone(GameScreen gs)
		{
			var pcs = parentGame.GetScreen<ProfileCreateScreen>();
			pcs.OnDeactivated -= OnEditHeroDone;
			
			if(pcs.IsEditModeSuccess)
			{
				var prevName = CurrentProfile.GamerTag;
				// On success the new name goes into the profile and, if a player uses this
				// profile, into that player's name as well.
				CurrentProfile.GamerTag = pcs.EditModeName;
				var playerInst = GameStatus.Instance.GetPlayerByProfile(CurrentProfile);
				if(playerInst != null)
					playerInst.PlayerName = CurrentProfile.GamerTag;
				
				foreach(var gamer in SignedInGamer.SignedInGamers)
				{
					if(gamer.Gamertag == CurrentProfile.GamerTag)
					{
						// The serialized profile is stored on the signed-in gamer that now carries
						// the new tag, then the local entry under the old name is deleted.
						gamer.GamerData = CurrentProfile.ToBytes();
						break;
					}
				}
				SignedInGamer.DeleteGamerFromLocalStore(prevName);
				Microsoft.Xna.Framework.Net.NetworkSession.AddUpdateGamerData();
				
				gamerCard.CurrentProfile = CurrentProfile;
				gamerCard.Smile();
			}
		}
		
		void OnOK(MenuItem obj)
		{
			SquareHeroesGame.Instance.PersistPlayerProfiles();
			Deactivate(0.1f);
		}
		
		public override void SetSelectedItem(int itemId, MenuInputs fromDirection = 0, bool silently = false)
		{
			base.SetSelectedItem(itemId, fromDirection, silently);
			
			// move player in card
			if(CurrentItem == null)
			{
				ClearItemText();
				return;
			}
			// The gamer card's character looks towards the centre of whichever item is selected.
			var cr = CurrentItem.ItemRect.Center;
			gamerCard.SetPlayerLookAt(new Vector2(cr.X, cr.Y));
			
			// update item stats
			int hatInd = menuItemsHats.IndexOf(CurrentItem);
			if(hatInd >= 0)
				UpdateItemTextHat(startPosHats + hatInd);
			else
			{
				int meleeInd = menuItemsMelees.IndexOf(CurrentItem);
				if(meleeInd >= 0)
					UpdateItemTextMelee(startPosMelees + meleeInd);
				else
				{
					if(CurrentItem == mnuSetController)
					{
						txtItemName.TextValue = string.Empty;
						txtItemStats.TextValue = Strings.ProfileEditMenu_ControllerMessage;
					}
					else
						ClearItemText();
				}
			}
		}
		
		void UpdateMeleeImages()
		{
			for(int i = 0; i < imagesMelees.Count; ++i)
			{
				var weap = melees[startPosMelees + i];
				// Locked weapons are still listed but drawn with a black tint.
				bool unlocked = (CurrentProfile != null && weap.IsUnlockedBy(CurrentProfile));
				
				// The slot is marked toggled when its list index equals the profile's Slot1 value.
				menuItemsMelees[i].ToggleItem(startPosMelees + i == CurrentProfile.Loadout.Slot1);
				
				var img = imagesMelees[i];
				img.Tint = unlocked ? Color.White : Color.Black;
				img.SourceRect = PlayerSheet.GetGraphicRect(weap.WeaponGraphicName);
				img.Settings.Size = PlayerSheet.GetScreenSizeMelee(weap.WeaponGraphicName, defaultSizeMelee);
				img.OnSettingsTransformed();
			}
		}
		
		void MeleeToggled(MenuItem toggled)
		{
			var ind = menuItemsMelees.IndexOf(toggled);
			var weap = melees[startPosMelees + ind];
			bool unlocked = (CurrentProfile != null && weap.IsUnlockedBy(CurrentProfile));
			// Locked weapons cannot be equipped; executing them has no effect.
			if(!unlocked) return;
			
			gamerCard.SetMelee(weap);
			
			foreach(var mi in menuItemsMelees)
				mi.ToggleItem(mi == toggled);
			
			// The profile stores the weapon's SlotId rather than its position in the melee list.
			CurrentProfile.Loadout.Slot1 = (byte) weap.SlotId;
		}
		
		void UpdateHatImages()
		{
			for(int i = 0; i < imagesHats.Count; ++i)
			{
				var hat = PlayerProfile.Hats[startPosHats + i];
				bool unlocked = (CurrentProfile != null && hat.IsUnlockedBy(CurrentProfile));
				
				menuItemsHats[i].ToggleItem(startPosHats + i == CurrentProfile.Hat);
				
				var img = imagesHats[i];
				img.Tint = unlocked ? Color.White : Color.Black;
				img.SourceRect = PlayerSheet.GetGraphicRect(hat.Graphic);
				img.Settings.Size = PlayerSheet.GetScreenSizeHat(hat.Graphic, defaultSizeHat * 0.85f);
				img.OnSettingsTransformed();
			}
		}
		
		void HatToggled(MenuItem toggled)
		{
			var ind = menuItemsHats.IndexOf(toggled);
			int itemId = startPosHats + ind;
			var hat = PlayerProfile.Hats[itemId];
			bool unlocked = (CurrentProfile != null && hat.IsUnlockedBy(CurrentProfile));
			if(!unlocked) return;
			
			ushort hatId = (ushort) (startPosHats + ind); 
			// Re-executing the hat already equipped changes nothing.
			if(CurrentProfile.Hat != hatId)
			{
				gamerCard.SetHat(hat);
				
				foreach(var mi in menuItemsHats)
					mi.ToggleItem(mi == toggled);
				
				CurrentProfile.Hat = hatId;
			}
		}
		
		public override void Update(float dt)
		{
			base.Update(dt);
			
			// cursor left/right
			if(menuItemsHats.Contains(CurrentItem))
			{
				// The shoulder buttons page the window by four, the number of visible slots,
				// clamped by OnHatsMoved or OnMeleesMoved.
				if(Input.ButtonJustDownMapped(MappedButtons.LeftShoulder))
					OnHatsMoved(-4);
				else if(Input.ButtonJustDownMapped(MappedButtons.RightShoulder))
					OnHatsMoved(+4);
			}
			else if(menuItemsMelees.Contains(CurrentItem))
			{
				if(Input.ButtonJustDownMapped(MappedButtons.LeftShoulder))
					OnMeleesMoved(-4);
				else if(Input.ButtonJustDownMapped(MappedButtons.RightShoulder))
					OnMeleesMoved(+4);
			}
			
			// quick exit
			if(SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this && Input.ButtonJustDownMapped(MappedButtons.B))
				OnOK(null);
		}
	}
}
