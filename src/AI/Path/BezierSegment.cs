using System;
using System.Collections.Generic;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;

namespace SquareHeroes.AI.Path
{
    /// <summary>
    /// A smooth path from a start position through waypoints of the AIPathManager graph, followed
    /// by enemies and bots. Each inner waypoint is the control point of a quadratic Bezier piece
    /// running between the midpoints of its neighbouring legs, so the path bends round the
    /// waypoints without leaving the graph's legs by much. Prop runs from 0 at the start to 1 at
    /// the last waypoint.
    /// </summary>
    public class BezierSegment
    {
        /// <summary>
        /// A new path is wanted once the follower is this close to the end.
        /// </summary>
        const float NEAR_END_DISTANCE = 1.5f;

        /// <summary>
        /// Prop step used while walking the curve in MoveForward.
        /// </summary>
        public float STEPFORWARD = 0.005f;

        private AIPathManager pathManager;
        private bool canPassThroughTerrain;
        private int historyLength;
        private Queue<PathWaypoint> history = new Queue<PathWaypoint>();

        private Vector2 start;
        private List<PathWaypoint> waypoints = new List<PathWaypoint>();
        private List<StopPoint> stopPoints = new List<StopPoint>();
        private float stopTimeLeft;

        public bool IsValid { get; private set; }
        public Vector2 LastPos { get; private set; }
        public float LastProp { get; private set; }

        public bool IsStopped
        {
            get { return stopTimeLeft > 0; }
        }

        public bool RequiresNewWaypoints
        {
            get
            {
                return IsValid && !IsStopped && (LastProp >= 1f ||
                    Vector2.Distance(LastPos, waypoints[waypoints.Count - 1].Pos) < NEAR_END_DISTANCE);
            }
        }

        /// <summary>
        /// The first waypoint still ahead on the path, or null.
        /// </summary>
        public PathWaypoint Next
        {
            get
            {
                for (int i = 0; i < waypoints.Count; i++)
                {
                    if (GetWaypointProp(i) > LastProp)
                        return waypoints[i];
                }
                return null;
            }
        }

        /// <summary>
        /// Recently used waypoints, up to historyLength, are avoided when new ones are picked.
        /// </summary>
        public BezierSegment(AIPathManager pathManager, bool canPassThroughTerrain, int historyLength)
        {
            this.pathManager = pathManager;
            this.canPassThroughTerrain = canPassThroughTerrain;
            this.historyLength = historyLength;
            pathManager.AddDiagnosticSegment(this);
        }

        public void Clear()
        {
            ClearWaypoints();
            history.Clear();
            IsValid = false;
            LastProp = 0;
        }

        public void GeneratePathStartingAt(Vector2 pos, int count)
        {
            Clear();
            PathWaypoint current = pathManager.GetClosestWaypoint(pos, canPassThroughTerrain);
            if (current == null)
                return;

            BeginPath(pos);
            AddWaypoint(current);
            AddRandomWaypoints(current, count - 1);
        }

        public void GeneratePathWaypointsRandomly(int count)
        {
            PathWaypoint current = BeginContinuation();
            if (current != null)
                AddRandomWaypoints(current, count);
        }

        /// <summary>
        /// Heads through the graph towards target. With goDirect the path runs straight to the
        /// target instead; randomChance is the chance of each waypoint being a random neighbour.
        /// </summary>
        public void GeneratePathWaypointsTowards(Vector2 target, int count, bool goDirect, float randomChance)
        {
            if (goDirect)
            {
                BeginPath(LastPos);
                AddWaypoint(DynamicWaypoints.GetWaypoint(target));
                return;
            }

            PathWaypoint current = BeginContinuation();
            for (int i = 0; i < count && current != null && current.Connections.Count > 0; i++)
            {
                PathWaypoint next = Rand.NextFloat() < randomChance ?
                    current.GetRandomWaypoint(history) : current.GetWaypointMostTowardsPoint(target, history);
                AddWaypoint(next);
                current = next;
            }
        }

