/*
 * Estimates a gamer's one-way network latency in seconds as half its round-trip time.
 */
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes
{
	internal static class NetExtensions
	{
		public static float GetOneWayLatency(this NetworkGamer gamer)
		{
			return (float)(gamer.RoundTripTime.TotalSeconds / 2);
		}
	}
}
