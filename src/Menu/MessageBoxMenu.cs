/*
 * Shows message boxes by reusing an inactive screen of the requested type, or by building a new
 * one from the game's registered screen of that type. The new copy takes the same settings file
 * and a randomised name, is initialised and added to the game. The helper fills in title, message,
 * button set and callback, then activates the screen. On activation the screen lays out its two
 * buttons for that set. Clicking either one maps it to a response, runs the callback, and
 * deactivates the screen so it can be reused.
 */
using System;
using Gnomic;
using Gnomic.UI;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    public static class MessageBoxHelper
    {
        public static void Show(string title, string message)
        {
            // No callback and a single OK button.
            Show(title, message, null, MessageBoxButtons.OK);
        }

        public static void Show(string title, string message, Action<MessageBoxResponse> callback)
        {
            // Passing a callback implies an OK/Cancel choice.
            Show(title, message, callback, MessageBoxButtons.OKCancel);
        }

        public static void Show(string title, string message, Action<MessageBoxResponse> callback, MessageBoxButtons buttons)
        {
            Show<MessageBoxScreen>(title, message, callback, buttons);            
        }

        /// <summary>
        /// A reused screen keeps nothing from its last use: text, buttons and callback are all
        /// overwritten below.
        /// </summary>
        public static void Show<TScreen>(string title, string message, Action<MessageBoxResponse> callback, MessageBoxButtons buttons) where TScreen : MessageBoxScreen, new()
        {
            // could happen frequently, so better to load these in at a time when unimportant and use them as templates for the messages that we need

            TScreen mb = SquareHeroesGame.Instance.GetInactiveScreen<TScreen>();

            if (mb == null)
            {
                // Load one in as a template
                var mbTemplate = SquareHeroesGame.Instance.GetScreen<TScreen>();

                mb = new TScreen();
                // The random suffix keeps each copy's name distinct from the template when added
                // to the game.
                mb.Name = mbTemplate.Name + Rand.Next();
                mb.ObjectSettingsFile = mbTemplate.ObjectSettingsFile;

                mb.Initialize(SquareHeroesGame.Instance);
                SquareHeroesGame.Instance.AddScreen(mb.Name, mb);
            }

            // Set before Activate because OnActivate reads buttons to label and show the buttons.
            mb.txtTitle.TextValue = title;
            mb.txtMessage.TextValue = message;
            mb.buttons = buttons;
            // May be null; both click handlers check before calling it.
            mb.onClosedCallback = callback; 

            mb.Activate();
        }
    }

    public class MessageBoxScreen : MenuScreen
    {
        /// <summary>
        /// Resource keys looked up with GetString, not the displayed text.
        /// </summary>
        private const string OK = "MessageBox_Button_OK";
        private const string EXIT = "MessageBox_Button_Exit";
        private const string CANCEL = "MessageBox_Button_Cancel";
        private const string YES = "MessageBox_Button_Yes";
        private const string NO = "MessageBox_Button_No";

        /// <summary>
        /// mnu1 is the first slot (Yes/Exit/OK), mnu2 the second, which is also DefaultItem.
        /// </summary>
        MenuItem mnu1;
        MenuItem mnu2;

        public MessageBoxResponse Response { get; private set; }

        internal Text txtTitle;
        internal Text txtMessage;
        internal Text txt1;
        internal Text txt2;

        internal Action<MessageBoxResponse> onClosedCallback;
        internal MessageBoxButtons buttons;

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            txtTitle = GetEntity<Text>("txtTitle");
            txtMessage = GetEntity<Text>("txtMessage");
            txt1 = GetEntity<Text>("txt1");
            txt2 = GetEntity<Text>("txt2");

            mnu1 = GetEntity<MenuItem>("mnu1");
            mnu2 = GetEntity<MenuItem>("mnu2");

            mnu1.OnItemExecuted = On1Clicked;
            mnu2.OnItemExecuted = On2Clicked;

            // The default is the second slot: No/Cancel, or OK in the single-button layout.
            DefaultItem = mnu2;

            this.PassUpdate = true;
            this.PassDraw = true;
            this.PassInput = false;
        }

        /// <summary>
        /// Maps YesNo to Yes, ExitCancel to Exit, and both OK and OKCancel to OK.
        /// </summary>
        private void On1Clicked(MenuItem obj)
        {
            // NB: this is the YES/EXIT/OK button
            // set the response on the screen, call the closed callback, then deactivate
            if (buttons == MessageBoxButtons.YesNo)
                Response = MessageBoxResponse.Yes;
            else if (buttons == MessageBoxButtons.ExitCancel)
                Response = MessageBoxResponse.Exit;
            else
                Response = MessageBoxResponse.OK;

            // The callback runs before Deactivate, with Response already set.
            if (onClosedCallback != null)
                onClosedCallback(Response);
            Deactivate();
        }

        /// <summary>
        /// Maps YesNo to No, OK to OK (the second slot is the lone button then), and OKCancel or
        /// ExitCancel to Cancel.
        /// </summary>
        private void On2Clicked(MenuItem obj)
        {
            // NB: this is the NO/CANCEL button
            // set the response on the screen, call the closed callback, then deactivate
            if (buttons == MessageBoxButtons.YesNo)
                Response = MessageBoxResponse.No;
            else if (buttons == MessageBoxButtons.OK)
                Response = MessageBoxResponse.OK;
            else
                Response = MessageBoxResponse.Cancel;

            if (onClosedCallback != null)
                onClosedCallback(Response);
            Deactivate();
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // The OK layout hides the first slot; the other layouts must show it again because a
            // reused screen may still carry that hidden state.
            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    {
                        txt1.IsVisible = false;
                        mnu1.MenuItemVisible = false;
                        txt2.TextValue = parentGame.Resources.GetString(OK);
                    } break;
                case MessageBoxButtons.OKCancel:
                    {
                        txt1.IsVisible = true;
                        mnu1.MenuItemVisible = true;
                        txt1.TextValue = parentGame.Resources.GetString(OK);
                        txt2.TextValue = parentGame.Resources.GetString(CANCEL);
                    } break;
                case MessageBoxButtons.ExitCancel:
                    {
                        txt1.IsVisible = true;
                        mnu1.MenuItemVisible = true;
                        txt1.TextValue = parentGame.Resources.GetString(EXIT);
                        txt2.TextValue = parentGame.Resources.GetString(CANCEL);
                    } break;
                case MessageBoxButtons.YesNo:
                    {
                        txt1.IsVisible = true;
                        mnu1.MenuItemVisible = true;
                        txt1.TextValue = parentGame.Resources.GetString(YES);
                        txt2.TextValue = parentGame.Resources.GetString(NO);
                    } break;
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
        }
    }
}
