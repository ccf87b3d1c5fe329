/*
 * A five-spoke weapon wheel drawn over one player and driven by that player's menu buttons. Each
 * frame, UpdateInput copies the two button states and compares them with last frame's values. From
 * that it opens the wheel after a hold, flashes it for display only, toggles weapons, or, in
 * Gundash mode, opens the pause menu. Update maps the aim direction to a spoke, caps it at the
 * unlock level and keeps the wheel on the player's projected screen position. Releasing the button
 * while the interactive wheel is open switches to the chosen slot and closes the wheel.
 */
using System;
using System.Linq;

using Gnomic;
using Gnomic.Util;
using Gnomic.Anim;
using Gnomic.Entities;
using Gnomic.Input;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using SquareHeroes.Entities;
using SquareHeroes.Weapons;
using SquareHeroes.Menu;

namespace SquareHeroes.Hud
{
	class RadialMenu : ClipEntity
	{
		const int SPOKE_COUNT = 5;
		const float DISPLAY_ONLY_TIME = 0.6f; // seconds

		Player player;

		ClipAnim animUnlock;
		ClipAnim animSelectSlot;
		ClipAnim animWeaponSet = new ClipAnim();

		ClipAnim[] weaponAnims = new ClipAnim[SPOKE_COUNT];
		ClipAnim[] weaponAnimsBlack = new ClipAnim[SPOKE_COUNT];

		/// <summary>
		/// Narrowed through byte, so the unlock value is read in the range 0–255. Slots numbered
		/// above it count as locked.
		/// </summary>
		int UnlockLevel { get { return (byte)player.CurrentUnlock; } }
		int FirstAvailableSlot
		{
			get
			{
				// Returns the slot just before the first one that is locked or costs more ammo
				// than the player holds. For example, with unlock 3 and slot 2 too costly, it
				// returns 1. If every slot passes, it returns 4. Slot 0 is never checked.
				for (int i = 1; i < SPOKE_COUNT; i++)
				{
					if (UnlockLevel < i || (player.Weapons[i].AmmoCost > player.Ammo.Amount)) 
					{
						return i - 1;
					}
				}
				return SPOKE_COUNT - 1;
			}
		}

		/// <summary>
		/// Set while the wheel is only shown as feedback. It blocks aim selection and the
		/// release-to-switch step, and OnDeactivate clears it.
		/// </summary>
		bool isDisplayOnlyMode = false;

		/// <summary>
		/// Updated by Player so we don't need to store button state
		/// </summary>
		public RadialInputState radialInput;
		public WeaponSlot SelectedWeaponSlot;
		public Action OnRadialMenuUsedToSwitchWeapons;

		public RadialMenu(Player player)
		{
			this.player = player;
			Settings = new ClipEntitySettings();
			Settings.ActivateByDefault = false;
			Settings.ClipFile = @"Clips\UIRadial";
			ApplySettings(Settings);

			radialInput = new RadialInputState();

			// In Gundash mode, holding button 2 for this interval opens the pause menu instead of
			// the wheel.
			if (SquareHeroesGame.Instance.Config.IsGundashMode)
				radialInput.Timer.Interval = 2f;
		}

		/// <summary>
		/// Multiplied by screen height in Update, so the wheel keeps the same relative size at any
		/// resolution.
		/// </summary>
		float defaultScale = 0.00035f;

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			animUnlock = ClipInstance.Clip.AnimSet["unlock"];
			animSelectSlot = ClipInstance.Clip.AnimSet["select"];

			if (player.Profile != null) //temp because this gets initialized before player is set
				ApplyWeaponLoadoutChanges();
		}

		public void ApplyWeaponLoadoutChanges()
		{
			// Slot 0 gets no animation. Each weapon's RadialMenuAnim names its spoke, and the same
			// name plus "Black" is its locked variant.
			for (int i = 1; i < SPOKE_COUNT; i++)
			{
				var weaponSettings = player.Profile.GetCurrentWeaponInSlot((WeaponSlot)i);

				weaponAnims[i] = ClipInstance.Clip.AnimSet[weaponSettings.RadialMenuAnim];
				weaponAnimsBlack[i] = ClipInstance.Clip.AnimSet[weaponSettings.RadialMenuAnim + "Black"];
			}
		}

		public void ActivateForDisplayOnly()
		{
			// When the wheel is not active, Activate runs OnActivate, which sets the selection.
			// When it is already showing, only the highlight is moved back to the current weapon.
			if (!IsActivated)
			{
				Activate();
			}
			else
			{
				SelectedWeaponSlot = player.ActiveWeaponSlot;
				ClipInstance.CurrentAnim.SetCurrentFrame(animSelectSlot, (int)SelectedWeaponSlot);
			}

			this.isDisplayOnlyMode = true;

			Deactivate(0.5f);
		}

		protected override void OnActivate()
		{
			base.OnActivate();

            // The unlock frame index equals the slot number from FirstAvailableSlot.
            ClipInstance.CurrentAnim.SetCurrentFrame(animUnlock, FirstAvailableSlot);

			for (int i = 1; i < SPOKE_COUNT; i++)
			{
				// Spokes above UnlockLevel show the black locked variant.
				ClipInstance.Play((UnlockLevel >= i) ? weaponAnims[i] : weaponAnimsBlack[i]);
				ClipInstance.Update(0f); // to make sure it's set correctly, without blending in
			}

			SelectedWeaponSlot = player.ActiveWeaponSlot;
			ClipInstance.CurrentAnim.SetCurrentFrame(animSelectSlot, (int)SelectedWeaponSlot);
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();
			this.isDisplayOnlyMode = false;
		}

