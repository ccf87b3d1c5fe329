/*
 * Describes one participant in a game, whether a local human, a remote network gamer or a bot:
 * name, colour, hat, faction, loot and weapon state. Factory methods fill it from a player
 * profile, a remote gamer's profile bytes, a bot definition or a random seed. WriteToPacket and
 * ReadFromPacket carry the synchronised fields over the network. The input device, network gamer,
 * profile and bot instance stay local.
 */
using System.Linq;
using System.Text;
using Gnomic.Inputs;
using Microsoft.Xna.Framework;
using SquareHeroes.Profile;
using Microsoft.Xna.Framework.Net;
using Gnomic.Util;
using SquareHeroes.Utils;
using SquareHeroes.Weapons;

namespace SquareHeroes
{
	public class PlayerInstanceSettings
	{
		const int SKIN_ID_PLAYER = 0;
		const int SKIN_ID_ALIEN_KING = 1;
		const int SKIN_ID_FOES = 2;

		/// <summary>
		/// Index into PlayerProfile.Hats; HatAnim falls back to hat 0 when the index is out of
		/// range.
		/// </summary>
		ushort hatId;

		public BotInstance BotInstance { get; set; }
		public int SkinId;

		public string PlayerName;
		public InputDevice InputDevice;  // input device never gets written to sync
		public Color Color;
		public string SettingsFile
		{
			get 
			{
				// A bot with a definition uses that definition's skin file; every other player
				// uses the default player settings.
				if (BotInstance != null && BotInstance.BotDef != null)
				{
					return BotInstance.BotDef.SkinFile;
				}

				return "Players\\PlayerSettings"; 
			}
		}

		public string HatAnim { get { return PlayerProfile.Hats[hatId < PlayerProfile.Hats.Count() ? hatId : 0].Anim; } }
		public bool IsRemoteNetworkPlayer;
		public bool IsBot;

		public bool IsLocalHumanPlayer
		{
			get { return !IsRemoteNetworkPlayer && !IsBot; }
		}

		public BotSkill BotSkill;

		/// <summary>
		/// Starts at ushort.MaxValue; the remote-gamer and bot factories overwrite it with the
		/// gamer's or bot's id.
		/// </summary>
		public ushort NetworkGamerId = 65535;
		public NetworkGamer NetworkGamer;    // not stored in sync

		public Faction Faction;

		public int CurrentLoot;
		
		public WeaponSlot CurrentUnlock;
		public WeaponSlot CurrentWeapon;

		public bool JoinedAsSpectator;
		
		// not stored in sync;
		public PlayerProfile Profile;

		public PlayerInstanceSettings()
		{
			CurrentUnlock = WeaponSlot.Melee;
			CurrentWeapon = WeaponSlot.Melee;
		}

		public void ApplyPlayerProfile(PlayerProfile profile)
		{
			PlayerName = profile.GamerTag;
			Color = profile.Colour;
			hatId = profile.Hat;
		}

		static PlayerInstanceSettings CreateFromPlayerProfile(PlayerProfile profile)
		{
			PlayerInstanceSettings pis = new PlayerInstanceSettings();
			pis.Profile = profile;

			pis.ApplyPlayerProfile(profile);

			return pis;
		}

		/// <summary>
		/// Builds a local human player bound to an input device, and stores Profile for lookups
		/// such as GetPlayerByProfile.
		/// </summary>
		public static PlayerInstanceSettings CreateFromPlayerProfile(PlayerProfile profile, InputDevice input)
		{
			PlayerInstanceSettings pis = new PlayerInstanceSettings();
			pis.ApplyPlayerProfile(profile);
			
			pis.InputDevice = input;
			pis.IsRemoteNetworkPlayer = false;

			pis.Profile = profile;

			return pis;
		}

		public static PlayerInstanceSettings CreateForRemoteNetworkGamer(NetworkGamer gamer)
		{
			// Falls back to a default profile named after the gamertag when the gamer sent no data
			// or the bytes could not be read into a profile.
			PlayerProfile profile = null;

			if (gamer.GamerData == null)
			{
				profile = PlayerProfile.CreateDefault(gamer.Gamertag);
			}
			else
			{
				PlayerProfile.TryReadFromBytes(gamer.GamerData, out profile);
				if (profile == null)
				{
					profile = PlayerProfile.CreateDefault(gamer.Gamertag);
				}
			}

			PlayerInstanceSettings pis = CreateFromPlayerProfile(profile);

			pis.IsRemoteNetworkPlayer = true;
			pis.NetworkGamer = gamer;
			// Truncating cast of the gamer id to the 16-bit field used in packets.
			pis.NetworkGamerId = (ushort)gamer.Id;

			return pis;
		}

