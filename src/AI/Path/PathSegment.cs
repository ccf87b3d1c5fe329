/*
 * Represents a directed link from waypoint A to waypoint B. It caches the unit direction and the
 * length so the AI pathing can compare headings with a dot product instead of recomputing them.
 */
using Microsoft.Xna.Framework;

namespace SquareHeroes.AI.Path
{

    public class PathSegment
    {
        public PathWaypoint A, B;
        internal Vector2 Direction;
        internal float Length;

        public PathSegment(PathWaypoint a, PathWaypoint b)
        {
            A = a;
            B = b;
            Direction = b.Pos - a.Pos;
            Length = Direction.Length();
            Direction /= Length;
        }

        /// <summary>
        /// Both directions are unit length, so the result is the cosine of the angle between the
        /// two segments: 1 when parallel, 0 when perpendicular, -1 when opposite.
        /// </summary>
        public float Dot(PathSegment rhs)
        {
            float outVal;
            Vector2.Dot(ref Direction, ref rhs.Direction, out outVal);
            return outVal;
        }
    }//End of class PathSegment

}//End of namespace SquareHeroes.AI.Path
