/*
 * Content-loaded settings for the crate manager entity, covering which crate settings files to
 * load and the spawn timing. Every field is optional, so content that omits one keeps the default
 * set here.
 */
using Gnomic;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
using System.Collections.Generic;
using Gnomic.Core.ContentDef;


namespace SquareHeroes.Entities
    {
    public class CrateManagerSettings : Gnomic.Entities.EntitySettings
        {

        [ContentSerializer (Optional = true)]
        public List<String> CrateSettingsFiles = new List<String> (new string [] {"Props/CrateSettings"});

        //Initial delay
        [ContentSerializer (Optional = true)]
        public float CrateSpawnTimeFirst = 20;
        //Range between drops
        [ContentSerializer (Optional = true)]
        public float CrateSpawnTimeGap = 10;

        public CrateManagerSettings()
            {
            // Names the entity type to create as an assembly-qualified string in the
            // SquareHeroesTypes assembly.
            EntityClass = typeof (CrateManager).FullName + ", SquareHeroesTypes";
            }
        }
    }
