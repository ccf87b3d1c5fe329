/*
 * Holds the settings for an objective manager entity: a list of objectives and the name of a
 * script for completion. It also lets callers fetch one objective by its exact runtime type.
 */
using System;
using System.Collections.Generic;
using Gnomic.Entities;
using Gnomic.Binary;

namespace SquareHeroes.Entities
{
    public class ObjectiveManagerSettings : EntitySettings
    {
        public ObjectiveManagerSettings()
        {
            EntityClass = "SquareHeroes.Entities.ObjectiveManager, SquareHeroesTypes";
        }

        public List<ObjectiveBase> Objectives;
        public string OnCompleteScript;

        /// <summary>
        /// Compares exact runtime types, so an objective whose type is a subclass of T is not
        /// returned. The first match in list order wins, and null comes back when nothing matches.
        /// Objectives must be non-null, or the foreach throws.
        /// </summary>
        public T FindObjective<T>() where T : ObjectiveBase
        {
            Type examType = typeof(T);
            foreach (var objective in Objectives)
            {
                if (objective.GetType() == examType)
                {
                    return objective as T;
                }
            }
            return null;
        }
    }
}
