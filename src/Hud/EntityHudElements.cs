/*
 * Gathers an entity's HUD children, meaning its NameText and every ValueBarImage keyed by name,
 * and positions, scales, shows and fills them. The owner calls UpdateOffsets with a world position
 * and camera, and UpdateZoomFactors with depths. Bars stack on screen in dictionary enumeration
 * order. The entity's Killed event hides all elements and refills every bar.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gnomic.Graphics;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;

namespace SquareHeroes.Hud
{
	/// <summary>
	/// This class stores data about which hud elements are active for an entity.
	/// The ValueBarImages are used to position themselves relative to this entity.
	/// At the moment, these values are stored under the same entity as the hud element.
	/// </summary>
	public sealed class EntityHudElements
	{
		const float DEFAULT_ENTITY_HEIGHT = 1.0f;
		const float DEFAULT_HEIGHT_PROPORTION = 1.2f;
		const float DEFAULT_BAR_SPACING = 0.275f;

		private Dictionary<string, ValueBarImage> m_valueBars;
		public Text NameText;
		public ValueBarImage HealthBar;
		public ValueBarImage AmmoBar;
		public ValueBarImage LootBar;

		Vector2 rankTextSizePixels;

		float m_entityHeight = DEFAULT_ENTITY_HEIGHT;
		float m_heightProportion = DEFAULT_HEIGHT_PROPORTION;
		float m_barSpacing = DEFAULT_BAR_SPACING;

		public float EntityHeight { get { return m_entityHeight; } set { m_entityHeight = value; } }

		public EntityHudElements( SquareHeroesEntity entity )
		{
			Initialize( entity );
			// The handler keeps this object alive for as long as the entity is, and it runs on
			// every kill, whether or not Deactivate was called.
			entity.Killed += () =>
			{
				SetVisible( false );
				ResetToDefaults();
			};
		}

		public void UpdateOffsets( Vector2 position, Camera3D camera )
		{
			float baseLevel = m_entityHeight * m_heightProportion;
			int offsetIndex = 0;
			foreach( var valueBar in m_valueBars.Values )
			{
				// Bars rise from entityHeight × heightProportion in spacing steps, each centred
				// horizontally on its projected point. With the defaults they sit 1.2, 1.475 and
				// 1.75 above the position.
				float level = baseLevel + offsetIndex * m_barSpacing;
				var offsetPosition = new Vector3( position.X, position.Y + level, 0f );
				Vector3 projected = camera.Project( offsetPosition, Matrix.Identity );
				valueBar.Position = new Vector2( projected.X - valueBar.ZoomedSize.X * 0.5f, projected.Y );
				offsetIndex++;
			}

			if( NameText != null )
			{
				// The name sits half a step above the next free slot. With two bars and the
				// defaults, that is 1.2 + 2.5 × 0.275 = 1.8875.
				float level = baseLevel + ( offsetIndex + 0.5f ) * m_barSpacing;

				var offsetPosition = new Vector3( position.X, position.Y + level, 0f );
				Vector3 projected = camera.Project( offsetPosition, Matrix.Identity );

				Rectangle r = NameText.DestRect;
				// The text is centred on half of its width plus rankTextSizePixels.X, and centred
				// vertically on the projected point.
				NameText.Position = new Vector2( projected.X - ( r.Width + rankTextSizePixels.X )* 0.5f, projected.Y - r.Height*0.5f );
			}
		}

		public void UpdateZoomFactors( float nearDepth, float targetZ )
		{
			// A target twice as deep as nearDepth halves each bar's zoom. targetZ must be nonzero,
			// because float division by zero gives infinity or NaN.
			float zoomFactor = nearDepth/targetZ;

			foreach( var valueBar in m_valueBars.Values )
			{
				valueBar.ZoomFactor = zoomFactor;
			}
		}

		public void SetValue( string name, float maxValue, float currentValue )
		{
			// An unknown name throws KeyNotFoundException.
			var bar = m_valueBars[name];
			bar.SetAmount( maxValue, currentValue );
		}

		public void SetVisible( bool visible )
		{
			if( NameText != null )
			{
				NameText.IsVisible = visible;
			}

			foreach( var valueBar in m_valueBars.Values )
			{
				valueBar.IsVisible = visible;
			}
		}

		public void ForceShow()
		{
			foreach( var valueBar in m_valueBars.Values )
			{
				valueBar.ForceShow();
			}
		}

		public void ResetToDefaults()
		{
			foreach( var valueBar in m_valueBars.Values )
			{
				valueBar.Amount = 1f;
			}
		}

		public void Activate( Gnomic.GameScreen parentScreen )
		{
			if( NameText != null )
			{
				NameText.Activate( parentScreen );
			}

			foreach( var valueBar in m_valueBars.Values )
			{
				valueBar.Activate( parentScreen );
			}

			SetVisible( true );
		}

		public void Deactivate()
		{
			if( NameText != null )
			{
				NameText.Deactivate();
			}

			foreach( var valueBar in m_valueBars.Values )
			{
				valueBar.Deactivate();
			}
		}

		private void Initialize( SquareHeroesEntity entity )
		{
			NameText = entity.GetChildByName<Text>( "NameText", false );

			m_valueBars = new Dictionary<string, ValueBarImage>();
			foreach( var valueBar in
					entity.Children.Where( c => c is ValueBarImage ).Cast<ValueBarImage>() )
			{
				// A later child bar with the same Name replaces the earlier one.
				m_valueBars[valueBar.Name] = valueBar;
			}

			// assign the ValueBars to the elements here, where we derive the names of these elements from the field names
			foreach( var field in GetType().GetFields() )
			{
				// GetFields() returns only public fields, so HealthBar, AmmoBar and LootBar are
				// filled only when a child bar has exactly that name; any that don't match stay
				// null.
				if( field.FieldType == typeof( ValueBarImage ) && m_valueBars.ContainsKey( field.Name ) )
				{
					field.SetValue( this, m_valueBars[field.Name] );
				}
			}

		}
	}
}
