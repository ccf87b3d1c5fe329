/*
 * A menu card that shows one player profile: a clipped animated avatar, name, level with an XP
 * bar, a platform icon and an input-device icon. Child elements are looked up by name in
 * OnPostInitialise, and every other member uses them, so that step must come first. Setting
 * CurrentProfile either fills the card or blanks it, and picks the device icon from the matching
 * player in GameStatus. Each Update advances the hat-look timer, blinks the device icon while a
 * flash is running and re-clips the avatar to the card frame. Clicks and bounds are forwarded to
 * the background button.
 */
using Gnomic;
using Gnomic.Core;
using Gnomic.Entities;
using Gnomic.Inputs;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;
using System;
using System.Linq;


namespace SquareHeroes.Menu
    {
    public class GamerCard : UIGroup, IClickable
        {
        /// <summary>
        /// Becomes true when a non-null profile is assigned. Assigning null sets it back to false
        /// and shows the signed-out face.
        /// </summary>
        public bool IsPopulated { get; private set; }

        GamerCardPlayer clipPlayer;

        ImageButton imgBackground;
        Image imgForeground;
        Text txtName;
        Text txtLevel;
        Image imgLevelBar;

        Image imgSignedOut;

        Texture2D texSignedOut;
        Texture2D texSignedOutSel;

        Texture2D texForeground;
        Texture2D texForegroundSel;

        //Any extra images, eg Steam
        Image imgSteamIcon;

        //Controller/input icons
        Image imgInputController;
        Image imgInputMouse;
        Text txtInputId;

        /// <summary>
        /// The intended visibility of each input icon is kept separately from the elements'
        /// IsVisible. This lets Update blink the icons and then restore their real state.
        /// </summary>
        bool iconVisController = false;
        bool iconVisMouse = false;
        bool iconVisTxt = false;

        /// <summary>
        /// Seconds of icon flashing left. FlashControllerIcon sets it to 1 and Update counts it
        /// down by dt.
        /// </summary>
        float flashInputIconTime;

        /// <summary>
        /// The getter reads straight from the avatar, so it needs clipPlayer to have been found in
        /// OnPostInitialise.
        /// </summary>
        public SquareHeroes.Profile.PlayerProfile CurrentProfile { get { return clipPlayer.CurrentProfile; }
            set
                {
                IsPopulated = !(value == null);

                if (IsPopulated)
                    {
                    clipPlayer.CurrentProfile = value;

                    imgBackground.Tint = value.Colour;
                    txtName.TextValue = value.GamerTag;
                    txtLevel.ClearBuilder ();
                    txtLevel.AppendNumber (value.Level);
                    RefreshLevelBar ();

                    imgSignedOut.IsVisible = false;
                    imgForeground.IsVisible = true;
                    txtName.IsVisible = true;

                    if (value.SteamId.HasValue)
                        imgSteamIcon.IsVisible = true;
                    else
                        imgSteamIcon.IsVisible = false;

                    // The device icon comes from the player in GameStatus that uses this profile.
                    // A profile with no such player shows no icon.
                    var player = GameStatus.Instance.GetPlayerByProfile (clipPlayer.CurrentProfile);

                    if (player == null)
                        {
                        SetInputDevice (null);
                        }
                    else
                        {
                        SetInputDevice (player.InputDevice);
                        }
                    }
                else
                    {
                    clipPlayer.CurrentProfile = null;

                    imgSignedOut.IsVisible = true;
                    imgForeground.IsVisible = false;
                    txtName.IsVisible = false;
                    imgSteamIcon.IsVisible = false;
                    SetInputDevice (null);
                    }
                }
            }

        internal void SetMelee (WeaponSettings weaponMelee)
            {
            // Switches the avatar to the melee weapon's animation and then plays a swing.
            clipPlayer.PlayAnim (weaponMelee.WeaponAnim);
            clipPlayer.SwingMelee ();
            }

        internal void SetWeapon (WeaponSettings weapon)
            {
            clipPlayer.PlayAnim (weapon.WeaponAnim);
            // The attack animation is optional, and a null or empty name skips it.
            if (!String.IsNullOrEmpty (weapon.AttackAnim))
                clipPlayer.PlayAnim (weapon.AttackAnim);
            clipPlayer.Smile ();
            }

        internal void SetHat (Profile.HatDef hat)
            {
            clipPlayer.PlayAnim (hat.Anim);
            clipPlayer.Smile ();

            // Aims the eyes at -π/2 radians, toward the hat, and restarts lookAtHatTimer. While
            // that timer runs, SetPlayerLookAt ignores the cursor.
            clipPlayer.SetEyeRotationTarget ((float)-Math.PI / 2);
            lookAtHatTimer.Reset ();
            }

        internal void Smile ()
            {
            clipPlayer.Smile ();
            }

        //Tints the background border
        public void UpdateColour()
            {
            // Precondition: a profile must be assigned, because CurrentProfile.Colour is read
            // directly.
            imgBackground.Tint = CurrentProfile.Colour;
            clipPlayer.Refresh ();
            }

        public void ChangeInputDevice (InputDevice dvc)
            {
            // The new device is shown and flashed only if GameStatus has a player for this
            // profile. Otherwise the icons are hidden.
            var player = GameStatus.Instance.GetPlayerByProfile (clipPlayer.CurrentProfile);

            if (player == null)
                {
                SetInputDevice (null);
                }
            else
                {
                SetInputDevice (dvc);
                FlashControllerIcon ();
                }
            }

        /// <summary>
        /// Sets both the element visibility and the matching iconVis flags, so a flash in progress
        /// ends in the right state. The range checks rely on AI1 to AI4, XboxController1 to 4 and
        /// SteamController1 to 4 each being consecutive in the enum. A device outside every listed
        /// case leaves the icons as they were.
        /// </summary>
        void SetInputDevice (InputDevice? dvc)
            {
            if (dvc == null ||
                dvc == InputDevice.Cutscene ||
                (dvc >= InputDevice.AI1 && dvc <= InputDevice.AI4))
                {//Not something we need an icon for

                imgInputMouse.IsVisible = false;
                imgInputController.IsVisible = false;
                txtInputId.IsVisible = false;

                iconVisMouse = false;
                iconVisController = false;
                iconVisTxt= false;
                }
            else if (dvc == InputDevice.KeyboardMouseDvorak || dvc == InputDevice.KeyboardMouseQwerty)
                {
                imgInputMouse.IsVisible = true;
                imgInputController.IsVisible = false;
                txtInputId.IsVisible = false;

                iconVisMouse = true;
                iconVisController = false;
                iconVisTxt = false;
                }
            else if (dvc >= InputDevice.XboxController1 && dvc <= InputDevice.XboxController4)
                {
                imgInputMouse.IsVisible = false;
                imgInputController.IsVisible = true;
                txtInputId.IsVisible = true;

                iconVisMouse = false;
                iconVisController = true;
                iconVisTxt = true;

                txtInputId.ClearBuilder ();
                // Xbox pads are numbered from 1, so XboxController3 shows 3.
                txtInputId.AppendNumber (1 + ((int)dvc - (int)InputDevice.XboxController1));
                }
            else if (dvc >= InputDevice.SteamController1 && dvc <= InputDevice.SteamController4)
                {
                imgInputMouse.IsVisible = false;
                imgInputController.IsVisible = true;
                txtInputId.IsVisible = true;

                iconVisMouse = false;
                iconVisController = true;
                iconVisTxt = true;

                txtInputId.ClearBuilder ();
                // Steam controllers are numbered after all Xbox pads in use. For example, with two
                // Xbox players, SteamController1 shows 2 + 1 + 0 = 3.
                txtInputId.AppendNumber (GetXboxControllerCount() + 1 + ((int)dvc - (int)InputDevice.SteamController1));
                }
            }

        /// <summary>
        /// Counts the players in GameStatus whose device is an Xbox pad. The count offsets the
        /// Steam controller numbers.
        /// </summary>
        int GetXboxControllerCount()
            {
            int count = 0;
            foreach (var player in GameStatus.Instance.Players)
                {
                if (player.InputDevice >= InputDevice.XboxController1 && player.InputDevice <= InputDevice.XboxController4)
                    count++;
                }
            return count;
            }


        public override void OnPostInitialise ()
            {
            base.OnPostInitialise ();

            clipPlayer = base.GetChildByName<GamerCardPlayer> ("clipProfile", true);

            //Called seperately from UIEntities because we don't know what is being put in this slot at when we are initialised
            imgBackground = base.GetChildByName<ImageButton> ("imgBackground", true);
            imgForeground = base.GetChildByName<Image> ("imgForeground", true);
            txtName = base.GetChildByName<Text> ("txtName", true);
            txtLevel = base.GetChildByName<Text> ("txtLevel", true);
            imgLevelBar = base.GetChildByName<Image> ("imgLevelBar", true);
            imgSignedOut = base.GetChildByName<Image> ("imgSignedOut", true);

            // The textures set in content are kept as the unselected look. The selected variants
            // are loaded once here, and OnMenuItemSelectionChanged swaps between the two.
            texForeground = imgForeground.Texture;
            texForegroundSel = base.ParentScreen.GameContent.Load<Texture2D> ("UI\\MenuMain\\ProfileCard_FrontSelect");

            texSignedOut = imgSignedOut.Texture;
            texSignedOutSel = base.ParentScreen.GameContent.Load<Texture2D> ("UI\\MenuMain\\ProfileCard_BackSelect");

            imgSteamIcon = base.GetChildByName<Image> ("imgSteamIcon", true);

            imgInputController = base.GetChildByName<Image> ("imgInputController", true);
            imgInputMouse = base.GetChildByName<Image> ("imgInputMouse", true);
            txtInputId = base.GetChildByName<Text> ("txtInputId", true);
            }

        public override void OnMenuItemSelectionChanged (bool isSelected)
            {
            base.OnMenuItemSelectionChanged (isSelected);


            // Both faces swap together, so whichever one is visible shows the highlight.
            imgForeground.Texture = isSelected ? texForegroundSel : texForeground;
            imgSignedOut.Texture = isSelected ? texSignedOutSel : texSignedOut;
            }

        internal void Refresh ()
            {
            // Has the same precondition as UpdateColour: a profile must be assigned.
            clipPlayer.Refresh ();
            imgBackground.Tint = CurrentProfile.Colour;
            RefreshLevelBar ();
            }

        void RefreshLevelBar()
            {
            if (CurrentProfile == null)
                return;

            // Scales only the width, multiplying the content scale by the profile's progress
            // fraction. For example, a content X scale of 2 with a fraction of 0.25 gives 0.5, and
            // the height is unchanged.
            Vector2 barWidth = imgLevelBar.DefaultSettingsScale;
            imgLevelBar.Scale = new Vector2 (barWidth.X * CurrentProfile.ProportionToNextLevel, barWidth.Y);
            }

        /// <summary>
        /// Shows an explicit level and XP instead of the profile's values. The bar is scaled as in
        /// RefreshLevelBar, but the fraction is computed from the arguments.
        /// </summary>
        public void SetLevelAndXP(int level, int xp)
            {
            if (CurrentProfile == null)
                return;

            txtLevel.ClearBuilder ();
            txtLevel.AppendNumber (level);

            Vector2 barWidth = imgLevelBar.DefaultSettingsScale;
            imgLevelBar.Scale = new Vector2 (barWidth.X * SquareHeroes.Profile.PlayerProfile.GetProportionToNextLevel(level,xp), barWidth.Y);
            }

        /// <summary>
        /// SetHat resets this timer and Update advances it. While it is not Ready, SetPlayerLookAt
        /// does nothing.
        /// </summary>
        SimpleTimer lookAtHatTimer = new SimpleTimer (1.5f);

        public void SetPlayerLookAt (Vector2 pixelPos)
            {
            if (lookAtHatTimer.Ready)
                {
                // The angle is taken from the avatar's position to pixelPos, so both must be in
                // the same pixel space.
                clipPlayer.SetEyeRotationTarget (VectorUtils.GetRotationAngle (pixelPos - clipPlayer.Position));
                }
            }

        /// <summary>
        /// Click and mouse-down handling are delegated to the background button, so the card is hit
        /// through that button.
        /// </summary>
        public Action<IClickable> ClickedAction
            {
            get
                {
                return imgBackground.ClickedAction;
                }
            set
                {
                imgBackground.ClickedAction = value;
                }
            }

        public Action<IClickable> MouseDownAction
            {
            get
                {
                return imgBackground.MouseDownAction;
                }
            set
                {
                imgBackground.MouseDownAction = value;
                }
            }

        public Rectangle DestRectForClick
            {
            // The hit area and the card's bounds both use the background's rectangle.
            get { return imgBackground.DestRect; }
            }

        public override Rectangle DestRect
            {
            get { return imgBackground.DestRect; }
            }

        /// <summary>
        /// Tint is routed only to the signed-out image. The profile colour is applied to the
        /// background separately.
        /// </summary>
        public override Color Tint
            {
            get
                {
                return imgSignedOut.Tint;
                }
            set
                {
                imgSignedOut.Tint = value;
                }
            }

        public void FlashControllerIcon ()
            {
            flashInputIconTime = 1;
            }

        public override void Update (float dt)
            {
            base.Update (dt);

            if (!lookAtHatTimer.Ready)
                {
                lookAtHatTimer.Update (dt);
                }

            if (flashInputIconTime > 0)
                {//Flashing
                // The parity of the whole part of time × 8 flips every 0.125 s. For example, 1.0
                // gives 8 (visible) and 0.9 gives 7 (hidden), so a one-second flash blinks four
                // times.
                bool isVis = ((int)(flashInputIconTime * 8) % 2) == 0;

                // An icon that should not show at all stays hidden whatever the blink phase.
                imgInputMouse.IsVisible = iconVisMouse ? isVis : false;
                imgInputController.IsVisible = iconVisController ? isVis : false;
                txtInputId.IsVisible = iconVisTxt ? isVis : false;

                flashInputIconTime -= dt;
                }
            else
                {
                // Once flashing ends, the real visibility is restored from the flags.
                imgInputMouse.IsVisible = iconVisMouse;
                imgInputController.IsVisible = iconVisController;
                txtInputId.IsVisible = iconVisTxt;
                }

            //Clip the avatar to fit the card
            Rectangle r = DestRect;

            //constants from graphic
            int border = (int)(0.067f * r.Width);
            int topborder = (int)(0.06136f * r.Height);
            // Shrinks the clip by the frame border on each side plus 2 pixels. For a 300×440 card
            // that is 20 + 2 horizontally and 26 + 2 vertically.
            r.Inflate (-border - 2, -topborder - 2);

            // Set every frame, so the clip follows the card if it moves or resizes.
            clipPlayer.ClippingRect = r;
            }
        }
    }
