/*
 * Sends a path stop as a waypoint id byte followed by two half-precision floats, and rebuilds it
 * by looking the id up in the path manager's waypoint table. ReadEmpty reads the same three fields
 * and throws them away, so the packet stays aligned when no stop is wanted.
 */
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;
namespace SquareHeroes.AI.Path
{
    internal struct StopPoint
    {
        public PathWaypoint Waypoint;
        public float PropOffset;
        public float Time;

        public void WriteToPacket(PacketWriter packet)
        {
            packet.WriteByte(Waypoint.Id);
            packet.WriteHalfSingle(PropOffset);
            packet.WriteHalfSingle(Time);
        }

        public static StopPoint ReadFromPacket(PacketReader packet, AIPathManager pathMgr)
        {
            var stop = new StopPoint();
            // Reads must follow the order WriteToPacket writes: id, then PropOffset, then Time.
            stop.Waypoint = pathMgr.Waypoints[packet.ReadByte()];
            stop.PropOffset = packet.ReadSingleFromHalfSingle();
            stop.Time = packet.ReadSingleFromHalfSingle();
            return stop;
        }

        internal static void ReadEmpty(PacketReader packet)
        {
            packet.ReadByte();
            packet.ReadSingleFromHalfSingle();
            packet.ReadSingleFromHalfSingle();
        }
    }
}
