/*
 * Holds the settings of one match: session type, mode, win condition, level, player and bot
 * counts, random seed and map rotation. It moves them between peers as a fixed sequence of packet
 * fields, so WriteToPacket and ReadFromPacket must keep the same order and widths. The tournament
 * fields are not part of the packet. Before writing, the bot list is pruned against the players in
 * GameStatus, so only bots still in the game are sent. The class also builds localized text
 * describing the mode and win condition.
 */
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;

using SquareHeroes.Resources;
using System.Xml.Serialization;

namespace SquareHeroes
{
    public class LevelScenario
    {
        /// <summary>
        /// Stored in BotCount to mean "fill free slots with bots" instead of a fixed number.
        /// AutoFillBots tests for this value.
        /// </summary>
        public const int BOT_AUTO_FILL = -1;

        public GameSessionType      SessionType { get; set; }
        public GameMode             Mode { get; set; }
        /// <summary>
        /// Backing field for WinConditionOption. Packet reading, writing and the description code
        /// work on its members directly.
        /// </summary>
        private WinConditionOption winCondition;
        
		public int                  LevelId { get; set; }
        public int                  MaxPlayers { get; set; }
        public int                  BotCount { get; set; }
        public bool                 AutoFillBots { get { return BotCount == BOT_AUTO_FILL; } }
        public WinConditionOption WinConditionOption { get { return winCondition; } set { winCondition = value; } }
        public BotSkill             BotSkill { get; set; }
        [XmlIgnore]
        public List<BotInstance>    Bots { get; set; }
        public int                  PseudoRandSeed { get; set; }

        [ContentSerializer(Optional=true)]
        public MapRotation          MapRotation { get; set; }
        [ContentSerializer(Optional = true)]
        [XmlIgnore]
        public TournamentExtraWinCondition TournamentExtraWinCondition { get; set; }
        [ContentSerializer(Optional = true)]
        [XmlIgnore]
        public int TournamentMinWinGap { get; set; }
        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public int TournamentMaxDeaths { get; set; }

        [XmlIgnore]
        [ContentSerializer(Optional=true)]
        public List<TournamentDialogEntry> TournamentDialogs { get; set; }                    



		public LevelScenario()
        {
            SessionType      = GameSessionType.Internet;
		    Mode             = GameMode.Deathmatch;
            LevelId          = 0;
            MaxPlayers       = 4;
            winCondition = new WinConditionOption { Condition = WinCondition.Minutes, Value = 4 };
            BotCount         = 0;
            BotSkill         = BotSkill.Medium;
            Bots             = new List<BotInstance>();
            // Clock ticks cut to an int, so each new scenario gets its own seed unless
            // ReadFromPacket or Clone copies one in.
            PseudoRandSeed   = (int)System.DateTime.Now.Ticks;
            TournamentExtraWinCondition = TournamentExtraWinCondition.None;
            TournamentMinWinGap = 0;
            // Starts at int.MaxValue, the largest cap an int can hold.
            TournamentMaxDeaths = int.MaxValue;

            MapRotation = MapRotation.On;
        }

        internal void WriteToPacket(PacketWriter packet)
        {
            packet.WriteByte(   (byte)SessionType );
            packet.WriteByte(   (byte)Mode );
            packet.WriteByte((byte)winCondition.Condition);
            // The value is cut to one byte, so only 0 to 255 survives the trip. For example, 300
            // would arrive as 44.
            packet.WriteByte(   (byte)winCondition.Value);
            // LevelId goes out signed, so the unknown level -1 arrives as -1.
            packet.WriteInt16(   (short)LevelId );
            packet.WriteUInt16( (ushort)MaxPlayers );
            packet.WriteInt32(          PseudoRandSeed );
            // Written as a signed short so that BOT_AUTO_FILL (-1) arrives as -1.
            packet.WriteInt16(   (short)BotCount );
            packet.WriteByte(   (byte)BotSkill );

            // Pruning runs before the count byte is written, so the count matches the bot records
            // that follow it.
            RefreshBotInstances();

            // A single byte holds the count, so it can describe at most 255 bot records.
            packet.WriteByte((byte)Bots.Count);
            foreach (BotInstance bi in Bots)
            {
                bi.WriteToPacket(packet);
            }

            packet.WriteByte((byte)MapRotation);
        }

        //If a bot has left then remove its slot and reset the others' IDs.
        public void RefreshBotInstances()
        {
            // i advances only when a bot is kept, because RemoveAt shifts the next bot into slot
            // i.
            for (int i = 0; i < Bots.Count; )
            {
                BotInstance bi = Bots[i];

                // A bot is kept only while some player in GameStatus refers to it. A kept bot then
                // takes that player's faction and network id.
                PlayerInstanceSettings found = GameStatus.Instance.Players.Find(
                    (PlayerInstanceSettings p) => { return p.BotInstance == bi; });

                if (found == null)
                {
                    Bots.RemoveAt(i);    
                }
                else
                {
                    bi.Faction = found.Faction; 
                    bi.NetworkId = found.NetworkGamerId;
                    i++;
                }
            }
        }

