/*
 * Holds the stored settings for a polygon-shaped sensor entity. It keeps the polygon's vertices
 * and the command lists that fire on enter, exit and button press, plus flags for what happens
 * after an event. It also exposes the vertices to a polygon editor, rebuilding the sensor's
 * physics when they change.
 */
using System.Collections.Generic;
using System.Linq;
using Gnomic;
using Gnomic.Graphics;

using Gnomic.Graphics.Sprites;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Gnomic.Diagnostics;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework.Content;
using Gnomic.Entities;

namespace SquareHeroes.Entities
{
    public class SensorSettings : EntitySettings, IEditablePolygon
    {
        public Vector2[] Vertices;
        /// <summary>
        /// The getter returns a new list, so editing it changes nothing until the list is assigned
        /// back. Assigning replaces Vertices and, once an entity has been created, rebuilds that
        /// entity's physics shape.
        /// </summary>
        [ContentSerializerIgnore]
        public List<Vector2> EditableVerts
        {
            get
            {
                return new List<Vector2>(this.Vertices);
            }
            set
            {
                this.Vertices = value.ToArray();
                // Before an entity exists, only the stored vertex data changes.
                if (this.CreatedEntity == null)
                    return;

                Sensor sensor = this.CreatedEntity as Sensor;
                sensor.CreatePhysics();
            }
        }
        [ContentSerializerIgnore]
        public bool IsEditablePolygon
        {
            get { return true; }
        }

        [ContentSerializer(Optional=true)]
        public List<EntityCommand> OnEnterCommands = new List<EntityCommand>();
        [ContentSerializer(Optional = true)]
        public List<EntityCommand> OnAllEnterCommands = new List<EntityCommand>();

        [ContentSerializer(Optional = true)]
        public List<EntityCommand> OnExitCommands = new List<EntityCommand>();
        [ContentSerializer(Optional = true)]
        public List<EntityCommand> OnAllExitCommands = new List<EntityCommand>();

        [ContentSerializer(Optional = true)]
        public List<EntityCommand> OnButtonPressedCommands = new List<EntityCommand>();

        [ContentSerializer(Optional = true)]
        public bool DeactivateAfterEvent;
        [ContentSerializer(Optional = true)]
        public bool DisableAfterEvent;

        public SensorSettings()
            : base()
        {
            // EntityClass names the type that is created from these settings. The sensor starts
            // with an empty polygon.
            this.EntityClass = "SquareHeroes.Entities.Sensor, SquareHeroesTypes";
            this.Vertices = new Vector2[0];
            this.DeactivateAfterEvent = false;
        }
    }

}
