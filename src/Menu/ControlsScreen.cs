/*
 * Shows the current gamepad and keyboard bindings and opens an editor for either one. Each time
 * the screen gains focus, the label text is rebuilt from the options, so it reflects bindings
 * changed in the edit screen. The static helpers turn a binding into display text. They look up
 * the key or button bound to an action, then map it to a short label, giving an empty string when
 * nothing is bound. Which background shows depends on whether a level is loaded, and cancel closes
 * the screen only when it is the top focused screen.
 */
using Gnomic;
using Gnomic.Graphics;

using Gnomic.Graphics.Sprites;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Gnomic.Diagnostics;
using Gnomic.Entities;

using Gnomic.Animation;
using Gnomic.UI;


using Microsoft.Xna.Framework.Input;
using Gnomic.Inputs;
using SquareHeroes.Entities;
using SquareHeroes.Resources;


namespace SquareHeroes.Menu
{
    public class ControlsScreen : MenuScreen
    {
        /// <summary>
        /// Only one of these two backgrounds is visible, chosen on activation by whether a level is
        /// loaded.
        /// </summary>
        Image background;
        Image backgroundInGame;

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            this.GetEntity<MenuItem>("mnuOk").OnItemExecuted = OnOkClicked;
            this.GetEntity<MenuItem>("mnuEditController").OnItemExecuted = this.OnEditControllerClicked;
            this.GetEntity<MenuItem>("mnuEditKeys").OnItemExecuted = this.OnEditKeysClicked;

            this.background = this.GetEntity<Image>("background");
            this.backgroundInGame = this.GetEntity<Image>("backgroundInGame");

            // Screens beneath keep drawing and updating but get no input while this menu is open.
            this.PassDraw = true;
            this.PassUpdate = true;
            this.PassInput = false;
        }