		public void UpdateInput(float dt)
		{
			// The Last fields saved at the end of this method give edge detection: a release is
			// Last true with the current value false.
			radialInput.ButtonDown = player.inputState.MenuButtonDown;
			radialInput.ButtonDown2 = player.inputState.MenuButtonDown2;
			
			// Radial menu can only be activated when the player is alive.
			if (player.IsAlive)
			{
				if (SquareHeroesGame.Instance.Config.IsGundashMode)
				{
					// Gundash mode: holding button 2 past the timer opens the pause menu, while a
					// shorter press, seen on release, shows every weapon for display only.
					if (radialInput.ButtonDown2)
					{
						radialInput.Timer.Update(dt);
						if (radialInput.Timer.Ready)
						{
							SquareHeroesGame.Instance.ShowPause(PauseMode.Paused);
							radialInput.ButtonDown2 = false; // so the pause menu does not register it				
						}
					}
					else
					{
						radialInput.Timer.Reset();
						if (radialInput.ButtonDown2Last)
						{
							player.ToggleWeaponsAll(true);
							ActivateForDisplayOnly();
						}
					}
				}
				else // Classic mode
				{
					if (radialInput.ButtonDown || radialInput.ButtonDown2)
					{
						// Classic mode: holding either button past the hold time (0.3 s) opens the
						// interactive wheel, and only if no wheel is showing.
						if (!isDisplayOnlyMode && !IsActivated)
						{
							radialInput.Timer.Update(dt);
							if (radialInput.Timer.Ready)
							{
								Activate();
								radialInput.ButtonDown = false;
								radialInput.ButtonDown2 = false;
							}
						}
					}
					else
					{
						radialInput.Timer.Reset();
						// A press released before the wheel opened is a tap. Button 1 shows all
						// weapons on the wheel, and button 2 toggles melee, with button 1 checked
						// first.
						if (!IsActivated || this.isDisplayOnlyMode)
						{
							if (radialInput.ButtonDownLast)
							{
								player.ToggleWeaponsAll(true);
								ActivateForDisplayOnly();
							}
							else if (radialInput.ButtonDown2Last)
							{
								player.ToggleWeaponWithMelee();
								// Force weapons to display on Hud
								player.Hud.AmmoBar.ForceShow();
							}
						}
						// Releasing with the interactive wheel open commits the highlighted slot.
						// The callback fires only if the active slot really changed.
						if (IsActivated && !this.isDisplayOnlyMode)
						{
							var oldSlot = player.ActiveWeaponSlot;
							player.SwitchToWeapon(SelectedWeaponSlot);

							if (OnRadialMenuUsedToSwitchWeapons != null && player.ActiveWeaponSlot != oldSlot)
								OnRadialMenuUsedToSwitchWeapons();

							Deactivate();
						}
					}
				}
			}
			radialInput.ButtonDownLast = radialInput.ButtonDown;
			radialInput.ButtonDown2Last = radialInput.ButtonDown2;
		}


		public override void Update(float dt)
		{
			base.Update(dt);
            
			// A dead player's open wheel is closed and positioning is skipped for that frame.
			if (!player.IsAlive)
			{
				if (IsActivated)
				{
					Deactivate();
					return;
				}
			}

			player.Hud.AmmoBar.ForceShow();

			if (player.IsAiming && !this.isDisplayOnlyMode)
			{
				// The angle is measured from the Y axis toward X, then shifted by half a spoke
				// (2π/10) so spoke 0 is centred on the axis. For example, aim (1,0) gives π/2,
				// plus π/5 is 0.7π, and 5·0.7π/2π = 1.75, giving index 1.
				float angle = (float)Math.Atan2(player.AimDirection.X, player.AimDirection.Y);
				if (angle < 0) angle += MathHelper.TwoPi;
				angle += MathHelper.TwoPi / SPOKE_COUNT / 2; // offset half division since spokes start at top

				// wrap around to 0
				if (angle > MathHelper.TwoPi)
				{
					angle -= MathHelper.TwoPi;
				}

				var index = Math.Max(0, (int)(SPOKE_COUNT * angle / MathHelper.TwoPi));

				// Aiming at a locked spoke selects the highest unlocked slot instead. Ammo is not
				// checked here.
				SelectedWeaponSlot = (WeaponSlot)Math.Min(index, UnlockLevel);

				ClipInstance.CurrentAnim.SetCurrentFrame(animSelectSlot, (int)SelectedWeaponSlot);
			}

			// Projects the player's 3D position onto the screen so the wheel follows them.
			Vector3 renderPos = parentScreen.Camera3D.Project(player.Position.AsVec3());
			Position = renderPos.AsVec2();
			Scale = new Vector2(defaultScale * parentScreen.ParentGame.ScreenHeight);
		}

		/// <summary>
		/// Per-player button state and hold timer. The timer defaults to 0.3 s and is replaced by 2
		/// s in Gundash mode.
		/// </summary>
		public class RadialInputState
		{
			const float BUTTON_HOLD_TIME = 0.3f; // seconds

			public bool ButtonDown = false;
			public bool ButtonDownLast = false;
			public bool ButtonDown2 = false;
			public bool ButtonDown2Last = false;
			public SimpleTimer Timer;

			public RadialInputState()
			{
				Timer = new SimpleTimer(BUTTON_HOLD_TIME);
			}
		}
	}
}
