/*
 * NetworkGame wraps one AvailableNetworkSession as a row of display values for a game list.
 * FromAvailableNetworkSessionsCollection builds one row per session, reading mode and level from
 * integer session properties through GetGameProperty. RefreshDynamicProperties later fills in the
 * latency once quality-of-service data is available.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Menu
{
    public class NetworkGame
    {
        // Networking
        public AvailableNetworkSession Session { get; internal set; }

        // Sorting and filtering
        public GameSessionType SessionType { get; internal set; }

        // Meta-data
        public string Host { get; internal set;  }
        public int Latency { get; internal set; }
        /// <summary>
        /// Stays empty until a real measurement exists, so the placeholder latency is never shown.
        /// </summary>
        public string LatencyDisplayValue { get; internal set; }
        public int NumPlayers { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public bool IsPrivate { get; internal set; }
        public string Mode { get; internal set; }
        public string Level { get; internal set; }
        public bool HasPassword { get; internal set; }
        public Texture2D PadlockIcon
        {
            get
            {
                return (HasPassword) ? SquareHeroesGame.Instance.padlockIcon : null;
            }
        }

        public string Players
        {
            get
            {
                return string.Format("{0}/{1}", NumPlayers, MaxPlayers);
            }
        }

        public static List<NetworkGame> FromAvailableNetworkSessionsCollection(AvailableNetworkSessionCollection sessions, GameSessionType sessionType)
        {
            List<NetworkGame> games = new List<NetworkGame>();
            // A null collection gives an empty list rather than an exception.
            if (sessions == null)
                return games;

            foreach (AvailableNetworkSession session in sessions)
            {
                // A missing level property falls back to id 0 before the map name lookup.
                int levelId = GetGameProperty(session, NetworkGameProperty.Level, 0);
                // Latency starts at the 999 placeholder until measured. MaxPlayers adds the open
                // public and private slots to the current count, so 3 players with 4 public and 1
                // private slot open gives 8. IsPrivate is true whenever no public slot is open,
                // which includes a full public game.
                games.Add(new NetworkGame()
                        {
                            SessionType = sessionType,
                            Session = session,
                            Host = session.HostGamertag,
		                    Latency = 999,
                            LatencyDisplayValue = "",
		                    NumPlayers = session.CurrentGamerCount,
		                    MaxPlayers = session.CurrentGamerCount + session.OpenPublicGamerSlots + session.OpenPrivateGamerSlots,
		                    IsPrivate = session.OpenPublicGamerSlots == 0,
		                    Mode = ((GameMode) GetGameProperty(session, NetworkGameProperty.GameMode, 0)).GetTranslatedValue(SquareHeroesGame.Instance.Resources, false),
		                    Level = SquareHeroesGame.Instance.GetMapName(levelId),
                            HasPassword = session.HasPassword
                        }
                    );
            }
            return games;
        }

        public static int GetGameProperty(AvailableNetworkSession session, NetworkGameProperty gameProperty, int defaultValue)
        {
            if (session.SessionProperties == null)
                return defaultValue;
            // The enum value is the index into SessionProperties. An index at or past Count, or an
            // unset entry, yields defaultValue.
            int propertyIndex = (int)gameProperty;
            if (propertyIndex >= session.SessionProperties.Count)
                return defaultValue;
            int? returnValue = session.SessionProperties[propertyIndex];
            if (!returnValue.HasValue)
                return defaultValue;
            return returnValue.Value;
        }

        internal void RefreshDynamicProperties()
        {
            // Without quality-of-service data, Latency and its display text keep their previous
            // values, which start as 999 and empty.
            if (Session.QualityOfService.IsAvailable)
            {
                Latency = (int)Session.QualityOfService.AverageRoundTripTime.TotalMilliseconds;

                // don't show silly latencies which we use for sorting
                if (Latency == 999)
                {
                    LatencyDisplayValue = "";
                }
                else
                {
                    LatencyDisplayValue = Latency.ToString();
                }
            }
        }
    }
}
