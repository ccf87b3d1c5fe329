// Stand-in for the Gnomic engine's input enums: devices, generic keyboard/mouse buttons (keyboard
// members equal XNA Keys values), abstract pad buttons and the engine's mapped menu buttons.
using Microsoft.Xna.Framework.Input;

namespace Gnomic.Inputs
{
    // Value order matters: pads 0-3 are the XNA pad index; Keys3 ends the devices handed to players.
    public enum InputDevice
    {
        XboxController1, XboxController2, XboxController3, XboxController4,
        SteamController1, SteamController2, SteamController3, SteamController4,
        DualShock1, DualShock2, DualShock3, DualShock4,
        KeyMouse, KeyboardMouseDvorak,
        KeyboardMouseGundash1, KeyboardMouseGundash2, KeyboardMouseGundash3,
        None, Any, Cutscene, AI1, AI2, AI3, AI4,

        Joy1 = XboxController1, Joy2 = XboxController2, Joy3 = XboxController3, Joy4 = XboxController4,
        GamePad = XboxController1,
        Keyboard = KeyMouse, Mouse = KeyMouse, KeyboardMouse = KeyMouse, KeyboardAndMouse = KeyMouse,
        KeyboardPlusMouse = KeyMouse, KeyboardMouseQwerty = KeyMouse,
        Keys1 = KeyboardMouseGundash1, Keys2 = KeyboardMouseGundash2, Keys3 = KeyboardMouseGundash3,
    }

