/*
 * Keeps a static registry that gives level objects ushort network ids and looks them up again, so
 * peers can refer to the same enemy, spawn zone, pickup, crate or player. The static constructor
 * calls Reset, and later calls to Reset clear every table and counter. Enemies, spawn zones,
 * pickups and crates get sequential ids starting at 1. Human players use their gamer id, and bots
 * count upward from above BOT_START_ID.
 */
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using SquareHeroes.Entities;

namespace SquareHeroes
{
	public static class NetworkLevelManager
	{
		public const ushort BOT_START_ID = 32767;

		static ushort enemyCounter;
		static ushort enemySpawnZoneCounter;
		static ushort pickupCounter;
		static ushort crateCounter;
		static ushort botCounter;

		static Dictionary<ushort, Enemy> enemies;
		static Dictionary<ushort, EnemySpawnZone> enemySpawnZones;
		static Dictionary<ushort, Pickup> pickups;
		static Dictionary<ushort, Crate> crates;
		static Dictionary<ushort, Player> players;

		static NetworkLevelManager()
		{
			Reset();
		}

		public static void Reset()
		{
			enemyCounter = 0;
			enemies = new Dictionary<ushort, Enemy>();

			enemySpawnZoneCounter = 0;
			enemySpawnZones = new Dictionary<ushort, EnemySpawnZone>();

			pickupCounter = 0;
			pickups = new Dictionary<ushort, Pickup>();

			crateCounter = 0;
			crates = new Dictionary<ushort, Crate>();

			botCounter = BOT_START_ID;
			players = new Dictionary<ushort, Player>();
		}

		public static ushort AddEnemy( Enemy enemy )
		{
			// Pre-increment makes 1 the first id. After 65535 the ushort wraps to 0, and later ids
			// overwrite earlier entries.
			++enemyCounter;
			enemies[enemyCounter] = enemy;
			return enemyCounter;
		}

		public static bool TryGetEnemy( ushort id, out Enemy enemy )
		{
			return enemies.TryGetValue( id, out enemy );
		}

		public static ushort AddEnemySpawnZone( EnemySpawnZone zone )
		{
			++enemySpawnZoneCounter;
			enemySpawnZones[enemySpawnZoneCounter] = zone;
			return enemySpawnZoneCounter;
		}

		public static bool TryGetEnemySpawnZone( ushort id, out EnemySpawnZone zone )
		{
			return enemySpawnZones.TryGetValue( id, out zone );
		}

		public static ushort AddHumanPlayer( Player player )
		{
			// The gamer id is widened to ushort and overwrites any player already stored under
			// it.
			var id = (ushort) player.NetworkGamer.Id;
			players[id] = player;
			return id;
		}

		public static ushort AddBotPlayer( Player player )
		{
			// Bot ids start at 32768 and skip any id already taken, such as one registered through
			// the explicit-id overload.
			++botCounter;
			while( players.ContainsKey( botCounter ) )
			{
				++botCounter;
			}
			return AddBotPlayer( player, botCounter );
		}

		public static ushort AddBotPlayer( Player player, ushort networkId )
		{
			// Add throws ArgumentException for an id already in use, unlike the indexer used for
			// human players.
			players.Add( networkId, player );
			return networkId;
		}

		public static bool TryGetPlayer( ushort id, out Player player )
		{
			return players.TryGetValue( id, out player );
		}

		public static ushort AddPickup( Pickup pickup )
		{
			++pickupCounter;
			pickups[pickupCounter] = pickup;
			return pickupCounter;
		}
		public static bool TryGetPickup( ushort id, out Pickup pickup )
		{
			return pickups.TryGetValue( id, out pickup );
		}

		public static ushort AddCrate( Crate crate )
		{
			++crateCounter;
			crates[crateCounter] = crate;
			return crateCounter;
		}
		public static bool TryGetCrate( ushort id, out Crate crate )
		{
			return crates.TryGetValue( id, out crate );
		}
	}
}