        /// <summary>
        /// Free flight towards the target through grid waypoints, for enemies that ignore the
        /// graph. Unless straight is set, the inner points are scattered sideways a little.
        /// </summary>
        public void GenerateDynamicPathTowards(SquareHeroesEntity target, int count, bool straight)
        {
            Vector2 from = IsValid ? LastPos : target.Position;
            BeginPath(from);

            Vector2 leg = target.Position - from;
            Vector2 side = new Vector2(-leg.Y, leg.X) / Math.Max(1, count);
            for (int i = 1; i <= count; i++)
            {
                Vector2 p = from + leg * i / count;
                if (!straight && i < count)
                    p += side * (Rand.NextFloat() - 0.5f);
                AddWaypoint(DynamicWaypoints.GetWaypoint(p));
            }
        }

        /// <summary>
        /// Makes the follower wait for time seconds near waypoint; propOffset shifts the spot
        /// along the path in units of one Bezier piece. Ignored when the waypoint is not ahead.
        /// </summary>
        public void AddStopPoint(PathWaypoint waypoint, float propOffset, float time)
        {
            if (waypoint == null || !WillPassThroughWaypoint(waypoint))
                return;

            StopPoint stop = new StopPoint() { Waypoint = waypoint, PropOffset = propOffset, Time = time };
            int i = 0;
            while (i < stopPoints.Count && GetStopProp(stopPoints[i]) <= GetStopProp(stop))
                i++;
            stopPoints.Insert(i, stop);
        }

        public bool WillPassThroughWaypoint(PathWaypoint waypoint)
        {
            int i = waypoints.IndexOf(waypoint);
            return i >= 0 && GetWaypointProp(i) > LastProp;
        }

        /// <summary>
        /// Advances along the path until the point is maxSpeed * dt away from current, and returns
        /// it. While stopped the path does not advance.
        /// </summary>
        public Vector2 MoveForward(Vector2 current, float maxSpeed, float dt)
        {
            if (!IsValid)
                return current;

            if (stopTimeLeft > 0)
            {
                stopTimeLeft -= dt;
                return LastPos;
            }

            float distSq = maxSpeed * dt * maxSpeed * dt;
            float prop = LastProp;
            Vector2 pos = GetPosition(prop);
            while (prop < 1f && Vector2.DistanceSquared(current, pos) < distSq)
            {
                prop = Math.Min(1f, prop + STEPFORWARD);
                pos = GetPosition(prop);

                if (stopPoints.Count > 0 && prop >= GetStopProp(stopPoints[0]))
                {
                    stopTimeLeft = stopPoints[0].Time;
                    stopPoints.RemoveAt(0);
                    break;
                }
            }

            LastProp = prop;
            LastPos = pos;
            return pos;
        }

        public Vector2 GetPosition(float prop)
        {
            int points = waypoints.Count + 1;
            if (points < 2)
                return start;
            if (points == 2)
                return Vector2.Lerp(start, waypoints[0].Pos, MathHelper.Clamp(prop, 0, 1));

            int pieces = points - 2;
            float f = MathHelper.Clamp(prop, 0, 1) * pieces;
            int k = Math.Min((int)f, pieces - 1);
            float t = f - k;

            Vector2 control = GetPoint(k + 1);
            Vector2 a = k == 0 ? start : (GetPoint(k) + control) * 0.5f;
            Vector2 b = k == pieces - 1 ? GetPoint(points - 1) : (control + GetPoint(k + 2)) * 0.5f;
            float u = 1 - t;
            return u * u * a + 2 * u * t * control + t * t * b;
        }

