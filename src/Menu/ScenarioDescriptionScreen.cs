/*
 * Screen that hosts the per-level scenario description texts. After base initialization it sets
 * all three pass flags, for draw, update and input, to true.
 */
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Gnomic.UI;
using Gnomic.Inputs;

namespace SquareHeroes.Menu
{
    public class ScenarioDescriptionScreen : GameScreen
    {
        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);
            PassDraw = true;
            PassUpdate = true;
            PassInput = true;
        }
    }
}