        internal static LevelScenario ReadFromPacket( PacketReader packet )
        {
            // Starts from the constructor defaults, so any field the packet does not carry keeps
            // the value the constructor gives it.
            LevelScenario ret = new LevelScenario();

            ret.SessionType      =          (GameSessionType)packet.ReadByte();
            ret.Mode             =          (GameMode)packet.ReadByte();
            ret.winCondition.Condition         = (WinCondition)packet.ReadByte();
            ret.winCondition.Value             = packet.ReadByte();
            ret.LevelId          =                       packet.ReadInt16();
            ret.MaxPlayers       =                       packet.ReadUInt16();
            ret.PseudoRandSeed   =                       packet.ReadInt32();
            ret.BotCount         =                       packet.ReadInt16();
            ret.BotSkill         =          (BotSkill)packet.ReadByte();

            // i holds the count byte, read once when the loop starts. Each
            // BotInstance.ReadFromPacket call consumes one bot record, matching the write loop.
            for (int i = packet.ReadByte(), j = 0; j < i; j++)
            {
                ret.Bots.Add( BotInstance.ReadFromPacket(packet));
            }
            ret.MapRotation      =       (MapRotation)packet.ReadByte();

            return ret;
        }

        internal LevelScenario Clone()
        {
            LevelScenario ret = new LevelScenario();

            ret.LevelId          = this.LevelId;
            ret.SessionType      = this.SessionType;
            ret.Mode             = this.Mode;
            // WinConditionOption is a struct, so the clone gets its own copy.
            ret.WinConditionOption         = this.WinConditionOption;
            ret.MaxPlayers       = this.MaxPlayers;
            ret.PseudoRandSeed   = this.PseudoRandSeed;
            ret.BotCount         = this.BotCount;
            ret.BotSkill         = this.BotSkill;

            // Each bot goes through its own Clone into the new list, so removing bots from one
            // scenario's list leaves the other list unchanged.
            foreach (BotInstance bot in this.Bots)
                ret.Bots.Add(bot.Clone());

            ret.MapRotation = MapRotation;

            return ret;
        }

        internal void RemoveBotWithPlayerName(string name)
        {
            // Removes only the first bot with a matching name. The break ends the loop before the
            // index shift from RemoveAt could skip anything.
            for (int i = 0; i < Bots.Count; i++)
            {
                if (Bots[i].Name == name)
                {
                    Bots.RemoveAt(i);
                    break;
                }
            }
        }



        public string GetDescription()
        {
            // Kingslayer is described by its mode name alone. The other modes add their win
            // condition: for example, Minutes with Value 4 fills ScenarioDescription_Minutes with
            // the mode name and 4.
            string modeString = EnumExtensionMethods.GetTranslatedValue(this.Mode, SquareHeroesGame.Instance.Resources);

            if (Mode == GameMode.Kingslayer)
                return modeString;
            else
            {
                
                if(winCondition.Condition == WinCondition.Minutes)
                {
                    return string.Format(Strings.ScenarioDescription_Minutes, modeString, winCondition.Value);
                }
                else if (winCondition.Condition == WinCondition.Lives || winCondition.Condition == WinCondition.TeamLives)
                {
                    // A Value of 1 picks the singular word for lives. Any other value uses the
                    // plural.
                    return string.Format(Strings.ScenarioDescription_Lives, modeString, winCondition.Value, 
                        winCondition.Value == 1 ? Strings.WinCondition_Lives_Singular : Strings.WinCondition_Lives);
                }
                else
                    return string.Format(Strings.ScenarioDescription_Score, modeString, winCondition.Value);
                
            }
        }

        public string GetDescriptionFull()
        {
            // An unknown level (-1) in Kingslayer gets placeholder text pushed down two lines.
            // Every other case uses the plain description.
            if (LevelId == -1 && Mode == GameMode.Kingslayer)
                return "\n\n" + Strings.ScenarioDescription_Unknown;
            else
                return GetDescription();
        }

        internal void AppendAbbreviatedDescription(StringBuilder sb)
        {
            // The map name looked up from LevelId comes first, then a space and the same text
            // GetDescription returns.
            sb.Append(SquareHeroesGame.Instance.GetMapName(LevelId));
            sb.Append(" ");
            sb.Append(GetDescription());
        }

        public override string ToString()
        {
            string ret = "Type:\t\t\t{0}\r\n" +
                         "Mode:\t\t\t{1}\r\n" +
                         "WinCondition:\t{2}\r\n" +
                         "LevelId:\t\t{3}\r\n" +
                         "MaxPlayers:\t\t{4}\r\n" +
                         "BotCount:\t\t{5}\r\n" +
                         "AutoFill:\t\t{6}\r\n"+ 
                         "BotSkill:\t\t{7}\r\n"+ 
                         "MapRotation:\t{8}";
            return string.Format(   ret, 
                                    this.SessionType, 
                                    this.Mode, 
                                    this.WinConditionOption.Condition + " " + this.WinConditionOption.Value, 
                                    this.LevelId, 
                                    this.MaxPlayers, 
                                    this.BotCount, 
                                    this.AutoFillBots, 
                                    this.BotSkill,
                                    this.MapRotation);
        }
    }
}