    public enum ButtonGeneric
    {
        None = (int)Keys.None, Back = (int)Keys.Back, Tab = (int)Keys.Tab, Enter = (int)Keys.Enter, Pause = (int)Keys.Pause, CapsLock = (int)Keys.CapsLock,
        Kana = (int)Keys.Kana, Kanji = (int)Keys.Kanji, Escape = (int)Keys.Escape, ImeConvert = (int)Keys.ImeConvert, ImeNoConvert = (int)Keys.ImeNoConvert, Space = (int)Keys.Space,
        PageUp = (int)Keys.PageUp, PageDown = (int)Keys.PageDown, End = (int)Keys.End, Home = (int)Keys.Home, Left = (int)Keys.Left, Up = (int)Keys.Up,
        Right = (int)Keys.Right, Down = (int)Keys.Down, Select = (int)Keys.Select, Print = (int)Keys.Print, Execute = (int)Keys.Execute, PrintScreen = (int)Keys.PrintScreen,
        Insert = (int)Keys.Insert, Delete = (int)Keys.Delete, Help = (int)Keys.Help, D0 = (int)Keys.D0, D1 = (int)Keys.D1, D2 = (int)Keys.D2,
        D3 = (int)Keys.D3, D4 = (int)Keys.D4, D5 = (int)Keys.D5, D6 = (int)Keys.D6, D7 = (int)Keys.D7, D8 = (int)Keys.D8,
        D9 = (int)Keys.D9, A = (int)Keys.A, B = (int)Keys.B, C = (int)Keys.C, D = (int)Keys.D, E = (int)Keys.E,
        F = (int)Keys.F, G = (int)Keys.G, H = (int)Keys.H, I = (int)Keys.I, J = (int)Keys.J, K = (int)Keys.K,
        L = (int)Keys.L, M = (int)Keys.M, N = (int)Keys.N, O = (int)Keys.O, P = (int)Keys.P, Q = (int)Keys.Q,
        R = (int)Keys.R, S = (int)Keys.S, T = (int)Keys.T, U = (int)Keys.U, V = (int)Keys.V, W = (int)Keys.W,
        X = (int)Keys.X, Y = (int)Keys.Y, Z = (int)Keys.Z, LeftWindows = (int)Keys.LeftWindows, RightWindows = (int)Keys.RightWindows, Apps = (int)Keys.Apps,
        Sleep = (int)Keys.Sleep, NumPad0 = (int)Keys.NumPad0, NumPad1 = (int)Keys.NumPad1, NumPad2 = (int)Keys.NumPad2, NumPad3 = (int)Keys.NumPad3, NumPad4 = (int)Keys.NumPad4,
        NumPad5 = (int)Keys.NumPad5, NumPad6 = (int)Keys.NumPad6, NumPad7 = (int)Keys.NumPad7, NumPad8 = (int)Keys.NumPad8, NumPad9 = (int)Keys.NumPad9, Multiply = (int)Keys.Multiply,
        Add = (int)Keys.Add, Separator = (int)Keys.Separator, Subtract = (int)Keys.Subtract, Decimal = (int)Keys.Decimal, Divide = (int)Keys.Divide, F1 = (int)Keys.F1,
        F2 = (int)Keys.F2, F3 = (int)Keys.F3, F4 = (int)Keys.F4, F5 = (int)Keys.F5, F6 = (int)Keys.F6, F7 = (int)Keys.F7,
        F8 = (int)Keys.F8, F9 = (int)Keys.F9, F10 = (int)Keys.F10, F11 = (int)Keys.F11, F12 = (int)Keys.F12, F13 = (int)Keys.F13,
        F14 = (int)Keys.F14, F15 = (int)Keys.F15, F16 = (int)Keys.F16, F17 = (int)Keys.F17, F18 = (int)Keys.F18, F19 = (int)Keys.F19,
        F20 = (int)Keys.F20, F21 = (int)Keys.F21, F22 = (int)Keys.F22, F23 = (int)Keys.F23, F24 = (int)Keys.F24, NumLock = (int)Keys.NumLock,
        Scroll = (int)Keys.Scroll, LeftShift = (int)Keys.LeftShift, RightShift = (int)Keys.RightShift, LeftControl = (int)Keys.LeftControl, RightControl = (int)Keys.RightControl, LeftAlt = (int)Keys.LeftAlt,
        RightAlt = (int)Keys.RightAlt, BrowserBack = (int)Keys.BrowserBack, BrowserForward = (int)Keys.BrowserForward, BrowserRefresh = (int)Keys.BrowserRefresh, BrowserStop = (int)Keys.BrowserStop, BrowserSearch = (int)Keys.BrowserSearch,
        BrowserFavorites = (int)Keys.BrowserFavorites, BrowserHome = (int)Keys.BrowserHome, VolumeMute = (int)Keys.VolumeMute, VolumeDown = (int)Keys.VolumeDown, VolumeUp = (int)Keys.VolumeUp, MediaNextTrack = (int)Keys.MediaNextTrack,
        MediaPreviousTrack = (int)Keys.MediaPreviousTrack, MediaStop = (int)Keys.MediaStop, MediaPlayPause = (int)Keys.MediaPlayPause, LaunchMail = (int)Keys.LaunchMail, SelectMedia = (int)Keys.SelectMedia, LaunchApplication1 = (int)Keys.LaunchApplication1,
        LaunchApplication2 = (int)Keys.LaunchApplication2, OemSemicolon = (int)Keys.OemSemicolon, OemPlus = (int)Keys.OemPlus, OemComma = (int)Keys.OemComma, OemMinus = (int)Keys.OemMinus, OemPeriod = (int)Keys.OemPeriod,
        OemQuestion = (int)Keys.OemQuestion, OemTilde = (int)Keys.OemTilde, ChatPadGreen = (int)Keys.ChatPadGreen, ChatPadOrange = (int)Keys.ChatPadOrange, OemOpenBrackets = (int)Keys.OemOpenBrackets, OemPipe = (int)Keys.OemPipe,
        OemCloseBrackets = (int)Keys.OemCloseBrackets, OemQuotes = (int)Keys.OemQuotes, Oem8 = (int)Keys.Oem8, OemBackslash = (int)Keys.OemBackslash, ProcessKey = (int)Keys.ProcessKey, OemCopy = (int)Keys.OemCopy,
        OemAuto = (int)Keys.OemAuto, OemEnlW = (int)Keys.OemEnlW, Attn = (int)Keys.Attn, Crsel = (int)Keys.Crsel, Exsel = (int)Keys.Exsel, EraseEof = (int)Keys.EraseEof,
        Play = (int)Keys.Play, Zoom = (int)Keys.Zoom, Pa1 = (int)Keys.Pa1, OemClear = (int)Keys.OemClear,
        MouseLeft = 256, MouseMiddle, MouseRight, Unassigned,
        LeftMouse = MouseLeft, LeftMouseButton = MouseLeft, MiddleMouse = MouseMiddle, RightMouse = MouseRight,
    }

    public enum GamePadButton
    {
        A, B, X, Y, Back, Start, BigButton, LeftShoulder, RightShoulder, LeftTrigger, RightTrigger,
        DPadUp, DPadDown, DPadLeft, DPadRight,
        LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight, LeftStickMotion,
        RightStickUp, RightStickDown, RightStickLeft, RightStickRight, RightStickMotion,
        EndOfList, Unassigned,
    }

    public enum MouseButton { Left, Middle, Right }

    // The engine's mapped menu buttons (keyboard + any pad); an int passed to Input is one of these.
    public enum MappedButtons { A, B, Start, Select, LeftShoulder, RightShoulder }
}
