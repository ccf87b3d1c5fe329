/*
 * Maps world positions onto a 256-by-256 grid of dynamic path waypoints that covers the map's
 * waypoint bounds plus a border. Init must run first. It measures the bounds from the map
 * waypoints, derives the cell size and creates the cache. GetWaypoint then takes a waypoint from
 * that cache and stamps it with grid coordinates and the snapped position. ReturnWaypoint clears
 * it and hands it back.
 */
using System.Collections.Generic;
using Gnomic.Util;
using Microsoft.Xna.Framework;

namespace SquareHeroes.AI.Path
{
    static public class DynamicWaypoints
    {
        private static Cache<PathWaypoint> dynamicWaypoints;
        static Vector2 boundsMin;
        static Vector2 boundsMax;
        static Vector2 boundsSize;
        static Vector2 increment;
        static readonly float MAP_WAYPOINTS_BORDER = 10f;                   // extra border around map for dynamic waypoints

        /// <summary>
        /// Expects at least one map waypoint; with none the bounds stay at the float extremes.
        /// </summary>
        static public void Init(List<PathWaypoint> mapWaypoints, int numDynamicWaypoints)
        {
            boundsMin = new Vector2(float.MaxValue, float.MaxValue);
            boundsMax = new Vector2(float.MinValue, float.MinValue);
            foreach (PathWaypoint w in mapWaypoints)
            {
                Vector2.Max(ref boundsMax, ref w.Pos, out boundsMax);
                Vector2.Min(ref boundsMin, ref w.Pos, out boundsMin);
            }
            boundsMax += Vector2.One * MAP_WAYPOINTS_BORDER;
            boundsMin -= Vector2.One * MAP_WAYPOINTS_BORDER;
            boundsSize = boundsMax - boundsMin;
            // Example: bounds running from 0 to 510 give an increment of 2, so grid index 255
            // lands exactly on the far edge.
            increment = boundsSize / 255f;
            dynamicWaypoints = new Cache<PathWaypoint>(numDynamicWaypoints);
        }

        static public PathWaypoint GetWaypoint(Vector2 pos)
        {
            Vector2 converted = pos - boundsMin;
            // Truncation snaps down: with an increment of 2, a position 101 units past boundsMin
            // gives index 50, whose waypoint sits at 100.
            byte x = (byte)(converted.X / increment.X);
            byte y = (byte)(converted.Y / increment.Y);
            return GetWaypoint(x, y);
        }

        static public PathWaypoint GetWaypoint(byte x, byte y)
        {
            PathWaypoint p = dynamicWaypoints.Fetch();
            p.IsDynamic = true;
            // Id carries the grid x and IdY the grid y.
            p.Id = x;
            p.IdY = y;
            p.Pos = new Vector2(boundsMin.X + (x * increment.X), boundsMin.Y + (y * increment.Y));
            return p;
        }

        static public void ReturnWaypoint(PathWaypoint wp)
        {
            wp.GeneratedFrom = null;
            dynamicWaypoints.Insert(wp);
        }
    }
}
