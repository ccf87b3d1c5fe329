/*
 * Describes one bot slot: which character it plays, its skill, faction, seed and network id. Name
 * resolves to a localized string whenever the character maps to a foe definition, and only a
 * non-foe bot keeps a stored name. The same fields travel through the content pipeline and through
 * network packets, and WriteToPacket and ReadFromPacket must keep one field order.
 */
using System.Xml.Serialization;

using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;
using System.Text;

using SquareHeroes.PostProcess;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes
{
    public class BotInstance
    {
        /// <summary>
        /// Any value below Player selects an entry of BotDefinition.Foes by its integer value.
        /// </summary>
        public TournamentCharacter Character = TournamentCharacter.None;

        private string name;
        [ContentSerializer(Optional=true)]
        public string Name { 
            get 
            {
                // A foe's localized name always wins over the stored name while a game instance
                // exists.
                if(BotDef   != null && SquareHeroesGame.Instance != null)
                {
                    return SquareHeroesGame.Instance.Resources.GetString(BotDef.Name);
                }
                return name; 
            }
            set
            {
                // In Clone and ReadFromPacket, Name is assigned before Character, so this check
                // sees the default Character and not the incoming one.
                if (BotDef != null) // don't set default names
                {
                    return;
                }
                name = value;
            }
        }
        [ContentSerializerIgnore]
        public BotDefinition BotDef {
            get
            {
                return Character >= TournamentCharacter.Player ? null : BotDefinition.Foes[(int)Character];
            }    
        } 

        [ContentSerializer(Optional=true)]
        public BotSkill Skill;
        [ContentSerializer(Optional=true)]
        public Faction Faction;
        [ContentSerializer(Optional=true)]
        public int Seed;
        [ContentSerializer(Optional=true)]
        public ushort NetworkId;
        /// <summary>
        /// Not serialized, not sent over the network and not copied by Clone, so copies are never
        /// temporary.
        /// </summary>
        [ContentSerializerIgnore]
        public bool IsTemporary;

        internal BotInstance Clone()
        {
            return new BotInstance
            {
                Name = this.Name,
                Skill = this.Skill,
                Faction = this.Faction,
                Seed = this.Seed,
                NetworkId = this.NetworkId,
                Character = this.Character
            };
        }

        /// <summary>
        /// Wire order is string, byte, int32, int32, uint16, uint16. ReadFromPacket reads the same
        /// sequence, and any change must be made on both sides.
        /// </summary>
        internal void WriteToPacket(PacketWriter packet)
        {
            packet.WriteStringPrefixSize(Name, Encoding.UTF8);
            packet.WriteByte((byte)Skill);
            packet.WriteInt32((int)Faction);
            packet.WriteInt32(Seed);
            packet.WriteUInt16(NetworkId);
            packet.WriteUInt16((ushort)Character);
        }

        internal static BotInstance ReadFromPacket(PacketReader packet)
        {
            return new BotInstance
            {
                Name = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                Skill = (BotSkill)packet.ReadByte(),
                Faction = (Faction)packet.ReadInt32(),
                Seed = packet.ReadInt32(),
                NetworkId = packet.ReadUInt16(),
                Character = (TournamentCharacter)packet.ReadUInt16()
            };
        }
    }
}
