/*
 * Describes an unlockable hat, including its animation, graphic, perks and unlock requirement. It
 * checks that requirement against a profile and builds localised text describing it.
 */
using Gnomic;

namespace SquareHeroes.Profile
{
	public class HatDef
		:
		IUnlockable
	{
		public string Name { get; set; }
		public string Anim { get; set; }
		public string Graphic { get; set; }

		private int unlockAtLevel;
		public int UnlockAtLevel { get{ return unlockAtLevel; } set{ unlockAtLevel = value;  } }
		public AchievementKey UnlockAtAchievement { get; set; }

		public Perks Perks { get; set; }

		public bool IsUnlockedBy( PlayerProfile profile )
		{
			// A set achievement takes precedence over the level. With UnlockAtLevel 5 and an
			// achievement set, only the achievement counts.
			if( UnlockAtAchievement != AchievementKey.None )
			{
				return profile.Achievements.GetIsComplete( UnlockAtAchievement );
			}
			else
			{
				return profile.Level >= UnlockAtLevel;
			}
		}


		public string GetUnlockText( bool addDescription )
		{
			if( UnlockAtAchievement != AchievementKey.None )
			{
				var achievment = AchievementManager.GetByKey( UnlockAtAchievement );
				string text = string.Format( SquareHeroes.Resources.Strings.UnlockText_Achievement, achievment.Name );
				if( addDescription )
				{
					text += " - " + achievment.Description;
				}
				return text;
			}
			else
			{
				return string.Format( SquareHeroes.Resources.Strings.UnlockText_Level, UnlockAtLevel );
			}
		}
	}
}