        /// <summary>
        /// The lookup runs in reverse: it finds which action is bound to a gamepad button, then
        /// returns that action's translated name. It returns an empty string when the button has no
        /// action.
        /// </summary>
        string GetInputNameForButton(GamePadButton button)
        {
            PlayerInputs? input = GameStatus.Instance.Options.GetInputForButton(button);
            if (input != null)
            {
                return input.Value.GetTranslatedValue(SquareHeroesGame.Instance.Resources, false);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the display name of the keyboard or mouse key bound to an action. It returns
        /// empty when nothing is bound.
        /// </summary>
        internal static string GetKeyNameForInput(PlayerInputs input)
        {
            ButtonGeneric? key = GameStatus.Instance.Options.GetInputKey(input);

            if (key == null)
                return string.Empty;

            // This compares enum values, so any key whose numeric value is greater than
            // MouseRight's gets an empty label. Only members at or before MouseRight in the enum
            // declaration produce text.
            if ((int)key.Value > (int)ButtonGeneric.MouseRight)
                return string.Empty;

            return GetInputKeyDisplayName(key.Value);
        }

        /// <summary>
        /// Mouse buttons use localized strings, and digits, arrows and punctuation keys map to
        /// short symbols. Every other key falls through to the enum member's own name, so a member
        /// called Space is shown as "Space".
        /// </summary>
        internal static string GetInputKeyDisplayName(ButtonGeneric key)
        {
            switch (key)
            {
                case ButtonGeneric.MouseLeft:
                    return Strings.ControlsMenu_MouseLeft;
                case ButtonGeneric.MouseRight:
                    return Strings.ControlsMenu_MouseRight;
                case ButtonGeneric.MouseMiddle:
                    return Strings.ControlsMenu_MouseMiddle;
                case ButtonGeneric.Escape:
                    return "Esc";
                case ButtonGeneric.D0:
                    return "0";
                case ButtonGeneric.D1:
                    return "1";
                case ButtonGeneric.D2:
                    return "2";
                case ButtonGeneric.D3:
                    return "3";
                case ButtonGeneric.D4:
                    return "4";
                case ButtonGeneric.D5:
                    return "5";
                case ButtonGeneric.D6:
                    return "6";
                case ButtonGeneric.D7:
                    return "7";
                case ButtonGeneric.D8:
                    return "8";
                case ButtonGeneric.D9:
                    return "9";
                case ButtonGeneric.Left:
                    return "←";
                case ButtonGeneric.Right:
                    return "→";
                case ButtonGeneric.Up:
                    return "↑";
                case ButtonGeneric.Down:
                    return "↓";
                case ButtonGeneric.OemBackslash:
                    return "\\";
                case ButtonGeneric.OemOpenBrackets:
                    return "(";
                case ButtonGeneric.OemCloseBrackets:
                    return ")";
                case ButtonGeneric.OemComma:
                    return ",";
                case ButtonGeneric.OemMinus:
                    return "-";
                case ButtonGeneric.OemPeriod:
                    return ".";
                case ButtonGeneric.OemPipe:
                    return "|";
                case ButtonGeneric.OemPlus:
                    return "+";
                case ButtonGeneric.OemQuestion:
                    return "?";
                case ButtonGeneric.OemQuotes:
                    return "\"";
                case ButtonGeneric.OemSemicolon:
                    return ";";
                case ButtonGeneric.OemTilde:
                    return "~";
            }

            return key.ToString();
        }

        /// <summary>
        /// This is the gamepad counterpart of GetKeyNameForInput: it looks up the button bound to
        /// an action and returns an empty string when none is.
        /// </summary>
        internal static string GetGamepadButtonNameForInput(PlayerInputs input)
        {
            GamePadButton? btn = GameStatus.Instance.Options.GetInputButton(input);
            if (btn == null)
                return string.Empty;
            return GetGamepadButtonDisplayName(btn.Value);
        }

        /// <summary>
        /// Maps each listed button to a compact label such as "LB" or "LS ←". Any button not
        /// listed, for example LeftStickLeft's counterparts that are missing from this switch,
        /// would yield an empty string instead of a name.
        /// </summary>
        internal static string GetGamepadButtonDisplayName(GamePadButton btn)
        {
            switch (btn)
            {
                case GamePadButton.DPadUp:
                    return "D-Pad ↑";
                case GamePadButton.DPadDown:
                    return "D-Pad ↓";
                case GamePadButton.DPadLeft:
                    return "D-Pad ←";
                case GamePadButton.DPadRight:
                    return "D-Pad →";
                case GamePadButton.Start:
                    return "►";
                case GamePadButton.Back:
                    return "◄";
                case GamePadButton.LeftStickMotion:
                    return "LS";
                case GamePadButton.RightStickMotion:
                    return "RS";
                case GamePadButton.LeftShoulder:
                    return "LB";
                case GamePadButton.RightShoulder:
                    return "RB";
                case GamePadButton.BigButton:
                    return "Big Button";
                case GamePadButton.A:
                    return "A";
                case GamePadButton.B:
                    return "B";
                case GamePadButton.X:
                    return "X";
                case GamePadButton.Y:
                    return "Y";
                case GamePadButton.LeftStickLeft:
                    return "LS ←";
                case GamePadButton.LeftTrigger:
                    return "LT";
                case GamePadButton.RightTrigger:
                    return "RT";
                case GamePadButton.RightStickUp:
                    return "RS ↑";
                case GamePadButton.RightStickDown:
                    return "RS ↓";
                case GamePadButton.RightStickRight:
                    return "RS →";
                case GamePadButton.RightStickLeft:
                    return "RS ←";
                case GamePadButton.LeftStickUp:
                    return "LS ↑";
                case GamePadButton.LeftStickDown:
                    return "LS ↓";
                case GamePadButton.LeftStickRight:
                    return "LS →";
            }
            // An empty result makes an unlisted button's label blank, not its enum name, unlike
            // the keyboard helper.
            return "";
        }


        /// <summary>
        /// This runs on every focus gain, including the return from ControlsEditScreen, so labels
        /// show bindings edited there. Each label is labeled by gamepad button, not by action, so
        /// it shows the action that button performs.
        /// </summary>
        protected override void OnFocus()
        {
            base.OnFocus();

            this.GetEntity<Text>("txtControllerA").TextValue = GetInputNameForButton(GamePadButton.A);
            this.GetEntity<Text>("txtControllerB").TextValue = GetInputNameForButton(GamePadButton.B);
            this.GetEntity<Text>("txtControllerX").TextValue = GetInputNameForButton(GamePadButton.X);
            this.GetEntity<Text>("txtControllerY").TextValue = GetInputNameForButton(GamePadButton.Y);
            this.GetEntity<Text>("txtControllerLB").TextValue = GetInputNameForButton(GamePadButton.LeftShoulder);
            this.GetEntity<Text>("txtControllerLT").TextValue = GetInputNameForButton(GamePadButton.LeftTrigger);
            this.GetEntity<Text>("txtControllerRB").TextValue = GetInputNameForButton(GamePadButton.RightShoulder);
            this.GetEntity<Text>("txtControllerRT").TextValue = GetInputNameForButton(GamePadButton.RightTrigger);
            this.GetEntity<Text>("txtControllerBack").TextValue = GetInputNameForButton(GamePadButton.Back);
            this.GetEntity<Text>("txtControllerDPadUp").TextValue = GetInputNameForButton(GamePadButton.DPadUp);
            this.GetEntity<Text>("txtControllerDPadDown").TextValue = GetInputNameForButton(GamePadButton.DPadDown);
            this.GetEntity<Text>("txtControllerDPadLeft").TextValue = GetInputNameForButton(GamePadButton.DPadLeft);
            this.GetEntity<Text>("txtControllerDPadRight").TextValue = GetInputNameForButton(GamePadButton.DPadRight);

            this.GetEntity<Text>("txtKeysMoveLeft").TextValue = GetKeyNameForInput(PlayerInputs.MoveLeft);
            this.GetEntity<Text>("txtKeysMoveRight").TextValue = GetKeyNameForInput(PlayerInputs.MoveRight);
            this.GetEntity<Text>("txtKeysMoveUp").TextValue = GetKeyNameForInput(PlayerInputs.MoveUp);
            this.GetEntity<Text>("txtKeysMoveDown").TextValue = GetKeyNameForInput(PlayerInputs.MoveDown);
            this.GetEntity<Text>("txtKeysAttackLeft").TextValue = GetKeyNameForInput(PlayerInputs.AttackLeft); 
            this.GetEntity<Text>("txtKeysAttackRight").TextValue = GetKeyNameForInput(PlayerInputs.AttackRight);
            this.GetEntity<Text>("txtKeysAttackUp").TextValue = GetKeyNameForInput(PlayerInputs.AttackUp);
            this.GetEntity<Text>("txtKeysAttackDown").TextValue = GetKeyNameForInput(PlayerInputs.AttackDown);
            this.GetEntity<Text>("txtKeysShowScores").TextValue = GetKeyNameForInput(PlayerInputs.ShowScores);
            this.GetEntity<Text>("txtKeysConsole").TextValue = GetKeyNameForInput(PlayerInputs.ShowConsole);

            this.GetEntity<Text>("txtKeysWeaponSlot1").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon1);
            this.GetEntity<Text>("txtKeysWeaponSlot2").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon2);
            this.GetEntity<Text>("txtKeysWeaponSlot3").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon3);
            this.GetEntity<Text>("txtKeysWeaponSlot4").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon4);
            this.GetEntity<Text>("txtKeysWeaponSlot5").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon5);
            this.GetEntity<Text>("txtKeysWeaponToggle").TextValue = GetKeyNameForInput(PlayerInputs.ToggleMelee);
            this.GetEntity<Text>("txtKeysWeaponCycle").TextValue = GetKeyNameForInput(PlayerInputs.CycleWeapons);

            this.GetEntity<Text>("txtKeysChat").TextValue = GetKeyNameForInput(PlayerInputs.Chat);

            // Only one of the two mouse attack labels can be visible: the one matching the mouse
            // button bound to Attack. When Attack is unbound or bound to a key, both are hidden.
            ButtonGeneric? inputKeyBtn = GameStatus.Instance.Options.GetInputKey(PlayerInputs.Attack);
            this.GetEntity<Text>("txtMouseLeftAttack").IsVisible = inputKeyBtn != null && inputKeyBtn.Value == ButtonGeneric.MouseLeft;
            this.GetEntity<Text>("txtMouseRightAttack").IsVisible = inputKeyBtn != null && inputKeyBtn.Value == ButtonGeneric.MouseRight;
             

        }

        /// <summary>
        /// The MenuItem argument is unused, so Update can call this with null.
        /// </summary>
        void OnOkClicked(MenuItem mi)
        {
            this.Deactivate(0.1f);
        }

        void OnEditControllerClicked(MenuItem mi)
        {
            // Both edit commands open the same screen, and set IsKeyboardMode before Activate so
            // it opens in the right mode.
            ControlsEditScreen editScreen = this.parentGame.GetScreen<ControlsEditScreen>();
            editScreen.IsKeyboardMode = false;
            editScreen.Activate();
        }

        void OnEditKeysClicked(MenuItem mi)
        {
            ControlsEditScreen editScreen = this.parentGame.GetScreen<ControlsEditScreen>();
            editScreen.IsKeyboardMode = true;
            editScreen.Activate();
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // The in-game background is shown when a level is loaded; otherwise the plain menu
            // background is.
            background.IsVisible = !SquareHeroesGame.Instance.IsLevelLoaded;
            backgroundInGame.IsVisible = SquareHeroesGame.Instance.IsLevelLoaded;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // The top-focus check keeps a cancel press meant for a screen opened above (such as
            // the edit screen) from also closing this one. The console screen is skipped in that
            // check.
            if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this)
            {
                if (Input.ButtonJustDownMapped(SquareHeroesGame.ExtraInput.ButtonCancel))
                {
                    OnOkClicked(null);
                }
            }
        }

    }
}