        /// <summary>
        /// Field order must match Read. Stop points on grid waypoints are not sent.
        /// </summary>
        public void Write(PacketWriter writer)
        {
            writer.WriteVector2(start);
            writer.WriteSingle(LastProp);
            writer.WriteByte((byte)waypoints.Count);
            foreach (PathWaypoint wp in waypoints)
            {
                writer.WriteBool(wp.IsDynamic);
                writer.WriteByte(wp.Id);
                if (wp.IsDynamic)
                    writer.WriteByte(wp.IdY);
            }
            writer.WriteSingle(stopTimeLeft);

            int stops = 0;
            foreach (StopPoint stop in stopPoints)
            {
                if (!stop.Waypoint.IsDynamic)
                    stops++;
            }
            writer.WriteByte((byte)stops);
            foreach (StopPoint stop in stopPoints)
            {
                if (!stop.Waypoint.IsDynamic)
                    stop.WriteToPacket(writer);
            }
        }

        public void Read(PacketReader reader)
        {
            ClearWaypoints();
            start = reader.ReadVector2();
            LastProp = reader.ReadSingle();
            int count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                bool isDynamic = reader.ReadBoolean();
                byte id = reader.ReadByte();
                if (isDynamic)
                    AddWaypoint(DynamicWaypoints.GetWaypoint(id, reader.ReadByte()));
                else
                    AddWaypoint(pathManager.Waypoints[id]);
            }
            stopTimeLeft = reader.ReadSingle();

            int stops = reader.ReadByte();
            for (int i = 0; i < stops; i++)
                stopPoints.Add(StopPoint.ReadFromPacket(reader, pathManager));

            IsValid = waypoints.Count > 0;
            LastPos = GetPosition(LastProp);
        }

        #region Helpers

        private Vector2 GetPoint(int i)
        {
            return i == 0 ? start : waypoints[i - 1].Pos;
        }

        /// <summary>
        /// Prop where the path comes closest to waypoint i: the middle of its piece, or the end.
        /// </summary>
        private float GetWaypointProp(int i)
        {
            int pieces = waypoints.Count - 1;
            if (pieces < 1 || i == waypoints.Count - 1)
                return 1f;
            return (i + 0.5f) / pieces;
        }

        private float GetStopProp(StopPoint stop)
        {
            int pieces = Math.Max(1, waypoints.Count - 1);
            return MathHelper.Clamp(GetWaypointProp(waypoints.IndexOf(stop.Waypoint)) + stop.PropOffset / pieces, 0, 1);
        }

        private void BeginPath(Vector2 from)
        {
            ClearWaypoints();
            start = from;
            LastPos = from;
            LastProp = 0;
        }

        /// <summary>
        /// Starts a new path at the current position that first rounds the last graph waypoint
        /// (or the closest one), and returns that waypoint.
        /// </summary>
        private PathWaypoint BeginContinuation()
        {
            PathWaypoint last = waypoints.Count > 0 ? waypoints[waypoints.Count - 1] : null;
            Vector2 from = IsValid ? LastPos : start;
            if (last == null || last.IsDynamic)
                last = pathManager.GetClosestWaypoint(from, canPassThroughTerrain);

            BeginPath(from);
            if (last != null)
                waypoints.Add(last);
            IsValid = last != null;
            return last;
        }

        private void AddRandomWaypoints(PathWaypoint current, int count)
        {
            for (int i = 0; i < count && current.Connections.Count > 0; i++)
            {
                current = current.GetRandomWaypoint(history);
                AddWaypoint(current);
            }
        }

        private void AddWaypoint(PathWaypoint waypoint)
        {
            if (waypoint == null)
                return;

            waypoints.Add(waypoint);
            IsValid = true;
            if (!waypoint.IsDynamic)
            {
                history.Enqueue(waypoint);
                while (history.Count > historyLength)
                    history.Dequeue();
            }
        }

        /// <summary>
        /// Grid waypoints go back to their pool.
        /// </summary>
        private void ClearWaypoints()
        {
            foreach (PathWaypoint wp in waypoints)
            {
                if (wp.IsDynamic)
                    DynamicWaypoints.ReturnWaypoint(wp);
            }
            waypoints.Clear();
            stopPoints.Clear();
            stopTimeLeft = 0;
        }

        #endregion
    }
}
