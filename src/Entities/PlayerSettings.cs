/*
 * Content-loaded settings for a player entity: the constructor sets EntityClass to the Player
 * type, and the fields hold face animation names, sound lists, an ammo cap, kill-streak thresholds
 * and timers, jackpot rules and an aim movement factor. Fields marked Optional keep their
 * initializer values when content leaves them out.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Gnomic.IO;
using Microsoft.Xna.Framework.Content;
using Gnomic;

namespace SquareHeroes.Entities
{
    public class PlayerSettings : SquareHeroesEntitySettings
    {
        public PlayerSettings()
        {
            // Assembly-qualified name in "type,assembly" form, so the type is named together with
            // the assembly that holds it.
            EntityClass = "SquareHeroes.Entities.Player,SquareHeroesTypes";
        }

        public bool IsFoe;

        public string FaceNormalAnim;
        public string FaceAttackAnim;
        public string FaceHappyAnim;
        public string FaceTalkAnim;
        public string FaceHitAnim;
        public string FaceSmirkAnim;

        /// <summary>
        /// These two lists have no initializer, so they stay null unless content supplies them.
        /// </summary>
        public List<string> HitSounds;
        public List<string> DeathSounds;
        
        [ContentSerializer(Optional = true)]
        public List<string> VictorySounds = new List<string>();

        [ContentSerializer(Optional = true)]
        public List<string> ChatSounds = new List<string>();

        [ContentSerializer(Optional = true)]
        public int MaximumAmmo = 200;

        /// <summary>
        /// Short and long kill-timer windows in seconds, within which kills count toward the
        /// streak thresholds below.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public float KillTimerInterval = 0.4f;

        [ContentSerializer(Optional = true)]
        public float KillTimerIntervalLong = 3.0f;

        /// <summary>
        /// Thresholds run from highest to lowest: 15 kills for Devastation, 10 for MegaKill, 5 for
        /// MultiKill.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public int KillCountDevastation = 15;
        [ContentSerializer(Optional = true)]
        public int KillCountMegaKill = 10;
        [ContentSerializer(Optional = true)]
        public int KillCountMultiKill = 5;

        [ContentSerializer(Optional = true)]
        public int JackpotLootCount = 20;

        [ContentSerializer(Optional = true)]
        public float JackpotTimerInterval = 1.0f;

        [ContentSerializer(Optional = true)]
        public float AimMoveSpeedFactor = 0.6f;
    }
}
