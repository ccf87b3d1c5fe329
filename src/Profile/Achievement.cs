/*
 * Two singleton equality comparers compare achievement events and keys with ==. Achievement holds
 * the data describing one achievement, including a predicate that decides completion from a player
 * and their stats.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using System;

namespace SquareHeroes.Profile
{
    public class AchievementEventComparer : IEqualityComparer<AchievementEvent>
    {
	    private static AchievementEventComparer s_instance;

	    public static AchievementEventComparer Instance { 
		    get {
                // The instance is created on first access and reused afterwards.
                if (s_instance == null)
			    {
				    s_instance = new AchievementEventComparer();
			    }
                return s_instance;
		    }
	    }

	    public bool Equals(AchievementEvent x, AchievementEvent y)
	    {
		    return (x == y);
	    }
 
	    public int GetHashCode(AchievementEvent value)
	    {
		    // Hashes by the event's integer conversion, so equal events hash equally.
		    return (int) value;
	    }
    }

    public class AchievementKeyComparer : IEqualityComparer<AchievementKey>
    {
        private static AchievementKeyComparer s_instance;

        public static AchievementKeyComparer Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new AchievementKeyComparer();
                }
                return s_instance;
            }
        }

        public bool Equals(AchievementKey x, AchievementKey y)
        {
            return (x == y);
        }

        public int GetHashCode(AchievementKey value)
        {
            return value.GetHashCode();
        }
    }
  
    public class Achievement
    {
        public AchievementKey Key;
        public string Name;
        public string Description;
        public AchievementEvent Event;
        /// <summary>
        /// Called with a player and their stats, and returns true when the achievement counts as
        /// complete.
        /// </summary>
        public Func<Player, PlayerStats, bool> IsCompleteChecker;
        public string Graphic;
    }
}
