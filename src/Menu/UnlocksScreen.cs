/*
 * Collects per-player unlock events (round wins, level ups and achievements that unlock a hat)
 * while play goes on, then shows them one player at a time as animated cards once the screen is
 * activated. PlayerProfile's static events and OnAchievementComplete fill pooled PlayerUnlocks
 * records keyed by profile. OnActivate calls ProcessNextPlayerUnlocks, which slides the frame in
 * and then hands over to ProcessCurrentPlayerUnlocks; each card's slide-out completion calls
 * ProcessCurrentPlayerUnlocks again until the record is drained, then the frame slides out and the
 * next player is taken. With no players left the screen deactivates, and Reset returns every
 * record to the cache and stops all animators and queued commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gnomic;
using Gnomic.Input;
using Gnomic.UI;
using Gnomic.Entities;
using Gnomic.Anim;
using SquareHeroes.Resources;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;
using SquareHeroes.Entities;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    public class UnlocksScreen : GameScreen
    {
        public bool HasPendingUnlocks
        {
            get
            {
                // Counts only players still waiting; the record being shown has already been
                // removed from the dictionary, so this can be false while cards are still playing.
                return pendingUnlocks.Count > 0;
            }
        }

        /// <summary>
        /// Durations share the units of Update's dt and of the EntityCommand delays, so the text
        /// fade in Update lasts as long as the card slide-out.
        /// </summary>
        private const float FRAME_SLIDE_INOUT_DURATION = 0.75f;
        private const float CARD_SLIDE_IN_DURATION = 0.75f;
        private const float UNLOCK_WAIT_DURATION = 1.75f;
        private const float CARD_SLIDE_OUT_DURATION = 0.45f;
        private const float CARD_POP_IN_DURATION = 0.2f;
        /// <summary>
        /// Uniform scale the pop-in animators grow a card to, with no position offset.
        /// </summary>
        private readonly Vector2 CARD_POP_SCALE = new Vector2(1.1f);

        private Image frame;
        private GamerCard gamerCard;
        private Image cardBack;
        private Image cardAchievement;
        private Image cardLevelUp;
        private Image cardNewHat;
        private Image cardNewWeapon;
        private Image cardTeamWin;
        private Image cardWin;
        private Image newItem;
        private Text message;
        private UIClip explosion;
        /// <summary>
        /// Captured once in Initialize, before any item resizing, so each new hat or weapon is
        /// sized from the layout size rather than from the previous item's size.
        /// </summary>
        private Vector2 newItemDefaultSize;
        /// <summary>
        /// Fraction from 1 down past 0 that Update turns into the message's byte alpha while
        /// isTextFadingOut is set.
        /// </summary>
        private float textAlpha = 1f;
        private bool isTextFadingOut;

        private List<UIEntityAnimator> frameAnims = new List<UIEntityAnimator>();
        private UIEntityAnimator cardBackAnim;
        /// <summary>
        /// Each of these three dictionaries gets an entry for every card image plus newItem in
        /// CreateCardAnimators; SlideCardInOut indexes them directly, so a card missing from any of
        /// them throws KeyNotFoundException.
        /// </summary>
        private Dictionary<Image, string> cardSounds = new Dictionary<Image, string>();
        private Dictionary<Image, UIEntityAnimator> cardPopInAnims = new Dictionary<Image, UIEntityAnimator>();
        private Dictionary<Image, UIEntityAnimator> cardSlideOutAnims = new Dictionary<Image, UIEntityAnimator>();

        /// <summary>
        /// One record per profile, so several events for the same player in a round are merged into
        /// one record.
        /// </summary>
        private Dictionary<PlayerProfile, PlayerUnlocks> pendingUnlocks = new Dictionary<PlayerProfile, PlayerUnlocks>();
        private PlayerUnlocks currentPlayerUnlocks;
        /// <summary>
        /// GetPlayerUnlocks takes records from this cache; they are handed back once drained or in
        /// Reset.
        /// </summary>
        private CacheQueue<PlayerUnlocks> playerUnlocksCache = new CacheQueue<PlayerUnlocks>(4, () => { return new PlayerUnlocks(); });

        public UnlocksScreen()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = false;
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            // The events are static, so unlocks are recorded even while this screen is inactive
            // and pile up until it is activated.
            PlayerProfile.OnLevelUp += OnLevelUp;
            PlayerProfile.OnWinRound += OnWinRound;

            frame = GetEntity<Image>("frame");
            gamerCard = GetEntity<GamerCard>("gamerCard");
            cardBack = GetEntity<Image>("cardBack");
            cardAchievement = GetEntity<Image>("cardAchievement");
            cardLevelUp = GetEntity<Image>("cardLevelUp");
            cardNewHat = GetEntity<Image>("cardNewHat");
            cardNewWeapon = GetEntity<Image>("cardNewWeapon");
            cardTeamWin = GetEntity<Image>("cardTeamWin");
            cardWin = GetEntity<Image>("cardWin");
            newItem = GetEntity<Image>("newItem");
            message = GetEntity<Text>("txtMessage");
            explosion = GetEntity<UIClip>("explosion");

            // Read after the entity lookups above, since newItem must already be resolved.
            newItemDefaultSize = newItem.Settings.Size;

            CreateFrameAnimators();
            CreateCardAnimators();
        }

        /// <summary>
        /// Returns the profile's existing record, or takes one from the cache, binds it to the
        /// profile and stores it, so later calls for that profile reuse it.
        /// </summary>
        private PlayerUnlocks GetPlayerUnlocks(PlayerProfile profile)
        {
            PlayerUnlocks playerUnlocks = null;

            if (!pendingUnlocks.TryGetValue(profile, out playerUnlocks))
            {
                playerUnlocks = playerUnlocksCache.Fetch();
                playerUnlocks.Profile = profile;
                pendingUnlocks[profile] = playerUnlocks;
            }

            return playerUnlocks;
        }

        /// <summary>
        /// The first queued LevelUp's previous level and XP seed the gamer card in
        /// ProcessNextPlayerUnlocks, and each LevelUp's new values are applied when its card
        /// appears.
        /// </summary>
        private void OnLevelUp(Player player, int prevLevel, int prevXP, int newLevel, int newXP)
        {
            PlayerUnlocks playerUnlocks = GetPlayerUnlocks(player.Profile);
            playerUnlocks.LevelUps.Enqueue(new PlayerUnlocks.LevelUp(prevLevel, prevXP, newLevel, newXP));
        }

        private void OnWinRound(Player player)
        {
            PlayerUnlocks playerUnlocks = GetPlayerUnlocks(player.Profile);
            // A flag rather than a count, so several wins before display produce a single win
            // card.
            playerUnlocks.IsWin = true;
        }

        /// <summary>
        /// Records the achievement only when at least one hat lists it as its unlock; the matching
        /// hats are searched again when the achievement is shown.
        /// </summary>
        internal void OnAchievementComplete(Player player, Achievement achievement)
        {
            bool unlocksHat = false;

            foreach (HatDef hat in PlayerProfile.Hats)
            {
                if (hat.UnlockAtAchievement == achievement.Key)
                {
                    unlocksHat = true;
                    break;
                }
            }

            if (unlocksHat)
            {
                PlayerUnlocks playerUnlocks = GetPlayerUnlocks(player.Profile);
                playerUnlocks.Achievements.Enqueue(achievement);
            }
        }

        private void CreateFrameAnimators()
        {
            // Offset of half the screen height plus half the frame height, e.g. a frame 0.4 high
            // gives 0.5 + 0.2 = 0.7.
            float yPos = 0.5f + frame.Settings.Size.Y * 0.5f;
            frameAnims.Add(new UIEntityAnimator(frame, new Vector2(0f, yPos), Vector2.One, FRAME_SLIDE_INOUT_DURATION, false, true));

            foreach (Entity entity in gamerCard.Children)
            {
                // Gamer card children get the same offset and duration as the frame, so they move
                // together with it.
                frameAnims.Add(new UIEntityAnimator((entity as UIEntity), new Vector2(0f, yPos), Vector2.One, FRAME_SLIDE_INOUT_DURATION, false, true));
            }
        }

        private void CreateCardAnimators()
        {
            // Half the screen width in aspect units plus half the card width, e.g. aspect 1.778
            // and card width 0.3 give 0.889 + 0.15 = 1.039.
            float xPos = parentGame.ScreenAspectRatio * 0.5f + cardBack.Settings.Size.X * 0.5f;
            cardBackAnim = new UIEntityAnimator(cardBack, new Vector2(xPos, 0f), Vector2.One, CARD_SLIDE_IN_DURATION, false, true);

            cardSounds[cardAchievement] = "Achievement";
            cardSounds[cardLevelUp] = "LevelUp";
            cardSounds[cardNewHat] = "NewHat";
            cardSounds[cardNewWeapon] = "NewWeapon";
            cardSounds[cardTeamWin] = "TeamWin";
            cardSounds[cardWin] = "RoundWin";
            cardSounds[newItem] = "NewWeapon";

            cardPopInAnims[cardAchievement] = new UIEntityAnimator(cardAchievement, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardLevelUp] = new UIEntityAnimator(cardLevelUp, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardNewHat] = new UIEntityAnimator(cardNewHat, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardNewWeapon] = new UIEntityAnimator(cardNewWeapon, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardTeamWin] = new UIEntityAnimator(cardTeamWin, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[cardWin] = new UIEntityAnimator(cardWin, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);
            cardPopInAnims[newItem] = new UIEntityAnimator(newItem, Vector2.Zero, CARD_POP_SCALE, CARD_POP_IN_DURATION, false, true);

            // The slide-out offset for every card, newItem included, is based on cardBack's
            // height.
            float yPos = 0.5f + cardBack.Settings.Size.Y * 0.5f;
            cardSlideOutAnims[cardAchievement] = new UIEntityAnimator(cardAchievement, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardLevelUp] = new UIEntityAnimator(cardLevelUp, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardNewHat] = new UIEntityAnimator(cardNewHat, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardNewWeapon] = new UIEntityAnimator(cardNewWeapon, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardTeamWin] = new UIEntityAnimator(cardTeamWin, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[cardWin] = new UIEntityAnimator(cardWin, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
            cardSlideOutAnims[newItem] = new UIEntityAnimator(newItem, new Vector2(0f, yPos), Vector2.One, CARD_SLIDE_OUT_DURATION, true, true);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Hidden first so leftovers from an earlier run are not visible before the first card
            // back slides in.
            newItem.IsVisible = false;
            cardBack.IsVisible = false;

            // If there are pending unlocks begin processing them.
            ProcessNextPlayerUnlocks();
        }

        /// <summary>
        /// Both transitions run the same frame animators; only the flag passed to StartAnimation
        /// differs.
        /// </summary>
        private void TransitionFrameIn()
        {
            foreach (UIEntityAnimator frameAnim in frameAnims)
                frameAnim.StartAnimation(false);
        }

        private void TransitionFrameOut()
        {
            foreach (UIEntityAnimator frameAnim in frameAnims)
                frameAnim.StartAnimation(true);
        }

        /// <summary>
        /// Shows at most one card per call, in fixed priority: win, queued hats, queued weapons,
        /// level ups, achievements, then finishing the player. Every card branch returns and is
        /// re-entered from the card's slide-out completion. Because level ups enqueue the hats and
        /// weapons for the new level, and those are checked first, they show before the next level
        /// up: levels 4→5→6 with a hat at 5 show Level 5, the hat, then Level 6.
        /// </summary>
        private void ProcessCurrentPlayerUnlocks()
        {
            if (currentPlayerUnlocks == null)
                return;

            if (currentPlayerUnlocks.IsWin)
            {
                // Cleared before the card starts so the next call falls through to the remaining
                // queues.
                currentPlayerUnlocks.IsWin = false;

                if (GameStatus.Instance.IsAnyTeamMode)
                {
                    message.TextValue = Strings.UnlocksScreen_TeamWin;
                    SlideCardInOut(cardTeamWin, false, false);
                }
                else
                {
                    message.TextValue = Strings.UnlocksScreen_RoundWinner;
                    SlideCardInOut(cardWin, false, false);
                }
            }
            else if (currentPlayerUnlocks.NewHats.Count > 0)
            {
                HatDef newHat = currentPlayerUnlocks.NewHats.Dequeue();
                message.TextValue = parentGame.Resources.GetString(newHat.Name);

                // Hats are drawn unrotated; melee weapons below get a 25 degree tilt.
                UpdateNewItemGraphic(PlayerSheet.GetGraphicRect(newHat.Graphic), PlayerSheet.GetScreenSizeHat(newHat.Graphic, newItemDefaultSize), 0f);
                SlideCardInOut(cardNewHat, true, false, null, newHat, null);
            }
            else if (currentPlayerUnlocks.NewWeapons.Count > 0)
            {
                WeaponSettings newWeapon = currentPlayerUnlocks.NewWeapons.Dequeue();
                message.TextValue = parentGame.Resources.GetString(newWeapon.WeaponName);

                switch (newWeapon.WeaponSlot)
                {
                    case WeaponSlot.Melee:
                        UpdateNewItemGraphic(PlayerSheet.GetGraphicRect(newWeapon.WeaponGraphicName), PlayerSheet.GetScreenSizeMelee(newWeapon.WeaponGraphicName, newItemDefaultSize), 25f);
                        break;
                    default:
                        UpdateNewItemGraphic(PlayerSheet.GetGraphicRect(newWeapon.WeaponGraphicName), PlayerSheet.GetScreenSizeWeapon(newWeapon.WeaponGraphicName, newItemDefaultSize), 0f);
                        break;
                }

                SlideCardInOut(cardNewWeapon, true, false, newWeapon, null, null);
            }
            else if (currentPlayerUnlocks.LevelUps.Count > 0)
            {
                PlayerUnlocks.LevelUp levelUp = currentPlayerUnlocks.LevelUps.Dequeue();

                // The text is built from the prefix, a space and the number, e.g. prefix followed
                // by " 7" for level 7.
                message.ClearBuilder();
                message.Append(Strings.UnlocksScreen_LevelUpPrefix);
                message.Append(" ");
                message.AppendNumber(levelUp.NewLevel);

                // Passing the level up makes the gamer card jump to the new level and XP when the
                // card appears.
                SlideCardInOut(cardLevelUp, false, true, null, null, levelUp);

                // Check for any hats/weapons unlocked by level.
                foreach (HatDef hat in PlayerProfile.Hats.FindAll(h => h.UnlockAtLevel == levelUp.NewLevel))
                {
                    currentPlayerUnlocks.NewHats.Enqueue(hat);
                }

                foreach (WeaponSettings weapon in PlayerProfile.Weapons.FindAll(w => w.UnlockAtLevel == levelUp.NewLevel))
                {
                    currentPlayerUnlocks.NewWeapons.Enqueue(weapon);
                }
            }
            else if (currentPlayerUnlocks.Achievements.Count > 0)
            {
                // No card is shown for the achievement itself; it only enqueues its hats and then
                // recurses at once, so a matching hat shows right away.
                Achievement achievement = currentPlayerUnlocks.Achievements.Dequeue();

                // Check for any hats unlocked by achievement.
                foreach (HatDef hat in PlayerProfile.Hats)
                {
                    if (hat.UnlockAtAchievement == achievement.Key)
                    {
                        currentPlayerUnlocks.NewHats.Enqueue(hat);
                    }
                }

                ProcessCurrentPlayerUnlocks();
            }
            else
            {
                // Every queue is empty and IsWin is false here, so the record goes back to the
                // cache without Clear; only Profile needs resetting.
                playerUnlocksCache.Insert(currentPlayerUnlocks);

                currentPlayerUnlocks.Profile = null;
                currentPlayerUnlocks = null;
                
                TransitionFrameOut();
                // A 0.95 delay against the 0.75 frame slide leaves a 0.2 pause after the frame
                // leaves before the next player starts.
                AddPendingCommand(EntityCommand.CreateFromCache(this, 0.95f, (c) =>
                {
                    ProcessNextPlayerUnlocks();
                }));
            }
        }

        /// <summary>
        /// Sets the source rectangle, stores rotation in radians for drawing and in degrees in the
        /// settings, and copies size and rotation into both newItem animators so they use this
        /// item's values instead of the previous item's.
        /// </summary>
        private void UpdateNewItemGraphic(Rectangle? sourceRect, Vector2 size, float rot)
        {
            newItem.SourceRect = sourceRect;
            newItem.RotRadians = MathHelper.ToRadians(rot);

            newItem.Settings.Rotation = rot;
            cardPopInAnims[newItem].SettingsOriginal.Size = size;
            cardPopInAnims[newItem].SettingsOriginal.Rotation = rot;

            cardSlideOutAnims[newItem].SettingsOriginal.Size = size;
            cardSlideOutAnims[newItem].SettingsOriginal.Rotation = rot;
        }

        private void ProcessNextPlayerUnlocks()
        {
            // Grab the next player that has pending unlocks.
            if (pendingUnlocks.Count > 0)
            {
                // Dictionary enumeration order is not guaranteed, so which waiting player is shown
                // next is not tied to the order the events arrived.
                currentPlayerUnlocks = pendingUnlocks.ElementAt(0).Value;
                // Removed before display, so events for this profile raised during display go into
                // a new record that is shown later.
                pendingUnlocks.Remove(currentPlayerUnlocks.Profile);
            }

            // With player unlocks processing.
            if (currentPlayerUnlocks != null)
            {
                // The gamer card starts at the pre-level-up values so the first level-up card
                // visibly advances it.
                gamerCard.CurrentProfile = currentPlayerUnlocks.Profile;

                if (currentPlayerUnlocks.LevelUps.Count > 0)
                {
                    PlayerUnlocks.LevelUp firstLevelUp = currentPlayerUnlocks.LevelUps.Peek();
                    gamerCard.SetLevelAndXP(firstLevelUp.PrevLevel, firstLevelUp.PrevXP);
                }

                TransitionFrameIn();
                // Waits for the frame to finish sliding in before the first card.
                AddPendingCommand(EntityCommand.CreateFromCache(this, FRAME_SLIDE_INOUT_DURATION, (c) =>
                {
                    ProcessCurrentPlayerUnlocks();
                }));
            }
            // No player unlocks remaining in queue so disable the UnlocksScreen.
            else
            {
                // Deactivation reaches OnDeactivate, which runs Reset.
                Deactivate();
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            Reset();
        }

        /// <summary>
        /// The card back slides in, and on completion it is swapped for the real card with message,
        /// optional item and explosion, pop-in, sound, gamer card update and auto-equip.
        /// Separately, a command fires after slide-in plus wait (0.75 + 1.75 = 2.5) to slide the
        /// card and item out and fade the text. The slide-out completion hides the card and
        /// continues with ProcessCurrentPlayerUnlocks. Both OnAnimComplete handlers are replaced on
        /// every call.
        /// </summary>
        private void SlideCardInOut(Image card, bool showItem, bool doExplosion, WeaponSettings newWeapon = null, HatDef newHat = null, PlayerUnlocks.LevelUp? levelUp = null)
        {
            cardBackAnim.StartAnimation();
            cardBack.IsVisible = true;

            cardBackAnim.OnAnimComplete = (a) =>
            {
                cardBack.IsVisible = false;

                card.IsVisible = true;
                message.IsVisible = true;
                message.Alpha = 255;

                if (showItem)
                {
                    newItem.IsVisible = true;
                    cardPopInAnims[newItem].StartAnimation();
                }

                if (doExplosion)
                {
                    explosion.Activate();
                    // Deactivated after the length of its current animation, so the explosion
                    // plays through once.
                    explosion.Deactivate(explosion.ClipInstance.CurrentAnim.DurationInSeconds);
                }

                cardPopInAnims[card].StartAnimation();
                parentGame.Audio.Play(cardSounds[card]);

                if (levelUp.HasValue)
                {
                    gamerCard.SetLevelAndXP(levelUp.Value.NewLevel, levelUp.Value.NewXP);
                }

                if (GameStatus.Instance.Options.AutoEquipNewItems)
                {
                    if (newHat != null)
                    {
                        gamerCard.SetHat(newHat);

                        // The profile may already be gone if Reset ran before this callback fired.
                        if (currentPlayerUnlocks != null && currentPlayerUnlocks.Profile != null)
                        {
                            currentPlayerUnlocks.Profile.Hat = (ushort)PlayerProfile.Hats.IndexOf(newHat);
                        }
                    }

                    if (newWeapon != null)
                    {
                        switch (newWeapon.WeaponSlot)
                        {
                            case WeaponSlot.Melee:
                                gamerCard.SetMelee(newWeapon);
                                break;
                            default:
                                gamerCard.SetWeapon(newWeapon);
                                break;
                        }

                        if (currentPlayerUnlocks != null && currentPlayerUnlocks.Profile != null)
                        {
                            // Auto-equip writes the weapon's slot id into the profile loadout, not
                            // only the preview on the gamer card.
                            currentPlayerUnlocks.Profile.Loadout.SetSlotValue(newWeapon.WeaponSlot, newWeapon.SlotId);
                        }
                    }
                }
            };
            AddPendingCommand(EntityCommand.CreateFromCache(this, CARD_SLIDE_IN_DURATION + UNLOCK_WAIT_DURATION, (c) =>
            {
                if (showItem)
                {
                    newItem.IsVisible = true;
                    cardSlideOutAnims[newItem].StartAnimation();
                }

                // The fade always restarts from full opacity, alongside the card's slide-out.
                isTextFadingOut = true;
                textAlpha = 1f;
                cardSlideOutAnims[card].StartAnimation();
            }));

            cardSlideOutAnims[card].OnAnimComplete = (a) =>
            {
                card.IsVisible = false;
                message.IsVisible = false;

                ProcessCurrentPlayerUnlocks();
            };
        }

        /// <summary>
        /// Returns every pending and current record to the cache after clearing it, hides all
        /// cards, detaches and stops every animator, flushes entity changes, drops queued commands
        /// and deactivates if still active.
        /// </summary>
        public void Reset()
        {
            while (pendingUnlocks.Count > 0)
            {
                PlayerUnlocks playerUnlocks = pendingUnlocks.ElementAt(0).Value;
                pendingUnlocks.Remove(playerUnlocks.Profile);

                playerUnlocks.Clear();
                playerUnlocksCache.Insert(playerUnlocks);
            }

            if (currentPlayerUnlocks != null)
            {
                currentPlayerUnlocks.Clear();
                playerUnlocksCache.Insert(currentPlayerUnlocks);
                currentPlayerUnlocks = null;
            }

            cardBack.IsVisible = false;
            cardAchievement.IsVisible = false;
            cardLevelUp.IsVisible = false;
            cardNewHat.IsVisible = false;
            cardNewWeapon.IsVisible = false;
            cardTeamWin.IsVisible = false;
            cardWin.IsVisible = false;
            newItem.IsVisible = false;
            message.IsVisible = false;

            foreach (UIEntityAnimator frameAnim in frameAnims)
            {
                // Detaching the callbacks keeps a late completion from re-entering
                // ProcessCurrentPlayerUnlocks after a reset.
                frameAnim.OnAnimComplete = null;

                if (frameAnim.IsActivated)
                    frameAnim.Deactivate();
            }

            cardBackAnim.OnAnimComplete = null;
            if (cardBackAnim.IsActivated)
                cardBackAnim.Deactivate();

            foreach (UIEntityAnimator cardPopInAnim in cardPopInAnims.Values)
            {
                cardPopInAnim.OnAnimComplete = null;

                if (cardPopInAnim.IsActivated)
                    cardPopInAnim.Deactivate();
            }

            foreach (UIEntityAnimator cardSlideOutAnim in cardSlideOutAnims.Values)
            {
                cardSlideOutAnim.OnAnimComplete = null;

                if (cardSlideOutAnim.IsActivated)
                    cardSlideOutAnim.Deactivate();
            }

            ProcessAddRemoves();
            // Drops the delayed callbacks queued through AddPendingCommand, such as the
            // next-player step and card slide-outs, so none fire after reset.
            ClearPendingCommands();

            // Guarded by IsActivated since Reset also runs from OnDeactivate.
            if (IsActivated)
                Deactivate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (isTextFadingOut)
            {
                // Drops by dt / 0.45 each update, e.g. dt = 1/60 removes about 0.037, so the fade
                // takes about 27 updates.
                textAlpha -= dt / CARD_SLIDE_OUT_DURATION;
                if (textAlpha < 0f)
                {
                    // Once below zero the text is hidden and the fade stops without writing a
                    // negative alpha.
                    message.IsVisible = false;
                    isTextFadingOut = false;
                    return;
                }

                // Scales the fraction to a byte, e.g. 0.5 gives 127.
                message.Alpha = (byte)(255f * textAlpha);
            }
        }

        /// <summary>
        /// Per-player batch of unlocks awaiting display; records are pooled, so Profile and every
        /// queue must be reset before reuse.
        /// </summary>
        private class PlayerUnlocks
        {
            /// <summary>
            /// Level and XP before and after a single level-up event.
            /// </summary>
            public struct LevelUp
            {
                public int PrevLevel;
                public int PrevXP;
                public int NewLevel;
                public int NewXP;

                public LevelUp(int prevLevel, int prevXP, int newLevel, int newXP)
                {
                    PrevLevel = prevLevel;
                    PrevXP = prevXP;
                    NewLevel = newLevel;
                    NewXP = newXP;
                }
            }

            public PlayerProfile Profile;
            public Queue<HatDef> NewHats = new Queue<HatDef>();
            public Queue<WeaponSettings> NewWeapons = new Queue<WeaponSettings>();
            public Queue<LevelUp> LevelUps = new Queue<LevelUp>();
            public Queue<Achievement> Achievements = new Queue<Achievement>();
            public bool IsWin;
            /// <summary>
            /// True only when there is no pending win and all four queues are empty.
            /// </summary>
            public bool IsEmpty
            {
                get
                {
                    return !IsWin
                        && NewHats.Count == 0
                        && NewWeapons.Count == 0
                        && LevelUps.Count == 0
                        && Achievements.Count == 0;
                }
            }

            /// <summary>
            /// Returns the record to its freshly created state so the cache can hand it to another
            /// profile.
            /// </summary>
            public void Clear()
            {
                Profile = null;
                IsWin = false;
                NewHats.Clear();
                NewWeapons.Clear();
                LevelUps.Clear();
                Achievements.Clear();
            }
        }
    }
}
