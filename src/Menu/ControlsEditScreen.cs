/*
 * Menu screen for rebinding controls, showing either keyboard/mouse bindings or gamepad bindings
 * in one grid, chosen by IsKeyboardMode. The Fill methods copy the current bindings from
 * GameStatus.Instance.Options into row structs and rebind the grid while keeping the focused row.
 * Once a row stays selected past one frame, Update waits for a single fresh key, mouse click or
 * pad button, stores it through the options, clears the selection and refills the grid. OK applies
 * both binding sets; Start does the same when no row is waiting.
 */
using System;
using System.Collections.Generic;
using Gnomic;
using Gnomic.Graphics;
using Gnomic.Graphics.Anim;
using Gnomic.Inputs;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SquareHeroes.Menu
{
	/// <summary>
	/// Grid row adapter: Input is the translated action name and Button the display name of the
	/// bound key. The setter accepts only an enum member name and silently ignores any other
	/// string.
	/// </summary>
	struct InputKeyRow
	{
		public string Input
		{
			get
			{
				return InputKey.Input.GetTranslatedValue ( SquareHeroesGame.Instance.Resources, false );
			}
		}
		public string Button
		{
			get
			{
				return ControlsScreen.GetInputKeyDisplayName ( InputKey.Key );
			}

			set
			{
				ButtonGeneric key;
				if ( Enum.TryParse ( value, out key ) )
				{
					InputKey.Key = key;
				}
			}
		}
		public InputKey InputKey;
	}
	struct InputButtonRow
	{
		public string Input
		{
			get
			{
				return InputButton.Input.GetTranslatedValue ( SquareHeroesGame.Instance.Resources, false );
			}
		}
		public string Button
		{
			get
			{
				return ControlsScreen.GetGamepadButtonDisplayName ( InputButton.Button );
			}

			set
			{
				GamePadButton button;
				if ( Enum.TryParse ( value, out button ) )
				{
					InputButton.Button = button;
				}
			}
		}
		public InputButton InputButton;
	}

	public class ControlsEditScreen : MenuScreen
	{
		private Image background, backgroundInGame;
		private Grid gridInputs;
		private Text txtToggleDevice;

		/// <summary>
		/// Selected row from the previous Update. Rebinding waits until a row has stayed selected
		/// for one frame, so the press that selected the row is never captured as its binding.
		/// </summary>
		private int gridKeysSelectedRowIdLast = -1;

		/// <summary>
		/// Read at activation and by every handler; set it before the screen is activated.
		/// </summary>
		public bool IsKeyboardMode = true;
		List<InputKeyRow> gridSourceKeys;
		List<InputButtonRow> gridSourceButtons;

		public override void Initialize(GnomicGame game)
 		{
			base.Initialize( game );

			GetEntity<MenuItem>( "mnuOk" ).OnItemExecuted = OnOkClicked;
			GetEntity<MenuItem>( "mnuSetDefaults" ).OnItemExecuted = OnRestoreDefaultsClicked;

			background = GetEntity<Image>( "background" );
			backgroundInGame = GetEntity<Image>( "backgroundInGame" );

			gridInputs = GetEntity<Grid>( "gridInputs" );
			txtToggleDevice = GetEntity<Text> ( "txtToggleDevice" );

			gridSourceKeys = new List<InputKeyRow> ( 20 );
			gridSourceButtons = new List<InputButtonRow> ( 20 );

			PassDraw = PassUpdate = true;
			PassInput = false;
		}

		protected override void OnActivate ()
		{
			base.OnActivate ();

			background.IsVisible = !SquareHeroesGame.Instance.IsLevelLoaded;
			backgroundInGame.IsVisible = SquareHeroesGame.Instance.IsLevelLoaded;

			if ( IsKeyboardMode ) 
			{
				FillGridKeys ();
			}
			else
			{
				FillGridGamepad ();
			}
		}

		void OnRestoreDefaultsClicked ( MenuItem obj )
		{
			if ( IsKeyboardMode )
			{
				GameStatus.Instance.Options.SetKeysToDefault ();
				FillGridKeys ();
			}
			else
			{
				GameStatus.Instance.Options.SetButtonsToDefault ();
				FillGridGamepad ();
			}
		}

		void OnOkClicked ( MenuItem mi )
		{
			// Both sets are applied whichever mode is shown.
			GameStatus.Instance.Options.ApplyKeyInputs ();
			GameStatus.Instance.Options.ApplyButtonInputs ();
			Deactivate ( 0.1f );
		}

		void FillGridKeys ()
		{
			gridSourceKeys.Clear ();
 
			for ( int i = 0; i < GameStatus.Instance.Options.InputKeys.Length; i ++ )
			{
				gridSourceKeys.Add ( new InputKeyRow () { InputKey = GameStatus.Instance.Options.InputKeys [i] } );
			}

			// Keeps the focus on the same row index across the DataSource swap.
			int prev = gridInputs.FocusedRowId;
			gridInputs.DataSource = gridSourceKeys;
			gridInputs.FocusedRowId = prev;
		}

		void FillGridGamepad ()
		{
			gridSourceButtons.Clear ();
 
			for ( int i = 0; i < GameStatus.Instance.Options.InputButtons.Length; i ++ )
			{
				// Only actions that a gamepad may rebind become rows, so a grid row index does not
				// match the index in InputButtons; Update therefore reads the row's own
				// InputButton.
				if ( IsInputValidForGamepad ( GameStatus.Instance.Options.InputButtons [i].Input ) )
				{
					gridSourceButtons.Add ( new InputButtonRow () { InputButton = GameStatus.Instance.Options.InputButtons [i] } );
				}
			}

			int prev = gridInputs.FocusedRowId;
			gridInputs.DataSource = gridSourceButtons;
			gridInputs.FocusedRowId = prev;
		}

		/// <summary>
		/// Movement, aim directions, chat and console are fixed on the pad; any input not listed
		/// also returns false.
		/// </summary>
		private bool IsInputValidForGamepad ( Entities.PlayerInputs input )
		{
			switch ( input )
			{
				case Entities.PlayerInputs.ToggleMelee:
				case Entities.PlayerInputs.CycleWeapons:
				case Entities.PlayerInputs.Attack:
				case Entities.PlayerInputs.SetWeapon1:
				case Entities.PlayerInputs.SetWeapon2:
				case Entities.PlayerInputs.SetWeapon3:
				case Entities.PlayerInputs.SetWeapon4:
				case Entities.PlayerInputs.SetWeapon5:
				case Entities.PlayerInputs.ShowScores:
					return true;

				case Entities.PlayerInputs.MoveUp:
				case Entities.PlayerInputs.MoveDown:
				case Entities.PlayerInputs.MoveLeft:
				case Entities.PlayerInputs.MoveRight:
				case Entities.PlayerInputs.AttackUp:
				case Entities.PlayerInputs.AttackDown:
				case Entities.PlayerInputs.AttackLeft:
				case Entities.PlayerInputs.AttackRight:
				case Entities.PlayerInputs.Chat:
				case Entities.PlayerInputs.ShowConsole:
					return false;
			}

			return false;
		}

		public override void Update(float dt)
		{
			base.Update ( dt );

			if ( gridInputs.SelectedRowId >= 0 && gridKeysSelectedRowIdLast == gridInputs.SelectedRowId )
			{
				if ( IsKeyboardMode )
				{
					ButtonGeneric key;
					if ( TryGetSingleKeyJustDown ( out key ) )
					{
						// Rebinds through the row's action, not its index, so this also stays
						// correct for the filtered gamepad list.
						InputKey selectedKey = gridSourceKeys [ gridInputs.SelectedRowId ].InputKey;

						GameStatus.Instance.Options.SetInputKey ( selectedKey.Input, key );

						// Clearing the selection ends the wait, so a held key is not applied a
						// second time.
						gridInputs.SelectedRowId = -1;

						FillGridKeys ();
					}
				}
				else
				{
					GamePadButton button;
					if ( TryGetSingleButtonJustDown ( out button ) )
					{
						InputButton selectedButton = gridSourceButtons [gridInputs.SelectedRowId].InputButton;

						GameStatus.Instance.Options.SetInputButton ( selectedButton.Input, button );

						gridInputs.SelectedRowId = -1;

						FillGridGamepad ();
					}
				}
			}
			else if ( SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen () == this )
			{
				// Start works as OK, but only while no row is awaiting a key and this screen has
				// focus.
				if ( Input.ButtonJustDownMapped ( MappedButtons.Start ) )
				{
					OnOkClicked ( null );
				}
			}

			gridKeysSelectedRowIdLast = gridInputs.SelectedRowId;
		}

		/// <summary>
		/// Accepts a key only if no key at all was down last frame and exactly one is down now. Two
		/// keys pressed together are rejected, and in that case mouse clicks are checked instead.
		/// </summary>
		private bool TryGetSingleKeyJustDown ( out ButtonGeneric button )
		{
			button = 0;

			if ( Input.LastKeyboardState.GetPressedKeys ().Length > 0 )
			{
				return false;
			}

			Keys[] keys = Input.CurrentKeyboardState.GetPressedKeys ();
			if ( keys.Length == 1 )
			{
				// The cast relies on ButtonGeneric sharing the numeric values of Keys.
				button = (ButtonGeneric)keys [0];
				return true;
			}
			else
			{
				if ( Input.MouseJustDown ( MouseButton.Left ) )
				{
					button = ButtonGeneric.LeftMouse;
					return true;
				}
				else if ( Input.MouseJustDown ( MouseButton.Right ) )
				{
					button = ButtonGeneric.RightMouse;
					return true;
				}
				else if ( Input.MouseJustDown ( MouseButton.Middle ) )
				{
					button = ButtonGeneric.MiddleMouse;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the first newly pressed button, scanning pads by index and then buttons in enum
		/// order; EndOfList marks that nothing was pressed.
		/// </summary>
		private bool TryGetSingleButtonJustDown ( out GamePadButton newButton )
		{
			for ( int i = 0; i < Input.UpdatePadIds.Count; i ++ )
			{
				for ( GamePadButton button = 0; button < GamePadButton.EndOfList; button ++ )
				{
					if ( Input.PadJustDown ( i, button ) )
					{
						newButton = button;
						return true;
					}
				}
			}

			newButton = GamePadButton.EndOfList;
			return false;
		}
	}
}
