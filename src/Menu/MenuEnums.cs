/*
 * Menu enumerations for pause screen modes, tutorial steps, message box button sets and responses,
 * chat message moods, game search scope and network game properties.
 */
namespace SquareHeroes.Menu
{
    public enum PauseMode : int
    {
        Paused,
        Leaderboard,
        EndLevel
    }//End of enum PauseMode

    /// <summary>
    /// Steps run in declaration order from NotStarted to Complete.
    /// </summary>
    public enum TutorialState
    {
        NotStarted,
        Hello,
        Melee,
        WeaponToggle,
        Aiming,
        RadialMenu,
        Goodbye,
        Complete,
    }

    public enum MessageBoxButtons : int
    {
        OKCancel,
        ExitCancel,
        OK,
        YesNo,
    }

    public enum MessageBoxResponse
    {
        OK, Exit, Cancel, Yes, No
    }

    enum ChatMessageType
    {
        Greetings,
        Angry,
        Revenge,
        Victory,
    }

    public enum FindGamesOption
    {
        LAN,
        Internet,
    }

    /// <summary>
    /// Separate from SquareHeroes.NetworkGameProperty, which also has WinCondition and WinValue.
    /// The namespace decides which one a name refers to.
    /// </summary>
    public enum NetworkGameProperty
    {
        GameMode,
        Level,
    }
}//End of namespace SquareHeroes.Menu
