/*
 * Plain data classes that set, per level, how many instances of each enemy template or pickup type
 * may be active, with enemy templates grouped into named pools that can be tied to chosen game
 * modes. ViewModelClass is kept out of serialization.
 */
using System.Collections.Generic;
using Gnomic.Util.ComponentModel;
using Microsoft.Xna.Framework.Content;
using Gnomic.Entities;

namespace SquareHeroes.Entities
{
    public class EnemyInstances : EditableFieldsType, IEditableObject
    {
        public string TemplateName;
        public int MaxActiveInstances = 5;

        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }
    }

    public class EnemyPool : EditableFieldsType, IEditableObject
    {
        public string PoolName;
        /// <summary>
        /// Optional in content and never initialised here, so a pool saved without this list reads
        /// back with it null.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<GameMode> OnlyForModes;
        public List<EnemyInstances> EnemyTypes;

        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }
    }

    public class PickupsInLevel : EditableFieldsType
    {
        public PickupType PickupType;
        public int MaxActiveInstances = 5;
    }
}
