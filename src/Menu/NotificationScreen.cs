/*
 * Overlay screen showing one text entity, looked up at Initialize, so TextValue must not be set
 * before Initialize.
 */
using Gnomic;
using Gnomic.UI;

namespace SquareHeroes.Menu
{
	public class NotificationScreen : GameScreen
	{
		private Text text;

		public string TextValue { set { text.TextValue = value; } }

		public override void Initialize(GnomicGame game)
 		{
 			base.Initialize(game);

			PassInput = PassDraw = PassUpdate = PassFocus = true;
			HandleInput = false;

			text = GetEntity<Text> ( "txtText" );
		}
	}
}
