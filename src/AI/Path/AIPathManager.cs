/*
 * Builds a navigation graph from the waypoint positions in the settings and answers
 * closest-waypoint and avoidance queries for AI behaviours. ApplySettings and Initialize both lead
 * to GenerateWaypointsAndConnections, which wraps each position in a PathWaypoint and links every
 * pair that is close enough and has a clear terrain ray between them. ConnectWaypoints prunes each
 * waypoint's outgoing links so that, among links with a similar direction, only the shortest
 * survives. Avoidance entities are registered and removed from outside, and ShouldAvoidWaypoint
 * tests against the current set. The diagnostics drawing caches line vertices for the graph and
 * rebuilds them whenever the graph is regenerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework.Content;
using Gnomic.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Dynamics;
using System.Diagnostics;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;

namespace SquareHeroes.AI.Path
{
    public class AIPathManager : Entity, IEditablePolygon, IDiagnosticsProvider
    {
        /// <summary>
        /// Count handed to DynamicWaypoints.Init after each graph rebuild.
        /// </summary>
        private const int NUM_DYNAMIC_WAYPOINTS = 256;

        private List<BezierSegment> diagSegments = new List<BezierSegment>();
        private VertexPositionColor[] diagVerts;
        /// <summary>
        /// Starts true and is set again after each graph rebuild, so the first DrawDiag after a
        /// rebuild regenerates the cached vertices.
        /// </summary>
        private bool diagVertsDirty = true;

        /// <summary>
        /// Squared radius, so the avoidance radius is 6 units: a waypoint 5 units from an avoided
        /// entity gives 25 &lt; 36 and is avoided, while one 6 units away gives 36 and is not.
        /// </summary>
        private const float AVOIDANCE_RADIUS_SQR = 36.0f;

        /// <summary>
        /// With the Conditional attribute, calls to this method are removed at compile time unless
        /// DIAGNOSTICS is defined, so no segments accumulate in other builds.
        /// </summary>
        [Conditional("DIAGNOSTICS")]
        public void AddDiagnosticSegment(BezierSegment seg)
        {
            diagSegments.Add(seg);
        }

        /// <summary>
        /// Entities whose surroundings behaviours should keep clear of; every entry is checked on
        /// each ShouldAvoidWaypoint call.
        /// </summary>
        private List<SquareHeroesEntity> AvoidancePoints = new List<SquareHeroesEntity>();

        public AIPathManagerSettings Settings;
        public List<PathWaypoint> Waypoints;
        private VertexPositionColor[] diagSegmentVerts;

        public override void ApplySettings(EntitySettings settings)
        {
            // Settings must be replaced before any rebuild, because
            // GenerateWaypointsAndConnections reads waypoints, connection length and angle
            // closeness from them.
            base.ApplySettings(settings);
            Settings = CastSettings<AIPathManagerSettings>(settings);

            // Before initialization there is no parent screen to ray-test against, so the graph is
            // built later by Initialize instead.
            if (IsInitialized)
                GenerateWaypointsAndConnections();
        }

        public override void Initialize(GameScreen parentScreen)
        {
            // Guards against a second initialization, which would otherwise rebuild the whole
            // graph again.
            if (IsInitialized) return;

            base.Initialize(parentScreen);
            GenerateWaypointsAndConnections();
        }

        public void AddAvoidancePoint(SquareHeroesEntity toAvoid)
        {
            AvoidancePoints.Add(toAvoid);
        }

        public void RemoveAvoidancePoint(SquareHeroesEntity toAvoid)
        {
            AvoidancePoints.Remove(toAvoid);
        }

        /// <summary>
        /// Returns true if wp should be avoided by a behaviour
        /// </summary>
        public bool ShouldAvoidWaypoint(PathWaypoint wp)
        {
            // Linear scan with an early exit on the first entity inside the radius; with no
            // avoidance points the result is false.
            foreach (var avoid in AvoidancePoints)
            {
                float dist = Vector2.DistanceSquared(avoid.Position, wp.Pos);
                if (dist < AVOIDANCE_RADIUS_SQR)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest waypoint by squared distance, optionally only among those with a
        /// clear Cat1 ray from pos; the result is null when there are no waypoints or every ray is
        /// blocked.
        /// </summary>
        public PathWaypoint GetClosestWaypoint(Vector2 pos, bool canPassThroughTerrain)
        {
            PathWaypoint wp = null;
            float shortestDist = float.MaxValue;
            foreach (var iwp in Waypoints)
            {
                // When passing through terrain is allowed, the ray test is skipped entirely, so
                // every waypoint is a candidate.
                if (canPassThroughTerrain || !parentScreen.Physics.RayTerrainCollide(ref pos, ref iwp.Pos, Category.Cat1))
                {
                    float dist;
                    Vector2.DistanceSquared(ref iwp.Pos, ref pos, out dist);
                    if (dist < shortestDist)
                    {
                        shortestDist = dist;
                        wp = iwp;
                    }
                }
            }
            return wp;
        }

        /// <summary>
        /// Rebuilds the graph from scratch: any previous Waypoints list and its connections are
        /// discarded.
        /// </summary>
        private void GenerateWaypointsAndConnections()
        {
            Waypoints = new List<PathWaypoint>();
            Waypoints.AddRange(Settings.Waypoints.Select(v => { return new PathWaypoint() { Pos = v }; }));

            int i;
            for (i = 0; i < Waypoints.Count; i++)
            {
                // Ids are the list indices cast to byte.
                Waypoints[i].Id = (byte)i;
                Waypoints[i].pathManager = this;
            }

            // Comparing squared lengths avoids a square root per pair; for example,
            // MaxConnectionLength 10 gives 100, so two waypoints 8 apart (64) can connect but 11
            // apart (121) cannot.
            float maxDistSqr = Settings.MaxConnectionLength * Settings.MaxConnectionLength;
            // Each unordered pair is visited once (w starts after o), and both directions are then
            // connected separately, because pruning in ConnectWaypoints is done per starting
            // waypoint.
            for (int o = 0; o < Waypoints.Count - 1; o++)
            {
                for (int w = o + 1; w < Waypoints.Count; w++)
                {
                    Vector2 v1 = Waypoints[o].Pos;
                    Vector2 v2 = Waypoints[w].Pos;

                    float distSqr;
                    Vector2.DistanceSquared(ref v1, ref v2, out distSqr);
                    // The Epsilon lower bound skips waypoints that sit at the same position, and
                    // the Cat1 ray test stops links that pass through terrain.
                    if (distSqr >= float.Epsilon && distSqr < maxDistSqr
                        && !parentScreen.Physics.RayTerrainCollide(ref v1, ref v2, Category.Cat1))
                    {
                        ConnectWaypoints(Waypoints[o], Waypoints[w]);
                        ConnectWaypoints(Waypoints[w], Waypoints[o]);
                    }
                }
            }

            // The link set has changed, so the cached diagnostic vertices must be rebuilt on the
            // next draw.
            diagVertsDirty = true;

            DynamicWaypoints.Init(Waypoints, NUM_DYNAMIC_WAYPOINTS);
        }

        /// <summary>
        /// Adds a one-way link from wp1 to wp2. Links whose Dot with the new segment exceeds
        /// MaxAngleCloseness count as the same direction, and only the shortest of them is kept, so
        /// insertion order does not change which link survives.
        /// </summary>
        private void ConnectWaypoints(PathWaypoint wp1, PathWaypoint wp2)
        {
            float maxDot = Settings.MaxAngleCloseness;

            PathSegment seg1 = new PathSegment(wp1, wp2);
            //Get rid of worse connections (keep shorter similar angles)
            wp1.Connections.RemoveAll(s => { return (s.Dot(seg1) > maxDot) && (s.Length > seg1.Length); });
            //don't add a segment if theres a shorter equilavent that wasn't removed earlier
            if (!wp1.Connections.Exists(s => { return s.Dot(seg1) > maxDot && s.Length <= seg1.Length; }))
            {
                wp1.Connections.Add(seg1);
            }
        }

        #region Diagnostics
        #region IEditablePolygon Members
        /// <summary>
        /// Passes straight through to the settings object, so edits land in the settings and take
        /// effect on the next ApplySettings.
        /// </summary>
        public List<Vector2> EditableVerts { get { return Settings.EditableVerts; } set { Settings.EditableVerts = value; } }
        [ContentSerializerIgnore]
        public bool IsEditablePolygon { get { return false; } }

        void IDiagnosticsProvider.DrawDiag(Color drawColor)
        {
            VectorRenderer.SetViewProjMatrix(parentScreen.Camera3D.MatrixViewProj);

            // Each PathSegment contributes its A and B positions as one vertex pair, so the array
            // holds two vertices per link and is drawn as Length / 2 segments.
            if (diagVerts == null || diagVertsDirty)
            {
                diagVertsDirty = false;
                List<Vector2> diags = new List<Vector2>();
                foreach (PathWaypoint wp in Waypoints)
                {
                    foreach (PathSegment wpc in wp.Connections)
                    {
                        diags.Add(wpc.A.Pos);
                        diags.Add(wpc.B.Pos);
                    }
                }

                // The array is reallocated only when the link count changes; otherwise it is
                // refilled in place.
                if (diagVerts == null || diagVerts.Length != diags.Count)
                    diagVerts = new VertexPositionColor[diags.Count];
                for (int i = 0; i < diagVerts.Length; i++)
                {
                    diagVerts[i].Position = new Vector3(diags[i], 0);
                    diagVerts[i].Color = Color.Azure;
                }
            }
            if (diagVerts != null && diagVerts.Length > 0)
                VectorRenderer.DrawLineSegments(diagVerts, diagVerts.Length / 2);

            foreach (BezierSegment seg in diagSegments)
            {
                if (!seg.IsValid)
                    continue;
                // A single 30-vertex buffer is shared by all Bezier segments and is overwritten
                // for each one before it is drawn.
                if (diagSegmentVerts == null)
                    diagSegmentVerts = new VertexPositionColor[30];
                for(int i = 0;  i < 30; i++)
                {
                    // Dividing by 29 makes the 30 samples run from prop 0 at i = 0 to exactly 1 at
                    // i = 29, so both ends of the curve are drawn.
                    float prop = (float)i / 29f;
                    diagSegmentVerts[i].Position = new Vector3(seg.GetPosition(prop), 0);
                    // Samples beyond the segment's LastProp are green and those at or before it
                    // are red.
                    if (prop > seg.LastProp)
                        diagSegmentVerts[i].Color = Color.Green;
                    else
                        diagSegmentVerts[i].Color = Color.Red;
                }
                VectorRenderer.DrawLinePath(diagSegmentVerts, 30, false);
            }
        }
        #endregion
        #endregion
    }
}
