/*
 * Defines the objectives an ObjectiveManager checks. Each subclass decides completion from the
 * manager's state.
 */
using Gnomic.Entities;

using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;

namespace SquareHeroes.Entities
{
    public abstract class ObjectiveBase : IEditableObject
    {
        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }

        public abstract bool CheckIfComplete(ObjectiveManager objectiveManager);
    }

    public class CollectArtifactsObjective : ObjectiveBase
    {
        public int ArtifactsRequired = 1;

        public override bool CheckIfComplete(ObjectiveManager objectiveManager)
        {
            // Uses >=, so artifacts collected beyond the target still count as complete.
            return objectiveManager.ArtifactsCollected >= ArtifactsRequired;
        }
    }
}
