/*
 * Exit message box whose full-version item tries to open a store page through the system's default
 * handler and then quits the game. The game quits whether or not the page opened.
 */
using Gnomic;
using Gnomic.Core;
using Gnomic.Entities;
using SquareHeroes.Entities;
using Gnomic.UI;
using Microsoft.Xna.Framework.Graphics;
using Gnomic.Core.ContentDef;

namespace SquareHeroes.Menu
    {
    public class ExitGameDemo : MessageBoxScreen
        {
        public override void Initialize (GnomicGame game)
            {
            base.Initialize (game);

            var mnuFull = base.GetEntity<MenuItem> ("mnuFullVersion");
            mnuFull.OnItemExecuted += OnFullVersionClicked;
            }

        void OnFullVersionClicked(MenuItem mnu)
            {
            // Any exception from launching the page is swallowed so that the ExitGame call below
            // still runs.
            try
                {
                System.Diagnostics.Process.Start ("http://store.steampowered.com/app/STEAM_APP_ID");
                }
            catch
                {

                }
            SquareHeroesGame.Instance.ExitGame ();
            }
        }
    }
