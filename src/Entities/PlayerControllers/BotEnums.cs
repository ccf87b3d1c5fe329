/*
 * Bot AI enumerations: the behaviour state a bot is in and the kind of target it pursues, with
 * None as the zero default.
 */
namespace SquareHeroes.Entities.PlayerControllers
{
    #region ENUMS

    public enum BotState
    {
        Attack = 0,
        Follow,
        Wander,
        SearchForHealth,
        SearchForAmmo,
        SearchForJewels,
    }

    public enum BotTarget
    {
        None = 0,
        Player,
        Enemy,
    }
    #endregion
}//End of namespace
