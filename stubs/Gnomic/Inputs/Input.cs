// Stand-in for the Gnomic engine's input facade over MonoGame's keyboard, mouse and game pads:
// per-frame states, just-down/just-up tests, mapped menu buttons, the last used device, vibration.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Gnomic.Inputs
{
    public static class Input
    {
        const int PadCount = 12;

        public static KeyboardState CurrentKeyboardState;
        public static KeyboardState LastKeyboardState;
        public static GamePadState[] CurrentPadState = new GamePadState[PadCount];
        static GamePadState[] lastPadState = new GamePadState[PadCount];
        static MouseState currentMouse, lastMouse;
        static readonly float[,] constantVibration = new float[PadCount, 2];
        static readonly float[,] vibration = new float[PadCount, 2];

        public static int MouseX;
        public static int MouseY;
        public static int MouseDW;
        public static float MouseStaticTime;
        public static InputDevice LastNormalisedInputDevice = InputDevice.KeyMouse;
        public static List<int> UpdatePadIds = new List<int>();
        public static Keys[][] GundashKeys;
        internal static readonly List<char> TypedChars = new List<char>();
        internal static readonly List<char> PendingChars = new List<char>();

        internal static void Update(float dt)
        {
            LastKeyboardState = CurrentKeyboardState;
            CurrentKeyboardState = Keyboard.GetState();
            lastMouse = currentMouse;
            currentMouse = Mouse.GetState();
            MouseDW = currentMouse.ScrollWheelValue - lastMouse.ScrollWheelValue;
            if (currentMouse.X != MouseX || currentMouse.Y != MouseY)
                MouseStaticTime = 0;
            else
                MouseStaticTime += dt;
            MouseX = currentMouse.X;
            MouseY = currentMouse.Y;

            UpdatePadIds.Clear();
            int pads = Math.Min(PadCount, GamePad.MaximumGamePadCount);
            for (int i = 0; i < pads; i++)
            {
                lastPadState[i] = CurrentPadState[i];
                CurrentPadState[i] = GamePad.GetState(i);
                if (!CurrentPadState[i].IsConnected)
                    continue;
                UpdatePadIds.Add(i);
                if (CurrentPadState[i].Buttons != lastPadState[i].Buttons || CurrentPadState[i].DPad != lastPadState[i].DPad)
                    LastNormalisedInputDevice = (InputDevice)i;
                float l = Math.Max(vibration[i, 0], constantVibration[i, 0]), r = Math.Max(vibration[i, 1], constantVibration[i, 1]);
                GamePad.SetVibration(i, l, r);
                vibration[i, 0] = Math.Max(0, vibration[i, 0] - dt * 4);
                vibration[i, 1] = Math.Max(0, vibration[i, 1] - dt * 4);
            }

            if (CurrentKeyboardState.GetPressedKeyCount() > 0 || MouseJustDown(MouseButton.Left) || MouseJustDown(MouseButton.Right))
                LastNormalisedInputDevice = InputDevice.KeyMouse;

            // Characters come from the window's text events (the OS keyboard layout), gathered since the last frame.
            TypedChars.Clear();
            TypedChars.AddRange(PendingChars);
            PendingChars.Clear();
        }

        public static bool KeyDown(Keys k)
        {
            return CurrentKeyboardState.IsKeyDown(k);
        }

        public static bool KeyJustDown(Keys k)
        {
            return CurrentKeyboardState.IsKeyDown(k) && !LastKeyboardState.IsKeyDown(k);
        }

        internal static bool KeyJustUp(Keys k)
        {
            return !CurrentKeyboardState.IsKeyDown(k) && LastKeyboardState.IsKeyDown(k);
        }

        static ButtonState ButtonOf(MouseState m, MouseButton b)
        {
            return b == MouseButton.Left ? m.LeftButton : b == MouseButton.Right ? m.RightButton : m.MiddleButton;
        }

        internal static bool MouseDown(MouseButton b)
        {
            return ButtonOf(currentMouse, b) == ButtonState.Pressed;
        }

        public static bool MouseJustDown(MouseButton b)
        {
            return ButtonOf(currentMouse, b) == ButtonState.Pressed && ButtonOf(lastMouse, b) == ButtonState.Released;
        }

        internal static bool MouseJustUp(MouseButton b)
        {
            return ButtonOf(currentMouse, b) == ButtonState.Released && ButtonOf(lastMouse, b) == ButtonState.Pressed;
        }

        static bool GenericDown(ButtonGeneric b, bool current)
        {
            MouseState m = current ? currentMouse : lastMouse;
            switch (b)
            {
                case ButtonGeneric.MouseLeft: return m.LeftButton == ButtonState.Pressed;
                case ButtonGeneric.MouseMiddle: return m.MiddleButton == ButtonState.Pressed;
                case ButtonGeneric.MouseRight: return m.RightButton == ButtonState.Pressed;
                case ButtonGeneric.Unassigned: return false;
            }
            return (current ? CurrentKeyboardState : LastKeyboardState).IsKeyDown((Keys)(int)b);
        }

        public static bool ButtonJustDownGeneric(ButtonGeneric b)
        {
            return GenericDown(b, true) && !GenericDown(b, false);
        }

        public static bool ButtonJustUpGeneric(ButtonGeneric b)
        {
            return !GenericDown(b, true) && GenericDown(b, false);
        }

        static bool PadDown(GamePadState s, GamePadButton b)
        {
            Vector2 l = s.ThumbSticks.Left, r = s.ThumbSticks.Right;
            switch (b)
            {
                case GamePadButton.A: return s.IsButtonDown(Buttons.A);
                case GamePadButton.B: return s.IsButtonDown(Buttons.B);
                case GamePadButton.X: return s.IsButtonDown(Buttons.X);
                case GamePadButton.Y: return s.IsButtonDown(Buttons.Y);
                case GamePadButton.Back: return s.IsButtonDown(Buttons.Back);
                case GamePadButton.Start: return s.IsButtonDown(Buttons.Start);
                case GamePadButton.BigButton: return s.IsButtonDown(Buttons.BigButton);
                case GamePadButton.LeftShoulder: return s.IsButtonDown(Buttons.LeftShoulder);
                case GamePadButton.RightShoulder: return s.IsButtonDown(Buttons.RightShoulder);
                case GamePadButton.LeftTrigger: return s.Triggers.Left > 0.5f;
                case GamePadButton.RightTrigger: return s.Triggers.Right > 0.5f;
                case GamePadButton.DPadUp: return s.DPad.Up == ButtonState.Pressed;
                case GamePadButton.DPadDown: return s.DPad.Down == ButtonState.Pressed;
                case GamePadButton.DPadLeft: return s.DPad.Left == ButtonState.Pressed;
                case GamePadButton.DPadRight: return s.DPad.Right == ButtonState.Pressed;
                case GamePadButton.LeftStickUp: return l.Y > 0.5f;
                case GamePadButton.LeftStickDown: return l.Y < -0.5f;
                case GamePadButton.LeftStickLeft: return l.X < -0.5f;
                case GamePadButton.LeftStickRight: return l.X > 0.5f;
                case GamePadButton.LeftStickMotion: return l.Length() > 0.5f;
                case GamePadButton.RightStickUp: return r.Y > 0.5f;
                case GamePadButton.RightStickDown: return r.Y < -0.5f;
                case GamePadButton.RightStickLeft: return r.X < -0.5f;
                case GamePadButton.RightStickRight: return r.X > 0.5f;
                case GamePadButton.RightStickMotion: return r.Length() > 0.5f;
            }
            return false;
        }

        public static bool PadJustDown(int pad, GamePadButton b)
        {
            return pad >= 0 && pad < PadCount && PadDown(CurrentPadState[pad], b) && !PadDown(lastPadState[pad], b);
        }

        internal static bool AnyPadJustDown(GamePadButton b)
        {
            foreach (int i in UpdatePadIds)
                if (PadJustDown(i, b))
                    return true;
            return false;
        }

        static bool AnyPad(Buttons b, bool justDown)
        {
            foreach (int i in UpdatePadIds)
                if (CurrentPadState[i].IsButtonDown(b) && (!justDown || !lastPadState[i].IsButtonDown(b)))
                    return true;
            return false;
        }

        static bool Mapped(MappedButtons m, bool justDown)
        {
            Func<Keys, bool> key = k => justDown ? KeyJustDown(k) : KeyDown(k);
            switch (m)
            {
                case MappedButtons.A: return key(Keys.Enter) || key(Keys.Space) || AnyPad(Buttons.A, justDown);
                case MappedButtons.B: return key(Keys.Escape) || AnyPad(Buttons.B, justDown);
                case MappedButtons.Start: return key(Keys.Pause) || AnyPad(Buttons.Start, justDown);
                case MappedButtons.Select: return key(Keys.Tab) || AnyPad(Buttons.Back, justDown);
                case MappedButtons.LeftShoulder: return key(Keys.PageUp) || AnyPad(Buttons.LeftShoulder, justDown);
                case MappedButtons.RightShoulder: return key(Keys.PageDown) || AnyPad(Buttons.RightShoulder, justDown);
            }
            return false;
        }

        static bool Mapped(Enum button, bool justDown)
        {
            if (button is Buttons)
                // The pad's A is mapped: it also answers to its keys.
                return (Buttons)button == Buttons.A ? Mapped(MappedButtons.A, justDown) : AnyPad((Buttons)button, justDown);
            return Mapped((MappedButtons)Convert.ToInt32(button), justDown);
        }

        public static bool ButtonJustDownMapped(Enum button)
        {
            return Mapped(button, true);
        }

        public static bool ButtonDownMapped(Enum button)
        {
            return Mapped(button, false);
        }

        public static bool IsInputDeviceConnected(InputDevice d)
        {
            if ((int)d < PadCount)
                return CurrentPadState[(int)d].IsConnected;
            // Only the devices the game can read here: the keyboard and mouse, and the Gundash key
            // sets once SetGundashGenericMappings has made them.
            return d == InputDevice.KeyMouse || (GundashKeys != null && d >= InputDevice.KeyboardMouseGundash1 && d <= InputDevice.KeyboardMouseGundash3);
        }

        public static void SetPadVibration(int pad, float l, float r)
        {
            if (pad >= 0 && pad < PadCount)
            {
                vibration[pad, 0] = l;
                vibration[pad, 1] = r;
            }
        }

        public static void SetConstantPadVibration(int pad, float l, float r)
        {
            if (pad >= 0 && pad < PadCount)
            {
                constantVibration[pad, 0] = l;
                constantVibration[pad, 1] = r;
            }
        }

        public static void UnsetConstantPadVibration(int pad)
        {
            SetConstantPadVibration(pad, 0, 0);
        }

        public static void UnsetAllConstantPadVibration()
        {
            Array.Clear(constantVibration, 0, constantVibration.Length);
        }

        // Three players sharing one keyboard; each set is indexed by the game's player-input order
        // (move up/down/left/right, attack up/down/left/right, then the rest unbound).
        public static void SetGundashGenericMappings()
        {
            GundashKeys = new[]
            {
                KeySet(Keys.W, Keys.S, Keys.A, Keys.D, Keys.T, Keys.G, Keys.F, Keys.H),
                KeySet(Keys.I, Keys.K, Keys.J, Keys.L, Keys.Up, Keys.Down, Keys.Left, Keys.Right),
                KeySet(Keys.NumPad8, Keys.NumPad5, Keys.NumPad4, Keys.NumPad6, Keys.Home, Keys.End, Keys.Delete, Keys.PageDown),
            };
        }

        static Keys[] KeySet(params Keys[] first)
        {
            Keys[] keys = new Keys[19];
            first.CopyTo(keys, 0);
            return keys;
        }
    }

    public static class PCGamepadManager
    {
        public static void RefreshPads(bool force = false)
        {
            Input.UpdatePadIds.Clear();
            for (int i = 0; i < Input.CurrentPadState.Length && i < GamePad.MaximumGamePadCount; i++)
            {
                Input.CurrentPadState[i] = GamePad.GetState(i);
                if (Input.CurrentPadState[i].IsConnected)
                    Input.UpdatePadIds.Add(i);
            }
        }
    }
}
