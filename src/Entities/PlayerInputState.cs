/*
 * Turns one frame of keyboard-and-mouse or gamepad readings into movement, aim and button fields,
 * and packs them for the network with Write and Read. The static tables KEYS and BUTTONS map each
 * PlayerInputs value to a physical control. The pad path and the static just-down helpers read
 * these tables, while the keyboard path reads whatever key set it is given. Each From method calls
 * SetMove, SetAim and SetButtons in that order. SetButtons compares against the previous IsFiring,
 * so JustFired only works when the same struct is updated frame after frame.
 */
using System;
using Gnomic.Inputs;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// One frame of a player's inputs, filled by the controllers and sent to other machines.
    /// </summary>
    public struct PlayerInputState
    {
        /// <summary>
        /// Stick length below which the left stick gives no movement and the right stick stops
        /// aiming.
        /// </summary>
        const float STICK_DEAD_ZONE = 0.2f;
        /// <summary>
        /// Pad movement is rounded to 32 directions and quarter amounts, so small stick wobble
        /// does not produce a new network message.
        /// </summary>
        const int MOVE_DIRECTIONS = 32;
        /// <summary>
        /// Lerp weight per second towards the aim keys' direction; at dt = 1/60 each frame covers
        /// 15/60 = 0.25 of the remaining turn, and any dt of 1/15 s or more snaps straight to it.
        /// </summary>
        const float AIM_TURN_RATE = 15f;

        public Vector2 MoveDirection;
        /// <summary>
        /// Snapped to the 32 directions on a pad; on the keyboard it equals MoveDirection, since
        /// keys only give eight directions.
        /// </summary>
        public Vector2 MoveDirectionDiscrete;
        /// <summary>
        /// 0 or 1 from the keyboard; 0 or a quarter step from 0.25 to 1 from a pad.
        /// </summary>
        public float MoveAmount;
        public Vector2 AimDirection;
        /// <summary>
        /// Only rewritten for a non-zero aim, so it keeps the last real angle.
        /// </summary>
        public float AimAngle;
        /// <summary>
        /// Always true on the keyboard path; on a pad only while the right stick is past the dead
        /// zone.
        /// </summary>
        public bool IsAiming;
        public bool IsFiring;
        /// <summary>
        /// Set on the press and kept while fire is held until a weapon fires and clears it.
        /// </summary>
        public bool JustFired;
        /// <summary>
        /// Fed from the CycleWeapons binding; MenuButtonDown2 is fed from ToggleMelee.
        /// </summary>
        public bool MenuButtonDown;
        public bool MenuButtonDown2;

        /// <summary>
        /// Bindings indexed by (int)PlayerInputs. Keyboard members share the values of Keys.
        /// </summary>
        public static readonly ButtonGeneric[] DEFAULT_KEYS = CreateDefaultKeys();
        /// <summary>
        /// Rebindable copy; DEFAULT_KEYS stays untouched for restoring. Static initializers run in
        /// textual order, so the defaults must be declared above this line or Clone would run on
        /// null.
        /// </summary>
        public static ButtonGeneric[] KEYS = (ButtonGeneric[])DEFAULT_KEYS.Clone();
        public static readonly GamePadButton[] DEFAULT_BUTTONS = CreateDefaultButtons();
        public static GamePadButton[] BUTTONS = (GamePadButton[])DEFAULT_BUTTONS.Clone();

        static ButtonGeneric[] CreateDefaultKeys()
        {
            // Sized to the number of PlayerInputs values and indexed by (int)input, which assumes
            // the enum runs 0, 1, 2 and so on. Every slot starts Unassigned, which IsKeyDown
            // treats as never pressed.
            ButtonGeneric[] keys = new ButtonGeneric[Enum.GetValues(typeof(PlayerInputs)).Length];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = ButtonGeneric.Unassigned;
            keys[(int)PlayerInputs.MoveUp] = (ButtonGeneric)Keys.W;
            keys[(int)PlayerInputs.MoveDown] = (ButtonGeneric)Keys.S;
            keys[(int)PlayerInputs.MoveLeft] = (ButtonGeneric)Keys.A;
            keys[(int)PlayerInputs.MoveRight] = (ButtonGeneric)Keys.D;
            keys[(int)PlayerInputs.AttackUp] = ButtonGeneric.Up;
            keys[(int)PlayerInputs.AttackDown] = ButtonGeneric.Down;
            keys[(int)PlayerInputs.AttackLeft] = ButtonGeneric.Left;
            keys[(int)PlayerInputs.AttackRight] = ButtonGeneric.Right;
            keys[(int)PlayerInputs.ToggleMelee] = ButtonGeneric.MouseRight;
            keys[(int)PlayerInputs.CycleWeapons] = (ButtonGeneric)Keys.Q;
            keys[(int)PlayerInputs.Attack] = ButtonGeneric.MouseLeft;
            keys[(int)PlayerInputs.Chat] = (ButtonGeneric)Keys.T;
            keys[(int)PlayerInputs.SetWeapon1] = ButtonGeneric.D1;
            keys[(int)PlayerInputs.SetWeapon2] = ButtonGeneric.D2;
            keys[(int)PlayerInputs.SetWeapon3] = ButtonGeneric.D3;
            keys[(int)PlayerInputs.SetWeapon4] = ButtonGeneric.D4;
            keys[(int)PlayerInputs.SetWeapon5] = ButtonGeneric.D5;
            keys[(int)PlayerInputs.ShowScores] = (ButtonGeneric)Keys.Tab;
            keys[(int)PlayerInputs.ShowConsole] = ButtonGeneric.OemTilde;
            return keys;
        }

        static GamePadButton[] CreateDefaultButtons()
        {
            // Same layout as the keys, but Chat and ShowConsole keep no pad button.
            GamePadButton[] buttons = new GamePadButton[Enum.GetValues(typeof(PlayerInputs)).Length];
            for (int i = 0; i < buttons.Length; i++)
                buttons[i] = GamePadButton.Unassigned;
            buttons[(int)PlayerInputs.MoveUp] = GamePadButton.LeftStickUp;
            buttons[(int)PlayerInputs.MoveDown] = GamePadButton.LeftStickDown;
            buttons[(int)PlayerInputs.MoveLeft] = GamePadButton.LeftStickLeft;
            buttons[(int)PlayerInputs.MoveRight] = GamePadButton.LeftStickRight;
            buttons[(int)PlayerInputs.AttackUp] = GamePadButton.RightStickUp;
            buttons[(int)PlayerInputs.AttackDown] = GamePadButton.RightStickDown;
            buttons[(int)PlayerInputs.AttackLeft] = GamePadButton.RightStickLeft;
            buttons[(int)PlayerInputs.AttackRight] = GamePadButton.RightStickRight;
            buttons[(int)PlayerInputs.ToggleMelee] = GamePadButton.LeftShoulder;
            buttons[(int)PlayerInputs.CycleWeapons] = GamePadButton.RightShoulder;
            buttons[(int)PlayerInputs.Attack] = GamePadButton.RightTrigger;
            buttons[(int)PlayerInputs.SetWeapon1] = GamePadButton.DPadDown;
            buttons[(int)PlayerInputs.SetWeapon2] = GamePadButton.DPadLeft;
            buttons[(int)PlayerInputs.SetWeapon3] = GamePadButton.DPadUp;
            buttons[(int)PlayerInputs.SetWeapon4] = GamePadButton.DPadRight;
            buttons[(int)PlayerInputs.SetWeapon5] = GamePadButton.Y;
            buttons[(int)PlayerInputs.ShowScores] = GamePadButton.Back;
            return buttons;
        }

        /// <summary>
        /// Reads the global KEYS, so it follows rebinding but not a device-specific key set passed
        /// to FromKeyboardAndMouse.
        /// </summary>
        public static bool KeyInputJustDown(PlayerInputs input)
        {
            return Input.ButtonJustDownGeneric(KEYS[(int)input]);
        }

        public static bool KeyInputJustUp(PlayerInputs input)
        {
            return Input.ButtonJustUpGeneric(KEYS[(int)input]);
        }

        public static bool PadInputJustDown(int pad, PlayerInputs input)
        {
            return Input.PadJustDown(pad, BUTTONS[(int)input]);
        }

        /// <summary>
        /// Releases movement and buttons; the aim is kept.
        /// </summary>
        public static void ClearState(ref PlayerInputState state)
        {
            state.MoveDirection = Vector2.Zero;
            state.MoveDirectionDiscrete = Vector2.Zero;
            state.MoveAmount = 0;
            state.IsAiming = false;
            state.IsFiring = false;
            // With IsFiring cleared, a fire button still held on the next read counts as a fresh
            // press and sets JustFired again.
            state.JustFired = false;
            state.MenuButtonDown = false;
            state.MenuButtonDown2 = false;
        }

        /// <summary>
        /// keys is indexed by PlayerInputs; currentAim is the previous aim direction, used as the
        /// start of the turn and as a fallback when the mouse sits on the player; dt is in seconds.
        /// </summary>
        public void FromKeyboardAndMouse(ButtonGeneric[] keys, Vector2 currentAim, Player player, float dt)
        {
            // Opposite keys cancel: W with S gives Y = 0. W with D gives (1, 1), normalised below
            // to about (0.707, 0.707) with amount 1.
            Vector2 move = new Vector2(
                (IsKeyDown(keys, PlayerInputs.MoveRight) ? 1 : 0) - (IsKeyDown(keys, PlayerInputs.MoveLeft) ? 1 : 0),
                (IsKeyDown(keys, PlayerInputs.MoveUp) ? 1 : 0) - (IsKeyDown(keys, PlayerInputs.MoveDown) ? 1 : 0));
            // The zero check avoids normalising a zero vector, which would give NaN.
            SetMove(move == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(move), move == Vector2.Zero ? 0 : 1);

            Vector2 keyAim = new Vector2(
                (IsKeyDown(keys, PlayerInputs.AttackRight) ? 1 : 0) - (IsKeyDown(keys, PlayerInputs.AttackLeft) ? 1 : 0),
                (IsKeyDown(keys, PlayerInputs.AttackUp) ? 1 : 0) - (IsKeyDown(keys, PlayerInputs.AttackDown) ? 1 : 0));

            Vector2 aim;
            if (keyAim != Vector2.Zero)
            {
                // Aim keys turn the aim smoothly towards their direction and fire.
                aim = Vector2.Lerp(currentAim, Vector2.Normalize(keyAim), Math.Min(1f, AIM_TURN_RATE * dt));
                // Turning towards the opposite direction can pass through zero: currentAim (1, 0)
                // towards (-1, 0) at weight 0.5 gives (0, 0), so the raw key vector is used
                // instead and normalised in SetAim.
                if (aim.LengthSquared() < 0.01f)
                    aim = keyAim;
            }
            else
            {
                // Otherwise the aim points from the player's screen position to the mouse; screen
                // Y grows downwards.
                aim = new Vector2(Input.MouseX - player.ScreenPosition.X, player.ScreenPosition.Y - Input.MouseY);
                // A mouse less than one pixel from the player gives no usable direction, so the
                // previous aim is kept.
                if (aim.LengthSquared() < 1f)
                    aim = currentAim;
            }
            SetAim(aim == Vector2.Zero ? aim : Vector2.Normalize(aim), true);

            // Holding any aim key also counts as firing.
            SetButtons(IsKeyDown(keys, PlayerInputs.Attack) || keyAim != Vector2.Zero,
                IsKeyDown(keys, PlayerInputs.CycleWeapons), IsKeyDown(keys, PlayerInputs.ToggleMelee));
        }

        /// <summary>
        /// For the key sets of the Gundash devices, whose members are keyboard keys.
        /// </summary>
        public void FromKeyboardAndMouse(Keys[] keys, Vector2 currentAim, Player player, float dt)
        {
            // Builds a new converted array on every call.
            FromKeyboardAndMouse(Array.ConvertAll(keys, k => (ButtonGeneric)k), currentAim, player, dt);
        }

        public void FromGamePad(int pad, ref GamePadState padState)
        {
            // Movement comes from the left stick's analogue value; the bindings in BUTTONS only
            // feed the three buttons below.
            Vector2 stick = padState.ThumbSticks.Left;
            // Capped at 1 because a stick pushed into a corner can report a length above 1.
            float amount = Math.Min(1f, stick.Length());
            if (amount < STICK_DEAD_ZONE)
            {
                SetMove(Vector2.Zero, 0);
            }
            else
            {
                float step = MathHelper.TwoPi / MOVE_DIRECTIONS;
                // step = 2π / 32 ≈ 0.196 rad. A stick at 0.30 rad gives 0.30 / 0.196 ≈ 1.53, which
                // rounds to 2, giving 0.393 rad. The amount rounds up to quarters: 0.6 → ceil(2.4)
                // = 3 → 0.75, and 0.2 → ceil(0.8) = 1 → 0.25.
                float angle = (float)Math.Round(VectorUtils.GetRotationAngle(stick) / step) * step;
                SetMove(VectorUtils.GetDirectionFromAngle(angle), (float)Math.Ceiling(amount * 4f) / 4f);
                // SetMove put the snapped direction in both fields; this overwrites MoveDirection
                // with the exact stick, so only MoveDirectionDiscrete and MoveAmount are
                // quantised.
                MoveDirection = Vector2.Normalize(stick);
            }

            Vector2 aim = padState.ThumbSticks.Right;
            bool aiming = aim.Length() >= STICK_DEAD_ZONE;
            // When the stick is released, the previous AimDirection is kept and only IsAiming
            // drops.
            SetAim(aiming ? Vector2.Normalize(aim) : AimDirection, aiming);

            SetButtons(IsPadDown(ref padState, BUTTONS[(int)PlayerInputs.Attack]),
                IsPadDown(ref padState, BUTTONS[(int)PlayerInputs.CycleWeapons]),
                IsPadDown(ref padState, BUTTONS[(int)PlayerInputs.ToggleMelee]));
        }

        void SetMove(Vector2 direction, float amount)
        {
            MoveDirection = direction;
            MoveDirectionDiscrete = direction;
            MoveAmount = amount;
        }

        void SetAim(Vector2 direction, bool aiming)
        {
            IsAiming = aiming;
            AimDirection = direction;
            // A zero direction, as in a fresh struct, leaves AimAngle alone instead of taking the
            // angle of a zero vector.
            if (direction != Vector2.Zero)
                AimAngle = VectorUtils.GetRotationAngle(direction);
        }

        void SetButtons(bool firing, bool menuDown, bool menuDown2)
        {
            // Frames: press → true; held while still unconsumed → true; held after a weapon
            // cleared it → stays false; released → false; pressed again → true.
            JustFired = (firing && !IsFiring) || (JustFired && firing);
            IsFiring = firing;
            MenuButtonDown = menuDown;
            MenuButtonDown2 = menuDown2;
        }

        static bool IsKeyDown(ButtonGeneric[] keys, PlayerInputs input)
        {
            ButtonGeneric key = keys[(int)input];
            if (key == ButtonGeneric.Unassigned)
                return false;

            // Each mouse button has two ButtonGeneric members that are treated alike. The mouse is
            // read directly here, while keys use Input's stored keyboard state.
            MouseState mouse = Mouse.GetState();
            if (key == ButtonGeneric.MouseLeft || key == ButtonGeneric.LeftMouse)
                return mouse.LeftButton == ButtonState.Pressed;
            if (key == ButtonGeneric.MouseRight || key == ButtonGeneric.RightMouse)
                return mouse.RightButton == ButtonState.Pressed;
            if (key == ButtonGeneric.MouseMiddle || key == ButtonGeneric.MiddleMouse)
                return mouse.MiddleButton == ButtonState.Pressed;
            // Every other binding is read as a keyboard key.
            return Input.CurrentKeyboardState.IsKeyDown((Keys)key);
        }

        static bool IsPadDown(ref GamePadState s, GamePadButton button)
        {
            // Triggers and stick directions count as pressed past half. Stick directions are
            // tested per axis, so a full diagonal at (0.707, 0.707) counts as both up and right.
            const float STICK = 0.5f;
            switch (button)
            {
                case GamePadButton.A: return s.Buttons.A == ButtonState.Pressed;
                case GamePadButton.B: return s.Buttons.B == ButtonState.Pressed;
                case GamePadButton.X: return s.Buttons.X == ButtonState.Pressed;
                case GamePadButton.Y: return s.Buttons.Y == ButtonState.Pressed;
                case GamePadButton.Back: return s.Buttons.Back == ButtonState.Pressed;
                case GamePadButton.Start: return s.Buttons.Start == ButtonState.Pressed;
                case GamePadButton.BigButton: return s.Buttons.BigButton == ButtonState.Pressed;
                case GamePadButton.LeftShoulder: return s.Buttons.LeftShoulder == ButtonState.Pressed;
                case GamePadButton.RightShoulder: return s.Buttons.RightShoulder == ButtonState.Pressed;
                case GamePadButton.LeftTrigger: return s.Triggers.Left > STICK;
                case GamePadButton.RightTrigger: return s.Triggers.Right > STICK;
                case GamePadButton.DPadUp: return s.DPad.Up == ButtonState.Pressed;
                case GamePadButton.DPadDown: return s.DPad.Down == ButtonState.Pressed;
                case GamePadButton.DPadLeft: return s.DPad.Left == ButtonState.Pressed;
                case GamePadButton.DPadRight: return s.DPad.Right == ButtonState.Pressed;
                case GamePadButton.LeftStickUp: return s.ThumbSticks.Left.Y > STICK;
                case GamePadButton.LeftStickDown: return s.ThumbSticks.Left.Y < -STICK;
                case GamePadButton.LeftStickLeft: return s.ThumbSticks.Left.X < -STICK;
                case GamePadButton.LeftStickRight: return s.ThumbSticks.Left.X > STICK;
                case GamePadButton.RightStickUp: return s.ThumbSticks.Right.Y > STICK;
                case GamePadButton.RightStickDown: return s.ThumbSticks.Right.Y < -STICK;
                case GamePadButton.RightStickLeft: return s.ThumbSticks.Right.X < -STICK;
                case GamePadButton.RightStickRight: return s.ThumbSticks.Right.X > STICK;
            }
            // Unassigned and any unlisted button read as released.
            return false;
        }

        /// <summary>
        /// Field order must match Read.
        /// </summary>
        public void Write(PacketWriter writer)
        {
            // Each field is written in turn, and every field is sent, so a remote copy matches the
            // sender exactly.
            writer.WriteVector2(MoveDirection);
            writer.WriteVector2(MoveDirectionDiscrete);
            writer.WriteSingle(MoveAmount);
            writer.WriteVector2(AimDirection);
            writer.WriteSingle(AimAngle);
            // Bits: IsAiming 1, IsFiring 2, JustFired 4, MenuButtonDown 8, MenuButtonDown2 16.
            // Aiming while pressing fire gives 1 | 2 | 4 = 7.
            writer.WriteByte((byte)((IsAiming ? 1 : 0) | (IsFiring ? 2 : 0) | (JustFired ? 4 : 0) |
                (MenuButtonDown ? 8 : 0) | (MenuButtonDown2 ? 16 : 0)));
        }

        /// <summary>
        /// Overwrites every field, JustFired included, so the local edge tracking of SetButtons is
        /// replaced by the sender's.
        /// </summary>
        public void Read(PacketReader reader)
        {
            MoveDirection = reader.ReadVector2();
            MoveDirectionDiscrete = reader.ReadVector2();
            MoveAmount = reader.ReadSingle();
            AimDirection = reader.ReadVector2();
            AimAngle = reader.ReadSingle();
            byte flags = reader.ReadByte();
            IsAiming = (flags & 1) != 0;
            IsFiring = (flags & 2) != 0;
            JustFired = (flags & 4) != 0;
            MenuButtonDown = (flags & 8) != 0;
            MenuButtonDown2 = (flags & 16) != 0;
        }
    }
}
