/*
 * Pulls chosen kinds of pickups towards the entity this field is attached to. CreatePhysics builds
 * a sensor circle whose collision callback records matching pickups in a set and marks them
 * InField. Each Update moves the circle onto the parent's position, drops pickups that are no
 * longer activated, and pushes the rest towards the centre. Deactivating disables the circle and,
 * through ReleaseAll, clears every InField flag so other fields can catch those pickups again.
 * Initialize must run before Update or activation, because it creates both the set and the body.
 */
using System;
using System.Linq;
using System.Collections.Generic;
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
	public class GravityFieldSettings : EntitySettings
	{
	    public GravityFieldSettings()
	    {
	        // EntityClass names the concrete entity type for these settings, in "type, assembly"
	        // form.
	        EntityClass = "SquareHeroes.Entities.GravityField,SquareHeroesTypes";
	    }
	    
	    public float Radius = 5;
	    public float Density = 5;
	    public float GravityForce = 5;
	    /// <summary>
	    /// Starts empty, so a field with default settings captures no pickups at all.
	    /// </summary>
	    public List<PickupType> PickupTypes = new List<PickupType>();
	}
	
	public class GravityField : Entity
	{
		public GravityFieldSettings Settings;
		
		public GravityField()
		{ Settings = new GravityFieldSettings(); }
		
		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);
			// Settings keeps the object created in the constructor until this call replaces it.
			Settings = CastSettings<GravityFieldSettings>(settings);
		}
		
		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);
			// The set must exist before CreatePhysics attaches OnFieldCollision, because that
			// handler adds to it.
			m_pickups = new HashSet<Pickup>();
			
			CreatePhysics();
		}
		
		public override void Update(float dt)
		{
			base.Update(dt);
			var p = (SquareHeroesEntity) Parent;
			
			// The field follows its parent every frame, so Parent must be a SquareHeroesEntity or
			// this cast throws.
			m_field.Position = p.Position;
			
			// update pickups (apply gravity towards centre for pickups caught in the field)
			m_pickups.RemoveWhere(pickupIsDeactivatedPredicate);
			
			// The push has fixed strength GravityForce and does not depend on distance; only its
			// direction comes from the offset.
			Vector2 force;
			foreach(var pickup in m_pickups)
			{
				force = m_field.Position - pickup.Position;
				// A pickup sitting on the centre gets no push, because normalizing a zero-length
				// vector gives NaN.
				if(Math.Abs(force.X) > float.Epsilon || Math.Abs(force.Y) > float.Epsilon)
				{
					force.Normalize();
					pickup.ApplyForce(force * Settings.GravityForce);
				}
			}
		}
		
		// stop all gravity and unblock all pickups
		public void ReleaseAll()
		{
			// release any blocked pickups
			foreach(var pickup in m_pickups)
			{
				// Clearing the flag lets OnFieldCollision, here or in another field, capture the
				// pickup again later.
				pickup.InField = false;
			}
			m_pickups.Clear();
		}
		
		protected override void OnActivate()
		{
			base.OnActivate();
			var p = (SquareHeroesEntity) Parent;
			// The body is moved onto the parent before it is enabled, so its first contacts are
			// tested at the current position.
			m_field.Position = p.Position;
			m_field.Enabled = true;
		}
		
		protected override void OnDeactivate()
		{
			base.OnDeactivate();
			m_field.Enabled = false;
			
			ReleaseAll();
		}
		
		bool OnFieldCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
		{
			var pu = fixtureB.Body.UserData as Pickup;
			// A pickup is taken only if its type is listed, it is active, and no field already
			// holds it; the InField check stops two fields sharing one pickup.
			if(pu != null && Settings.PickupTypes.Contains(pu.PickupType) && pu.IsActivated && !pu.InField)
			{
				m_pickups.Add(pu);
				pu.InField = true;
			}
			// Returning false cancels the contact in Farseer, so the field detects pickups without
			// pushing them physically.
			return false;
		}
		
		internal void CreatePhysics()
		{
			// ParentScreen must already be set, which is why Initialize calls this after
			// base.Initialize.
			m_field = BodyFactory.CreateCircle(base.ParentScreen.Physics.World,
				Settings.Radius, Settings.Density, Vector2.Zero, BodyType.Static, this);
			m_field.IsSensor = true;
			m_field.IsStatic = false;
			m_field.OnCollision += OnFieldCollision;
			// A field created while inactive stays disabled until OnActivate enables it.
			if(!isActivated) m_field.Enabled = false;
			m_field.CollisionCategories = Category.None;
			// Only pickups are detected, and the field itself belongs to no category.
			m_field.CollidesWith = (Category)CollisionCategory.GravityFieldCollidesWith;
		}
		
		Body m_field;
		
		HashSet<Pickup> m_pickups;
		
		private static bool PickupIsDeactivated(Pickup p) { return !p.IsActivated; }
		
		/// <summary>
		/// Made once per instance, so RemoveWhere receives the same delegate on every Update.
		/// </summary>
		private Predicate<Pickup> pickupIsDeactivatedPredicate = new Predicate<Pickup>(PickupIsDeactivated);
	}
}
