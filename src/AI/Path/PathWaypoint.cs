/*
 * A node in the AI path graph with outgoing PathSegment connections, plus helpers that pick the
 * next neighbour to walk to. Choices are made randomly, by closest heading, or by skipping one
 * neighbour. Every picker except GetWaypointOtherThan consults the shared pathManager so that
 * waypoints it flags are skipped where possible.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SquareHeroes.AI.Path
{

    public class PathWaypoint
    {
        public Vector2 Pos;
        internal bool IsDynamic;
        internal byte Id;
        internal byte IdY;

        [Microsoft.Xna.Framework.Content.ContentSerializerIgnore]
        public List<PathSegment> Connections = new List<PathSegment>();
        internal PathWaypoint GeneratedFrom;

        internal AIPathManager pathManager;

        #region Helper Methods

        /// <summary>
        /// Starts at a random connection and steps forward circularly past neighbours that are in
        /// exclude or that the manager says to avoid. After Connections.Count steps it stops and
        /// returns the current neighbour even if it is excluded. Example: with 4 connections, a
        /// start of 2 and neighbour 2 excluded, it returns neighbour 3. Unlike
        /// GetWaypointMostInDirection, exclude is used without a null check.
        /// </summary>
        public PathWaypoint GetRandomWaypoint( Queue<PathWaypoint> exclude )
        {
            int startReturn = Gnomic.Util.Rand.Next(Connections.Count);
            for (int i = 0; i < Connections.Count && (exclude.Contains(Connections[startReturn].B) || pathManager.ShouldAvoidWaypoint(Connections[startReturn].B)); i++)
            {
                startReturn++;
                startReturn %= Connections.Count;
            }

            return Connections[startReturn].B;
        }

        /// <summary>
        /// Turns the target point into a unit heading from this waypoint and reuses the direction
        /// search.
        /// </summary>
        public PathWaypoint GetWaypointMostTowardsPoint(Vector2 pos, Queue<PathWaypoint> exclude)
        {
            Vector2 normal = pos - Pos;
            normal.Normalize();
            return this.GetWaypointMostInDirection(normal, exclude);
        }

        public PathWaypoint GetWaypointMostInDirection(Vector2 normal, Queue<PathWaypoint> exclude)
        {
            // The score starts at -1, the lowest dot product two unit vectors can give, so the
            // first allowed neighbour that does not point exactly opposite becomes the candidate.
            float dot = -1;
            PathWaypoint returnVal = null;
            foreach (PathSegment segment in Connections)
            {
                if (exclude == null || !exclude.Contains(segment.B))
                {
                    if(!pathManager.ShouldAvoidWaypoint(segment.B))
                    {
                        float thisDot;
                        Vector2.Dot(ref normal, ref segment.Direction, out thisDot);
                        if (thisDot > dot)
                        {
                            returnVal = segment.B;
                            dot = thisDot;
                        }
                    }
                }
            }

            //if we've got this far we're screwed. Means whole lot of surrounding waypoints are avoidance ones. Highly unlikely scenario though, won't bother trying to repath.
            if(returnVal == null && Connections.Count>0)
            {
                // The fallback ignores both exclude and avoidance. A null result therefore comes
                // only from a waypoint with no connections.
                returnVal = Connections[0].B;
            }

            return returnVal;
        }

        /// <summary>
        /// Checks only the connection at i. If its target is exclude, it moves one step forward
        /// with wrap-around. Example: 3 connections with i = 2 equal to exclude returns connection
        /// 0. With a single connection the excluded waypoint is still returned.
        /// </summary>
        public PathWaypoint GetWaypointOtherThan(PathWaypoint exclude, int i = 0)
        {
            if (Connections[i].B == exclude)
            {
                i = (++i) % Connections.Count;
            }

            return Connections[i].B;
        }

        #endregion

    }//End of class PathWaypoint

}//End of namespace SquareHeroes.AI.Path
