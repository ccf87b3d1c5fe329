/*
 * Runs an in-level tutorial as a chain of states. Each state has a dialog text, optional key or
 * button hints and a voice clip, which slide in and out together with a shared background and head
 * image. Initialize builds the entities and animators for each state, keyed by the state's integer
 * value. OnActivate picks the first local human player, hides everything, hooks the radial-menu
 * callback and starts at Hello. Each frame, Update checks the current state's goal; once it is
 * met, TransitionTo slides the old state out, swaps visibility, slides the next one in, and only
 * then runs OnStateStarted to set timers and queue alien commands. Reaching Complete marks the
 * player's profile, informs achievements and the OnTutorialComplete action, and deactivates the
 * screen.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Gnomic;
using Gnomic.Anim;
using Gnomic.Audio;
using Gnomic.Entities;
using Gnomic.EntityServices;
using Gnomic.Inputs;
using Gnomic.IO;
using Gnomic.UI;
using Gnomic.Util;

using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Weapons;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Menu
{
    /// <summary>
    /// The UI pieces of one tutorial state. Either button text may be null when the state has no
    /// hint. Anims holds one animator for each text that exists.
    /// </summary>
    public class TutorialStateEntities
    {
        public Text Dialog;
        public Text ButtonMouseKB;
        public Text ButtonController;
        public string SoundId;
        public List<UIEntityAnimator> Anims = new List<UIEntityAnimator>();
    }

    public class TutorialScreen : GameScreen
    {
        /// <summary>
        /// Wait length for the Hello and Goodbye states, which move on by timer instead of by a
        /// player action.
        /// </summary>
        const float TRANSITION_TIME_INTRO = 10f;
        const float TRANSITION_TIME_OUTRO = 10f;

        TutorialState currentState;

        /// <summary>
        /// Keyed by (int)TutorialState, so the next state's entities can be reached by adding one
        /// to the current value.
        /// </summary>
        Dictionary<int, TutorialStateEntities> stateEntities = new Dictionary<int, TutorialStateEntities>();
        SimpleTimer transitionTimer = new SimpleTimer(TRANSITION_TIME_INTRO);
        Image background;
        Image head;
        UIEntityAnimator animBackground;
        UIEntityAnimator animHead;

        Player player;
        
        private bool IsUsingMouseKeyboard { get { return player.PlayerInstanceSettings.InputDevice == InputDevice.KeyboardMouse; } }

        bool radialMenuUsed = false;

        /// <summary>
        /// True from TransitionTo until the incoming animation finishes. Update skips goal checks
        /// meanwhile, so a goal met during an animation cannot start a second transition.
        /// </summary>
        bool isTransitioning = false;

        Cue currentVoice = null;

        public Action OnTutorialComplete = null;


        public TutorialScreen()
        {
            this.PassDraw = true;
            this.PassUpdate = true;
            this.PassInput = true;
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            background = GetEntity<Image>("background");
            head = GetEntity<Image>("head");

            // One shared target position for the background, the head and every state text, offset
            // by half the background's height.
            Vector2 onPos = new Vector2(0, 0.5f + background.Settings.Size.Y / 2f);
            animBackground = new UIEntityAnimator(background, onPos, Vector2.One, 0.5f, true);
            animHead = new UIEntityAnimator(head, onPos, Vector2.One, 0.5f, true);

            TutorialState state;

            // Relies on TutorialState values from Hello to Goodbye being contiguous, because
            // state entities are looked up by integer cast.
            for (state = TutorialState.Hello; state <= TutorialState.Goodbye; state++)
            {
                TutorialStateEntities entities = new TutorialStateEntities();

                // Entity names and sound ids are built from the state number. For example, state 3
                // looks up text03, text03MouseKB and text03Controller, and uses sound Tutorial03.
                entities.Dialog = GetEntity<Text>(string.Format("text0{0}", (int)state));
                entities.ButtonMouseKB = GetEntity<Text>(string.Format("text0{0}MouseKB", (int)state));
                entities.ButtonController = GetEntity<Text>(string.Format("text0{0}Controller", (int)state));
                entities.SoundId = string.Format("Tutorial0{0}", (int)state);

                // Only states that name a control get their hint texts filled. The translated text
                // is a format string with one slot for the key or button name.
                PlayerInputs? playerInputs = null;

                switch (state)
                {
                    case TutorialState.Melee:
                        playerInputs = PlayerInputs.Attack;
                        break;

                    case TutorialState.WeaponToggle:
                        playerInputs = PlayerInputs.ToggleMelee;
                        break;

                    case TutorialState.RadialMenu:
                        playerInputs = PlayerInputs.ToggleMelee;
                        break;
                }

                if (playerInputs != null)
                {
                    if (entities.ButtonMouseKB != null)
                    {
                        entities.ButtonMouseKB.TextValue = string.Format(
                            parentGame.Resources.GetString(entities.ButtonMouseKB.Settings.TranslationTag), 
                            ControlsScreen.GetKeyNameForInput(playerInputs.Value));
                    }
                    
                    if (entities.ButtonController != null)
                    {
                        entities.ButtonController.TextValue = string.Format(
                            parentGame.Resources.GetString(entities.ButtonController.Settings.TranslationTag), 
                            ControlsScreen.GetGamepadButtonNameForInput(playerInputs.Value));
                    }
                }

                // The dialog always gets an animator; the hint texts get one only when they exist,
                // so Transition moves just the entities that are present.
                entities.Anims.Add(new UIEntityAnimator(entities.Dialog, onPos, Vector2.One, 0.5f, true));
                
                if (entities.ButtonMouseKB != null)
                {
                    entities.Anims.Add(new UIEntityAnimator(entities.ButtonMouseKB, onPos, Vector2.One, 0.5f, true));
                }

                if (entities.ButtonController != null)
                {
                    entities.Anims.Add(new UIEntityAnimator(entities.ButtonController, onPos, Vector2.One, 0.5f, true));
                }

                stateEntities[(int)state] = entities;
            }

        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // The first local human in the level's player list becomes the player whose progress
            // drives every state.
            foreach (Player pl in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                if (pl.IsLocalHumanPlayer)
                {
                    player = pl;
                    break;
                }
            }

            TutorialState state;

            // Every state starts hidden; TransitionTo shows only the one being entered.
            for (state = TutorialState.Hello; state <= TutorialState.Goodbye; state++)
            {
                SetStateEntitiesVisible(state, false);
            }

            //Get told when the radial menu is used.
            LocalPlayerController playerController = player.playerController as LocalPlayerController;
            // The hook is set on each activation and cleared in OnDeactivate.
            playerController.RadialMenu.OnRadialMenuUsedToSwitchWeapons = OnRadialMenuUsed;

            // NotStarted makes TransitionTo skip the outgoing animation, because nothing is on
            // screen yet.
            this.currentState = TutorialState.NotStarted;

            //Start the first state.
            TransitionTo(TutorialState.Hello);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            
            LocalPlayerController playerController = player.playerController as LocalPlayerController;
            playerController.RadialMenu.OnRadialMenuUsedToSwitchWeapons = null;
        }

        private void OnRadialMenuUsed()
        {
            radialMenuUsed = true;
        }

        private void OnStateStarted(TutorialState nextState)
        {
            isTransitioning = false;
            currentState = nextState;
            // Cleared on every state entry, so a radial-menu use during an earlier state cannot
            // complete the RadialMenu step.
            radialMenuUsed = false;

            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;

            switch (currentState)
            {
                case TutorialState.Hello:
                    {
                        // Only Hello and Goodbye use the timer. Resetting it here starts the wait
                        // after the slide-in has finished, not when the transition began.
                        transitionTimer.Interval = TRANSITION_TIME_INTRO;
                        transitionTimer.Reset();
                        break;
                    }

                case TutorialState.Goodbye:
                    {
                        transitionTimer.Interval = TRANSITION_TIME_OUTRO;
                        transitionTimer.Reset();
                        break;
                    }

                case TutorialState.Melee:
                    {
                        //tell the aliens to start being bad.
                        level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens1", CommandType.Activate, 2f));
                        break;
                    }

                case TutorialState.WeaponToggle:
                    {
                        //tell the aliens to stop being so bad.
                        level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens1", CommandType.Deactivate, 0f));
                        break;
                    }

                case TutorialState.Aiming:
                    {
                        //tell the aliens to start shooting at the player.
                        level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens2", CommandType.Activate, 2f));
                        break;
                    }

                case TutorialState.RadialMenu:
                    {
                        //tell the alien air ships to stop.
                        level.AddPendingCommand(EntityCommand.CreateFromCache(level, "aliens2", CommandType.Deactivate, 2f));
                        break;
                    }

                default:break;
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (!isTransitioning)
            {
                switch (currentState)
                {
                    case TutorialState.Hello:
                    case TutorialState.Goodbye:
                        {
                            //On the last state (goodbye) Transition will call our OnTutorialComplete callback.
                            if (!transitionTimer.Ready && transitionTimer.Update(dt))
                                TransitionTo((TutorialState)((int)currentState + 1));
                            break;
                        }

                    case TutorialState.Melee:
                        {
                            // Advances once the player's unlocked weapon slot is past Melee.
                            if (player.CurrentUnlock > WeaponSlot.Melee)
                            {
                                TransitionTo((TutorialState)((int)currentState + 1));
                            }
                            break;
                        }

                    case TutorialState.WeaponToggle:
                        {
                            // Any slot above Melee counts as having toggled the weapon.
                            if (player.ActiveWeaponSlot > WeaponSlot.Melee)
                            {
                                TransitionTo((TutorialState)((int)currentState + 1));
                            }
                            break;
                        }

                    case TutorialState.Aiming:
                        {
                            // Aiming ends once the player's unlock passes the Light slot.
                            if (player.CurrentUnlock > WeaponSlot.Light)
                            {
                                TransitionTo((TutorialState)((int)currentState + 1));
                            }
                            break;
                        }

                    case TutorialState.RadialMenu:
                        {
                            if (radialMenuUsed)
                                TransitionTo((TutorialState)((int)currentState + 1));
                            break;
                        }

                    default: break;
                }
            }
        }

        private void TransitionTo(TutorialState nextState)
        {
            isTransitioning = true;

            if (currentState != TutorialState.NotStarted)
            {
                //Transition out, then on complete, do the actual transition.
                Transition(currentState, false, (UIEntityAnimator animOut) =>
                {
                    // Complete has no entry in stateEntities, so it must never reach
                    // SetStateEntitiesVisible or Transition. This branch ends the tutorial after
                    // the last state has slid out.
                    if (nextState == TutorialState.Complete)
                    {
                        player.Profile.IsTutorialComplete = true;
                        Profile.AchievementManager.OnTutorialComplete(player);

                        if (OnTutorialComplete != null)
                            OnTutorialComplete();

                        this.Deactivate();
                    }
                    else
                    {
                        // Visibility changes only after the old state has slid out, so the swap
                        // never happens in view.
                        SetStateEntitiesVisible(currentState, false);
                        SetStateEntitiesVisible(nextState, true);

                        Transition(nextState, true, (UIEntityAnimator animIn) =>
                        {
                            // currentState changes only here, after the slide-in. Until then
                            // Update still sees the old state, and isTransitioning blocks its
                            // checks.
                            OnStateStarted(nextState);
                        });
                    }
                    return;
                });
            }
            else
            {
                //Transition straight in.
                SetStateEntitiesVisible(nextState, true);
                Transition(nextState, true, (UIEntityAnimator animIn) =>
                {
                    OnStateStarted(nextState);
                });
            }
        }

        private void SetStateEntitiesVisible(TutorialState state, bool vis)
        {
            TutorialStateEntities entities = stateEntities[(int)state];            
            entities.Dialog.IsVisible = vis;

            if (entities.ButtonMouseKB != null)
                entities.ButtonMouseKB.IsVisible = vis && IsUsingMouseKeyboard;

            if (entities.ButtonController != null)
                entities.ButtonController.IsVisible = vis && !IsUsingMouseKeyboard;
        }

        private void Transition(TutorialState state, bool transitionIn, Action<UIEntityAnimator> onComplete)
        {
            // Only the background animator carries the callback, so onComplete runs once per
            // transition, not once per animated element.
            animBackground.OnAnimComplete = onComplete;
            // Every animator is started with the negation of transitionIn, so one flag drives both
            // directions for all of them.
            animBackground.StartAnimation(!transitionIn);
            animHead.StartAnimation(!transitionIn);

            foreach (UIEntityAnimator anim in stateEntities[(int)state].Anims)
            {
                anim.StartAnimation(!transitionIn);
            }

            if (transitionIn)
            {
                string sid = stateEntities[(int)state].SoundId;
                if (!string.IsNullOrEmpty(sid))
                {
                    // A clip still playing from the previous state is stopped first, so two voice
                    // lines never overlap.
                    if (currentVoice != null && currentVoice.IsPlaying)
                        currentVoice.Stop();

                    currentVoice = parentGame.Audio.Play(sid, true);
                }
            }
        }
    }
}
