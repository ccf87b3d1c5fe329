/*
 * Marks a spot in a level, such as a crate, gnome or player spawn point, with a type, faction and
 * an optional data string. The settings hold the position; the entity reads it back through public
 * getters and through IEditableTransform2D, whose setter writes the new value into the settings.
 * Only when the game runs in the editor does Initialize create and activate a child ClipEntity3D
 * showing the marker, and the position setter then moves that clip too. ApplySettings must be
 * called before the getters are read, since no constructor creates Settings.
 */
using FarseerPhysics.Factories;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Dynamics.Contacts;
using Microsoft.Xna.Framework;
using Gnomic;
using Gnomic.Entities;
using Gnomic.Graphics;
using Gnomic.Sound;
using Gnomic.Util;
using SquareHeroes.Weapons;
using Gnomic.Inputs;
using Gnomic.Animation;
using Gnomic.Diagnostics;

namespace SquareHeroes.Entities
{
	public class LevelMarkerSettings : EntitySettings
	{
	    public LevelMarkerSettings()
	    {
	        EntityClass = "SquareHeroes.Entities.LevelMarker,SquareHeroesTypes";
	    }
	    
	    public Vector2 Position;
	    /// <summary>
	    /// The optional fields may be absent from content files and then keep their default values.
	    /// </summary>
	    [Microsoft.Xna.Framework.Content.ContentSerializer(Optional = true)]
	    public LevelMarkerType MarkerType;
	    [Microsoft.Xna.Framework.Content.ContentSerializer(Optional = true)]
	    public Faction Faction;
	    [Microsoft.Xna.Framework.Content.ContentSerializer(Optional = true)]
	    public string Data;
	}
	
	public class LevelMarker : Entity, IEditableTransform2D
	{
		public LevelMarkerSettings Settings;
		
		/// <summary>
		/// Reads from Settings, so it throws if ApplySettings has not run yet.
		/// </summary>
		public LevelMarkerType MarkerType
		{
			get { return Settings.MarkerType; }
		}
		
		public Vector2 Position
		{
			get { return Settings.Position; }
		}
		
		ClipEntity3D childClip;
		
		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);
			Settings = CastSettings<LevelMarkerSettings>(settings);
		}
		
		// IEditableTransform2D
		Vector2 IEditableTransform2D.Position
		{
			get
			{
				return Settings.Position;
			}
			set
			{
				Settings.Position = value;
				// childClip exists only in the editor, so outside it the move changes just the
				// stored position.
				if(childClip != null) childClip.Position = value;
			}
		}
		
		/// <summary>
		/// Scale and Rotation are stored for the editor interface but nothing here applies them to
		/// the marker or its clip.
		/// </summary>
		Vector2 IEditableTransform2D.Scale { get; set; }
		float IEditableTransform2D.Rotation { get; set; }
		
		public override void  Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);
			
			if(SquareHeroesGame.Instance.IsInEditor)
			{
				// create editor view via clip
				var clipSettings = new ClipEntity3DSettings() {
					Position = Settings.Position
				};
				// Marker types not listed get a clip with no ClipFile set, and PlayerSpawn sets a
				// clip file but no default animation.
				switch(Settings.MarkerType)
				{
					case LevelMarkerType.CrateSpawn:
						clipSettings.ClipFile = "Clips\\propAmmo";
						clipSettings.DefaultAnim = "crate";
						break;
					case LevelMarkerType.GnomeSpawn:
						clipSettings.ClipFile = "Clips\\propArtifacts";
						clipSettings.DefaultAnim = "gnome";
						break;
					case LevelMarkerType.PlayerSpawn:
						clipSettings.ClipFile = "Clips\\player";
						break;
				}
				// The clip is created from the settings here, then must be initialized on the same
				// screen before it is activated.
				childClip = (ClipEntity3D) clipSettings.CreateEntity();
				childClip.Initialize(parentScreen);
				childClip.Activate();
			}
		}
	}
}
