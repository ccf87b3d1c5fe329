/*
 * Shows the scenario's tournament dialog entries one after another in a panel over the level.
 * Activation freezes the level's camera and player input, builds the "next" prompt for mouse or
 * gamepad, and animates the first entry in. Each entry moves from AnimatingIn to Reading when the
 * in-animation completes. A press of A or a left click starts AnimatingOut, and when that finishes
 * the index advances to the next entry or the screen deactivates. While a foe line is read,
 * randomly chosen chat sounds play in bursts until a time based on the text length. Deactivation
 * restores level input, shows the loadout screen again and invokes DeActivatedCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gnomic;
using Gnomic.Inputs;
using Gnomic.UI;
using Gnomic.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using Gnomic.Audio;
namespace SquareHeroes
{
	internal class DialogFoeScreen : GameScreen
	{
		/// <summary>
		/// Length in seconds of every slide in or out. It is also the upper bound of the random
		/// pause between chat sounds.
		/// </summary>
		private const float ANIM_DURATION = 0.5f;
		/// <summary>
		/// Chatter time per character: a 40-character line allows 40 × 0.1 = 4 seconds of foe chat
		/// audio.
		/// </summary>
		private const float CHAT_SECONDS_PER_CHAR = 0.1f;
		
		Player player;
		private bool IsUsingMouseKeyboard => player.PlayerInstanceSettings.InputDevice == InputDevice.Mouse;
		DialogState state = DialogState.AnimatingIn;

		int dialogId = 0;
		/// <summary>
		/// Returns null when the scenario has no dialog list or dialogId has run past its end, so
		/// callers check before use.
		/// </summary>
		private TournamentDialogEntry CurrentDialog
		{
			get
			{
				List<TournamentDialogEntry> d = GameStatus.Instance.Scenario.TournamentDialogs;
				if (d == null || dialogId >= d.Count)
				{
					return null;
				}
				return d[dialogId];
			}
		}
		
		Image background;
		Text text;
		Text nextText;
		CharacterClip foeClip;
		Text foeName;
		
		PlayerSettings foeSettings;
		
		List<UIEntityAnimator> anims;

		Image scientistHead;
			
		Cue chatCue;
		int lastChatId = 0;
		/// <summary>
		/// Both are in TotalTime seconds: a new chat sound may only start after nextChatTime and
		/// before maxChatTime.
		/// </summary>
		double nextChatTime = 0.0d;
		double maxChatTime = 0.0d;
		
		internal Action<DialogFoeScreen> DeActivatedCallback;
		
		public DialogFoeScreen()
		{
			PassDraw = true;
			PassUpdate = true;
			PassInput = false;			
		}
		
		public override void Initialize(GnomicGame game)
		{
			base.Initialize (game);
			
			background = GetEntity<Image>("background");
			text = GetEntity<Text>("text");
			nextText = GetEntity<Text>("nextText");
			foeClip = GetEntity<CharacterClip>("foeClip");
			foeName = GetEntity<Text>("foeName");
			scientistHead = GetEntity<Image>("scientistHead");
			
			// Every entity uses this same offset, derived from the background height, so the whole
			// panel moves as one piece.
			Vector2 screenPos = new Vector2(0.0f, 0.5f + background.Settings.Size.Y*0.5f);
			anims = new List<UIEntityAnimator>();
			anims.Add(new UIEntityAnimator(background, screenPos, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(text, screenPos, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(nextText, screenPos, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(foeClip, screenPos, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(foeName, screenPos, Vector2.One, ANIM_DURATION, true, true));
			anims.Add(new UIEntityAnimator(scientistHead, screenPos, Vector2.One, ANIM_DURATION, true, true));
		}
		
		protected override void OnActivate()
		{
			base.OnActivate();
			
			// Freezes the level while the dialog is up; OnDeactivate undoes this through
			// CurrentLevel.
			parentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = true;
			parentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = true;
			
			// The first local human player found decides whether the prompt names the left mouse
			// button or the gamepad A button.
			foreach (Player p in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
			{
				if (p.IsLocalHumanPlayer)
				{
					player = p;
					break;
				}
			}
			
			nextText.ClearBuilder();
			nextText.Append(IsUsingMouseKeyboard ? Resources.Strings.Dialog_Mouse_Next : Resources.Strings.Dialog_Controller_Next);
			
			nextText.Append(" ");
			nextText.Append(IsUsingMouseKeyboard ? ControlsScreen.GetInputKeyDisplayName(ButtonGeneric.LeftMouseButton) : ControlsScreen.GetGamepadButtonDisplayName(GamePadButton.A));
			
			dialogId = 0;
			AnimateIn();
			
			// Hide LoadoutScreen since its too visually busy with two windows
			SquareHeroesGame.Instance.SetDrawEnabledAndHandleInputOnActiveScreensOfType<LoadoutScreen>(false);
		}
		
		protected override void OnDeactivate()
		{
			base.OnDeactivate();
			
			if (SquareHeroesGame.Instance.CurrentLevel != null)
			{
				SquareHeroesGame.Instance.CurrentLevel.IsCameraControllerDisabled = false;
				SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled = false;
			}

			// Show if hidden
			SquareHeroesGame.Instance.SetDrawEnabledAndHandleInputOnActiveScreensOfType<LoadoutScreen>(true);
			
			// Drops the pending in/out completion handler so it cannot advance the dialog after
			// the screen has closed.
			anims[0].OnAnimComplete = null;
			
			if (this.DeActivatedCallback != null)
			{
				this.DeActivatedCallback(this);
			}
		}
		
		public override void Update(float dt)
		{
			base.Update(dt);
			
			if (state == DialogState.Reading)
			{
				// Scientist entries skip the chat loop because their single sound is started in
				// OnAnimInComplete.
				if (CurrentDialog != null && !CurrentDialog.IsScientist)
				{
					UpdateChatAudio();
				}

				// Presses only count in the Reading state, so input during an animation is
				// ignored.
				if (Input.ButtonJustDownMapped(MappedButtons.A) || 
					Input.ButtonJustDownGeneric(ButtonGeneric.LeftMouseButton))
				{
					AnimateOut();
				}
			}
		}
		
		void UpdateChatAudio()
		{
			if (foeSettings == null)
				return;
			
			if (foeSettings.ChatSounds.Count < 1)
				return;

			// nextChatTime is then parked at MaxValue, so only the end of the current cue can
			// schedule the next one.
			if (TotalTime > nextChatTime && TotalTime < maxChatTime)
			{
				PlayChatAudio();
				nextChatTime = double.MaxValue;
				return;
			}

			// If the sound is done playing, wait a random amount of time to start it again
			if (chatCue != null && !chatCue.IsPlaying)
			{
				// Sets the pause to 0.5 × a random fraction, i.e. between 0 and 0.5 seconds,
				// before the next burst.
				nextChatTime = TotalTime + ANIM_DURATION * Rand.NextFloat();
				chatCue = null;
			}
		}
		
		void PlayChatAudio()
		{
			if (foeSettings == null)
				return;
			
			// Randomize the chat playback
			int id = Rand.Next(foeSettings.ChatSounds.Count);
			// Rerolls until the pick differs from the previous one. The check on Count stops an
			// endless loop when only one sound exists.
			while (id == lastChatId && foeSettings.ChatSounds.Count > 1)
			{
				id = Rand.Next(foeSettings.ChatSounds.Count);
			}
			chatCue = parentGame.Audio.Play(foeSettings.ChatSounds[id], true);
			// Sets the pitch to 0.2 × (−1 + 2r), which spreads each burst randomly between −0.2
			// and +0.2.
			chatCue.Sound.Pitch = 0.2f * (-1.0f + 2.0f * Rand.NextFloat());
			chatCue.Sound.Volume = 0.5f;
			lastChatId = id;
		}

		private void StartAnimations(bool animateOut, Action<UIEntityAnimator> onComplete)
		{
			// All animators share one duration and start together, so the first one's completion
			// stands for the whole group.
			this.anims[0].OnAnimComplete = onComplete;
			foreach (UIEntityAnimator uea in this.anims)
			{
				uea.StartAnimation(animateOut);
			}
		}
		
		private void UpdateDialog()
		{
			TournamentDialogEntry entry = this.CurrentDialog;
			if (entry == null)
				return;
			
			string textvalue = parentGame.Resources.GetString(entry.Dialog);
			text.TextValue = textvalue;
			// Restarts the chat window for this entry. Setting nextChatTime to 0 in AnimateIn lets
			// the first burst begin as soon as reading starts.
			maxChatTime = TotalTime + textvalue.Length * CHAT_SECONDS_PER_CHAR;
			
			if (entry.IsScientist)
			{
				foeName.TextValue = "";
				scientistHead.IsVisible = true;
				foeClip.IsVisible = false;
			}
			else
			{
				BotDefinition foe = BotDefinition.Foes[(int)entry.Character];
				foeName.TextValue = parentGame.Resources.GetString(foe.Name);
				// foeSettings is only replaced for foe entries, and chat audio only runs for foe
				// entries.
				foeSettings = base.ParentGame.Content.Load<PlayerSettings>(foe.SkinFile);

				foeClip.Character = entry.Character;
				foeClip.PlayAnim("weapon_none");
				foeClip.SetGunArmRotation (80.0f);
				foeClip.IsVisible = true;
				scientistHead.IsVisible = false;
			}
		}
		
		private void AnimateIn()
		{
			state = DialogState.AnimatingIn;
			
			nextChatTime = 0.0d;
			
			UpdateDialog();
			StartAnimations(false, OnAnimInComplete);
		}
		
		private void OnAnimInComplete(UIEntityAnimator anim)
		{
			state = DialogState.Reading;
			
			// If this is scientist dialog, play its audio
			TournamentDialogEntry entry = this.CurrentDialog;
			if (entry != null && entry.IsScientist && !string.IsNullOrEmpty(entry.SoundToPlay))
			{
				chatCue = SquareHeroesGame.Instance.Audio.Play(entry.SoundToPlay, true);
			}
		}
		
		private void AnimateOut()
		{
			state = DialogState.AnimatingOut;
			
			StartAnimations(true, OnAnimOutComplete);
			StopChatAudio();
		}
		
		void StopChatAudio()
		{
			// Stop the chat audio
			if (chatCue != null && chatCue.IsPlaying)
				chatCue.Stop();
		}
		
		private void OnAnimOutComplete(UIEntityAnimator anim)
		{
			dialogId++;
			// Moves to the next entry, or closes the screen after the last one.
			if (dialogId < GameStatus.Instance.Scenario.TournamentDialogs.Count)
			{
				AnimateIn();
			}
			else
			{
				Deactivate();
			}
		}
		
		private enum DialogState
		{
			AnimatingIn,
			AnimatingOut,
			Reading
		}
	}
}
