using System.IO;
using Gnomic.Anim;
using Gnomic.Core;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;

namespace SquareHeroes
{
    /// <summary>
    /// UI clip showing one tournament foe, rigged and coloured as the foe appears in levels.
    /// </summary>
    public class CharacterClip : UIClip
    {
        private TournamentCharacter character;
        private int gunArmJointId = -1;

        /// <summary>
        /// Setting a character loads that foe's clip; it must index BotDefinition.Foes.
        /// </summary>
        public TournamentCharacter Character
        {
            get { return character; }
            set
            {
                character = value;
                LoadCharacterClip();
            }
        }

        private void LoadCharacterClip()
        {
            BotDefinition foe = BotDefinition.Foes[(int)character];
            ContentTracker content = parentScreen.ParentGame.Content as ContentTracker;
            PlayerSettings foeSettings = content.Load<PlayerSettings>(foe.SkinFile);

            string clipFile = FileUtils.GetCurrentPlatformPath(foeSettings.ClipFile);
            Clip clip = content.LoadFromData<Clip>(clipFile);
            clip.Init(content, Path.GetDirectoryName(clipFile));
            Player.InitFoeJointColours(clip, foe.Colour, foeSettings.DeathAnims);

            ClipInstance = new ClipInstance(clip);
            gunArmJointId = ClipInstance.FindJointId("foe.armBack.0");
            ClipInstance.Play(foeSettings.DefaultAnim, true);
            ClipInstance.Update(0);
        }

        public void PlayAnim(string anim)
        {
            ClipInstance.Play(anim);
            // A zero update applies the pose at once.
            ClipInstance.Update(0);
        }

        public void SetGunArmRotation(float degrees)
        {
            if (gunArmJointId >= 0)
                ClipInstance.JointStates[gunArmJointId].Transform.Rot = MathHelper.ToRadians(degrees);
        }
    }
}