		/// <summary>
		/// A negative seed draws a fresh one; otherwise the given seed goes to FastHash before the
		/// colour hue is taken from it. The hat is always index 0.
		/// </summary>
		public static PlayerInstanceSettings CreateRandom(int seed = -1)
		{
			if (seed < 0)
			{
				FastHash.SetSeed(Rand.Next(int.MaxValue));
			}
			else
			{
				FastHash.SetSeed(seed);
			}

			PlayerInstanceSettings pis = new PlayerInstanceSettings()
			{
				PlayerName = RandomNames.GetRandomName(),
				Color = PlayerProfile.GetColourFromHue(FastHash.NextFloat()),
				hatId = 0
			};

			return pis;
		}

		/// <summary>
		/// Starts from a random look or a defined one, then overrides name, skill, faction and
		/// network id from the bot instance, so bot.Name replaces any name the definition supplied.
		/// A bot not controlled on this machine is marked remote.
		/// </summary>
		public static PlayerInstanceSettings CreateBot(BotInstance bot, bool isControlledLocally)
		{
			PlayerInstanceSettings pis;

			if(bot.BotDef == null)
			{
				pis = CreateRandom(bot.Seed);
			}
			else
			{
				pis = CreateFromBotDef(bot.BotDef);
			}

			pis.BotInstance = bot;
			pis.IsBot = true;
			pis.BotSkill = bot.Skill;
			pis.PlayerName = bot.Name;
			pis.IsRemoteNetworkPlayer = !isControlledLocally;
			pis.Faction = bot.Faction;
			pis.NetworkGamerId = bot.NetworkId;

			return pis;
		}

		static PlayerInstanceSettings CreateFromBotDef(BotDefinition botDef)
		{
			PlayerInstanceSettings pis = new PlayerInstanceSettings()
			{
				PlayerName = SquareHeroesGame.Instance.Resources.GetString(botDef.Name),
				Color = botDef.Colour,
				hatId = botDef.Hat,
			};

			return pis;
		}

		/// <summary>
		/// The field order here is the wire format and must match ReadFromPacket exactly. A live
		/// NetworkGamer's id is written in place of the stored NetworkGamerId.
		/// </summary>
		public void WriteToPacket(PacketWriter packet)
		{
			packet.WriteUInt16(NetworkGamer == null ? NetworkGamerId : (ushort)NetworkGamer.Id);
            packet.WriteInt32((int)Faction);

			packet.WriteStringPrefixSize(PlayerName, Encoding.UTF8);
			packet.WriteSolidColor(Color);
			packet.WriteUInt16(hatId);

			packet.WriteInt32(CurrentLoot);
			packet.WriteByte((byte)CurrentUnlock);
			packet.WriteByte((byte)CurrentWeapon);

			packet.WriteBool(IsBot);
			packet.WriteByte((byte)BotSkill);

			packet.WriteByte((byte)SkinId);
			packet.WriteBool(JoinedAsSpectator);
		}

		/// <summary>
		/// Fields not in the packet stay at their defaults: IsRemoteNetworkPlayer is false, and
		/// InputDevice, Profile, NetworkGamer and BotInstance are unset.
		/// </summary>
		public static PlayerInstanceSettings ReadFromPacket(PacketReader packet)
		{
			PlayerInstanceSettings pis = new PlayerInstanceSettings()
			{
				NetworkGamerId = packet.ReadUInt16(),
				Faction = (Faction)packet.ReadInt32(),

				PlayerName = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
				Color = packet.ReadSolidColor(),
				hatId = packet.ReadUInt16(),

				CurrentLoot = packet.ReadInt32(),
				CurrentUnlock = (WeaponSlot)packet.ReadByte(),
				CurrentWeapon = (WeaponSlot)packet.ReadByte(),

				IsBot = packet.ReadBoolean(),
				BotSkill = (BotSkill)packet.ReadByte(),
				SkinId = packet.ReadByte(),
				JoinedAsSpectator = packet.ReadBoolean()
			};

			return pis;
		}

		public override string ToString()
		{
			// Returns a multi-line listing of the main fields, one name and value per line.
			return string.Format(
				"PlayerName:      {0}\r\n" +
				"InputDevice:            {1}\r\n" +
				"Color:                  {2}\r\n" +
				"HatAnim:                {3}\r\n" +
				"IsRemoteNetworkPlayer:  {4}\r\n" +
				"IsBot:                  {5}\r\n" +
				"NetworkGamerId:         {6}\r\n" +
				"Faction:                {7}\r\n" +
				"CurrentLoot:            {8}\r\n" +
				"CurrentUnlock:          {9}\r\n" +
				"CurrentWeapon:          {10}",

					 PlayerName,
					 InputDevice,
					 Color,
					 HatAnim,
					 IsRemoteNetworkPlayer,
					 IsBot,
					NetworkGamerId,
					Faction,
					CurrentLoot,
					CurrentUnlock,
					CurrentWeapon
			 );
		}
	}
}
