using Gnomic.Gfx;
using Microsoft.Xna.Framework;

namespace SquareHeroes.PostProcess
{
    /// <summary>
    /// Selects the shape of the distortion sprite; artifacts use Warp while being collected.
    /// </summary>
    public enum DistortSpriteType
    {
        Warp,
        Spiral,
        Ring,
    }
}//End of namespace SquareHeroes.PostProcess
