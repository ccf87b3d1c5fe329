/*
 * Stores the waypoints and tuning values for a path manager entity, and exposes the waypoints as
 * editable vertices whose setter stores a new array and re-applies these settings to an entity
 * already created from them.
 */
using System.Collections.Generic;
using Gnomic.Diagnostics;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.AI.Path
{
    public class AIPathManagerSettings : EntitySettings, IEditablePolygon
    {
        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            get
            {
                // Returns a copy, so edits to the list reach Waypoints only when assigned back
                // through the setter.
                return new List<Vector2>(Waypoints);
            }
            set
            {
                Waypoints = value.ToArray();
                // With no entity created yet, the new waypoints are only stored.
                if (CreatedEntity != null)
                {
                    CreatedEntity.ApplySettings(this);
                }
            }
        }

        [ContentSerializerIgnore]
        public bool IsEditablePolygon { get { return false; } }

        public float MaxConnectionLength = 10f;
        public float WaypointRadius = 2f;
        public float MaxAngleCloseness = 0.7f;
        public Vector2[] Waypoints = new Vector2[]
        {
            new Vector2(-2, 0),
            new Vector2(2, 0)
        };

        public AIPathManagerSettings()
        {
            EntityClass = "SquareHeroes.AI.Path.AIPathManager, SquareHeroesTypes";
            ActivateByDefault = true;
        }
    }
}
