/*
 * A menu screen that edits game options. Initialize hooks the sliders, menu items and language
 * controls to handlers, and OnActivate loads the current option values into those controls. Each
 * handler writes its value straight into GameStatus.Instance.Options and, where needed, pushes it
 * live to audio or UI. A language change takes effect in the options at once, but
 * ApplyLanguageChange runs only on OK, and only when the language code differs from the one
 * captured at activation. OK, or the mapped cancel button while this screen has focus, closes the
 * screen and saves the options.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Gnomic;
using Gnomic.Inputs;
using SquareHeroes.Resources;
using SquareHeroes.Entities;
using Gnomic.UI;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    public class SettingsScreen : MenuScreen
    {
        Image background;
        Image backgroundInGame;
        /// <summary>
        /// Throttles the preview sound played while the SFX slider is being dragged. The timer is
        /// advanced in Update.
        /// </summary>
        SimpleTimer sfxPlayTimer = new SimpleTimer(0.15f);
        Text txtLanguageOption;
        /// <summary>
        /// Captured in OnActivate and compared in OnOkClicked to decide whether the language change
        /// must be applied.
        /// </summary>
        string prevLanguageCode;

        public bool IsInGame
        {
            get
            {
                // In game means a level exists and its controller has reached at least the
                // CountingDownToStartGame state; this picks which music slider drives the live
                // song volume.
                return SquareHeroesGame.Instance.CurrentLevel != null
                    && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState >= LevelState.CountingDownToStartGame;
            }
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);
            GetEntity<Slider>("sldVolumeSfx").OnValueChanged += OnVolumeSfxChanged;
            GetEntity<Slider>("sldVolumeMusic").OnValueChanged += OnVolumeMusicChanged;
            GetEntity<Slider>("sldVolumeMusicInGame").OnValueChanged += OnVolumeMusicInGameChanged;
            GetEntity<Slider>("sldCrosshairColour").OnValueChanged += OnCrosshairColourChanged;
            GetEntity<Slider>("sldStatBarsOpacity").OnValueChanged += OnStatBarsOpacityChanged;
            GetEntity<MenuItem>("mnuFullscreen").OnItemExecuted += OnFullscreenClicked;
            GetEntity<MenuItem>("mnuControls").OnItemExecuted += OnControlsClicked;
            // Assigned with = rather than +=, so any handler already on mnuOk is replaced.
            GetEntity<MenuItem>("mnuOk").OnItemExecuted = OnOkClicked;
            this.background = GetEntity<Image>("background");
            this.backgroundInGame = GetEntity<Image>("backgroundInGame");
            this.txtLanguageOption = GetEntity<Text>("txtLanguageOption");
            GetEntity<ImageButton>("btnLanguageLeft").ClickedAction = OnLanguageLeft;
            GetEntity<ImageButton>("btnLanguageRight").ClickedAction = OnLanguageRight;
            GetEntity<MenuOptionItem>("mnuLanguage").OnOptionChanged = OnLanguageChanged;

            PassDraw = true;
            PassUpdate = true;
            PassInput = false;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            UpdateFullscreenButtonText();
            GetEntity<Slider>("sldVolumeSfx").SliderValue = GameStatus.Instance.Options.SoundEffectsLevel;
            GetEntity<Slider>("sldVolumeMusic").SliderValue = GameStatus.Instance.Options.MusicLevel;
            GetEntity<Slider>("sldVolumeMusicInGame").SliderValue = GameStatus.Instance.Options.MusicLevelInGame;
            // The slider stores an inverted hue, and OnCrosshairColourChanged reverses it. If
            // GetHue returns 0.25, the slider shows 0.75, and moving it rebuilds the colour as
            // ColorFromHSV(0.25, 1, 1), at full saturation and value.
            GetEntity<Slider>("sldCrosshairColour").SliderValue = 1.0f - ColourUtils.GetHue(GameStatus.Instance.Options.CrosshairColour);
            GetEntity<Slider>("sldStatBarsOpacity").SliderValue = GameStatus.Instance.Options.StatBarsOpacity;
            UpdateLanguageGui();
            // Exactly one of the two backgrounds is visible, chosen by whether a level is loaded.
            this.background.IsVisible = !SquareHeroesGame.Instance.IsLevelLoaded;
            this.backgroundInGame.IsVisible = SquareHeroesGame.Instance.IsLevelLoaded;
            // Captures the language code in force when the screen opens, before the user can
            // change it.
            this.prevLanguageCode = GameStatus.Instance.Options.LanguageCode;
        }

        private void UpdateLanguageGui()
        {
            this.txtLanguageOption.TextValue = GameStatus.Instance.Options.CurrentLanguage.GetTranslatedValue(parentGame.Resources);
        }

        private bool OnLanguageChanged(MenuOptionItem item, bool increment)
        {
            // Steps the language forward or back, writing it straight into the options, and
            // refreshes the label.
            GameStatus.Instance.Options.CurrentLanguage = GameStatus.Instance.Options.CurrentLanguage.NextEnumValue(increment);
            UpdateLanguageGui();
            return true;
        }

        private void OnLanguageRight(IClickable obj)
        {
            // Passes a null item, which OnLanguageChanged does not use.
            OnLanguageChanged(null, true);
        }

        private void OnLanguageLeft(IClickable obj)
        {
            OnLanguageChanged(null, false);
        }

        void UpdateFullscreenButtonText()
        {
            this.GetEntity<Text>("txtFullscreen").TextValue = parentGame.IsFullscreen ?
                Strings.SettingsMenu_Item_Windowed :
                Strings.SettingsMenu_Item_FullScreen;
        }

        void OnFullscreenClicked(MenuItem obj)
        {
            parentGame.ToggleFullscreen();
            // Reads the state back from parentGame after the toggle, so the saved option matches
            // the actual window mode.
            GameStatus.Instance.Options.IsFullscreen = parentGame.IsFullscreen;
            UpdateFullscreenButtonText();
        }

        void OnControlsClicked(MenuItem obj)
        {
            parentGame.GetScreen<ControlsScreen>().Activate();
        }

        void OnVolumeSfxChanged(Slider sld)
        {
            GameStatus.Instance.Options.SoundEffectsLevel = sld.SliderValue;
            parentGame.Audio.SetVolumeFX(sld.SliderValue);

            // Dragging updates the value on every change, but the sound plays at most once per
            // 0.15 s. At 60 frames per second, that is about one sound every 9 frames.
            if (sfxPlayTimer.Ready)
            {
                parentGame.Audio.Play("MenuSelect");
                sfxPlayTimer.Reset();
            }
        }

        void OnVolumeMusicChanged(Slider sld)
        {
            GameStatus.Instance.Options.MusicLevel = sld.SliderValue;
            // Only the slider for the current context changes the song volume that is playing. The
            // other slider only stores its value.
            if (!this.IsInGame)
            {
                parentGame.Audio.SetVolumeSongs(sld.SliderValue, 0.0f);
            }
        }

        void OnVolumeMusicInGameChanged(Slider sld)
        {
            GameStatus.Instance.Options.MusicLevelInGame = sld.SliderValue;
            if (this.IsInGame)
            {
                parentGame.Audio.SetVolumeSongs(sld.SliderValue, 0.0f);
            }
        }

        void OnCrosshairColourChanged(Slider sld)
        {
            GameStatus.Instance.Options.CrosshairColour = ColourUtils.ColorFromHSV(1 - sld.SliderValue, 1, 1);
        }

        void OnStatBarsOpacityChanged(Slider sld)
        {
            GameStatus.Instance.Options.StatBarsOpacity = sld.SliderValue;
            // Also sets the static HiddenOpacity on ValueBarImage, so the stat bars show the new
            // opacity at once.
            ValueBarImage.HiddenOpacity = GameStatus.Instance.Options.StatBarsOpacity;
        }

        void OnOkClicked(MenuItem mi)
        {
            // Both branches close after 0.1 and save. The language branch first applies the change
            // to the options and to the game.
            if (this.prevLanguageCode != GameStatus.Instance.Options.LanguageCode)
            {
                GameStatus.Instance.Options.ApplyLanguageChange();
                SquareHeroesGame.Instance.ApplyLanguageChange();
                Deactivate(0.1f);
                GameOptionsStorage.Save();
            }
            else
            {
                Deactivate(0.1f);
                GameOptionsStorage.Save();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            sfxPlayTimer.Update(dt);

            // Cancel is handled only while this is the top non-console screen, so it does not act
            // when another screen has focus.
            if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this)
            {
                if (Input.ButtonJustDownMapped(SquareHeroesGame.ExtraInput.ButtonCancel))
                {
                    // Cancel behaves like OK, so values changed so far are kept and saved. The
                    // null argument is not used by OnOkClicked.
                    OnOkClicked(null);
                }
            }
        }
    }
}
