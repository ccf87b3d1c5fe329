/*
 * One line of tournament dialog spoken by a character, loaded through the content pipeline.
 */
using System.Xml.Serialization;
using SquareHeroes;
using System.Resources;
using System;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes
{
    public class TournamentDialogEntry
    {
        public TournamentCharacter Character { get; set; }
        public String Dialog { get; set; }
        
        /// <summary>
        /// Optional for the content pipeline, and excluded from XmlSerializer output.
        /// </summary>
        [ContentSerializer(Optional=true), XmlIgnore]
        public bool IsScientist { get; set; }

        [ContentSerializer(Optional=true), XmlIgnore]
        public String SoundToPlay { get; set; }
    }
}
