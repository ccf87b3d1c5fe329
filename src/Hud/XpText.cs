/*
 * Floating HUD text built from Count followed by XP_TEXT, so Count 25 shows as 25 then XP.
 */
using Gnomic;
using SquareHeroes.Resources;

namespace SquareHeroes.Hud {
	public class XpText : FloatingText {
	    const string XP_TEXT = "XP";
	    public int Count;
	    
	    protected override void CreateText() {
	        ClearBuilder();
	        AppendNumber(Count);
	        Append(XP_TEXT);
	    }
	}
}
