namespace SquareHeroes
{
    /// <summary>
    /// Draw groups of the level; LevelScreen sets the render states for each before it is drawn.
    /// Zero is the default group of ordinary entities.
    /// </summary>
    public enum DrawGroup : int
    {
        Background = 1,
        Foreground = 2,
        /// <summary>
        /// Additive glow; the literal 3 that player and ghost particles use.
        /// </summary>
        Effects = 3,
    }

    /// <summary>
    /// Draw groups given to particle emitters.
    /// </summary>
    public enum ParticleGroup : int
    {
        ContrailSmoke = DrawGroup.Background,
        ExhaustFire = DrawGroup.Effects,
    }
}
