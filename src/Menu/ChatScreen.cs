/*
 * Chat overlay screen. On activation it empties the message list, subscribes to network chat and
 * focuses the text input; on deactivation it unsubscribes and clears the input. Entered text goes
 * through OnTextEntered to OnChatMessageTyped, which shows it locally first, then sends it over
 * the network session and stamps the main menu's last chat time. Messages from elsewhere arrive
 * through OnChatMessageReceived and join the same queue. The queue is built once in Initialize
 * from 24 pairs of text rows laid out from an edge of the background2 image.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Gnomic;
using Gnomic.Entities;
using Microsoft.Xna.Framework;
using Gnomic.UI;
using Gnomic.Inputs;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Resources;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    public class ChatScreen : MenuScreen
    {
        /// <summary>
        /// Looked up again on every activation and used only to record when this screen last sent a
        /// message.
        /// </summary>
        MainMenu mainMenu;
        const float MESSAGE_TIME = float.MaxValue; // Remain visible forever until new text comes along

        public ChatScreen()
        {
            PassDraw = true;
            PassUpdate = false;
            PassInput = false;
            CanNavigateBack = true;
        }

        Image background2;
        Image chatBackground;
        TextQueue messageQueue;
        TextInput chatInput;
        bool gamepadPressedSinceActivate;

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);

            background2 = GetEntity<Image>("background2");
            chatBackground = GetEntity<Image>("chatBackground");
            this.chatInput = GetEntity<TextInput>("chatInput");

            // Offsets the position by the pivot's share of the size. For example, Position.X 0.5,
            // Size.X 0.8 and Pivot.X 0.5 give x = 0.1; y adds the same kind of share of the height
            // instead of subtracting it.
            float x = background2.Settings.Position.X - background2.Settings.Size.X * background2.Settings.Pivot.X;
            float y = background2.Settings.Position.Y + background2.Settings.Size.Y * background2.Settings.Pivot.Y;
            chatInput.OnTextEntered = OnTextEntered;

            // The first row starts 0.04 in from that edge, and each later row steps y down by a
            // further 0.031.
            y -= 0.04f;

            // 3/4 of the screen height / 24 rows of text
            var messageQueueStatic = new List<Text>();
            var messageQueueString = new List<Text>(); // We need an alternate set of text objects so shadow and normal are not on the same level
            // Each of the 24 rows gets one text in each list, both placed at the same position.
            // The queue receives both lists together.
            for (int i = 0; i < 24; i++)
            {
                messageQueueStatic.Add(this.AddText("Fonts\\MenuFont", "", Color.White, new Vector2(0.033f), new Vector2(x + 0.005f, y), true));
                messageQueueString.Add(this.AddText("Fonts\\MenuFont", "", Color.White, new Vector2(0.033f), new Vector2(x + 0.005f, y), true));
                y -= 0.031f;
            }

            // MESSAGE_TIME keeps each line up until newer text replaces it. The queue must be
            // initialized against this screen before it is activated.
            this.messageQueue = new TextQueue(messageQueueStatic, messageQueueString, MESSAGE_TIME);
            this.messageQueue.Initialize(this);
            this.messageQueue.IsFullQueueVisible = true;
            this.messageQueue.Activate();

            var backButton = GetEntity<MenuItem>("mnuBack");
            var chatMenu = GetEntity<MenuItem>("mnuChat");

            // Improved focus/click behaviour for the chat screen
            GetEntity<ImageButton>("chatBackground").ClickedAction = (c) => { this.chatInput.SetFocus(); };
            // Executing the chat menu item or clicking the background sends focus back to the text
            // input instead of the menu.
            chatMenu.OnItemExecuted = (itm) => { this.chatInput.SetFocus(); };
            // Tabbing forward out of the input selects the back item; tabbing backward does
            // nothing here.
            chatInput.OnTabMoveFocus = (fwd) => { if ( fwd ) this.SetSelectedItem(backButton.MenuItemId); };
            backButton.OnItemExecuted = (itm) => { this.NavigateBack(); };
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Earlier messages are dropped on each activation, so the list only shows messages
            // received or sent since then.
            this.messageQueue.Clear();
            NetworkSession.ChatSubscribe();

            // Bit of a hack, but we can just focus the input and let the MenuSelector never get focus
            chatInput.SetFocus();
            gamepadPressedSinceActivate = false;

            // Reserves extra width for the "[00:00] name" prefix that OnChatMessageReceived can
            // add, measured with the first signed-in gamer's tag and scaled by 0.8. With nobody
            // signed in, no extra width is reserved.
            if (Gamer.SignedInGamers.Count > 0)
                chatInput.ExtraWidthForDynamicMaxLength = 0.8f * chatInput.Font.MeasureString("[00:00] " + Gamer.SignedInGamers[0].Gamertag).X;
            else
                chatInput.ExtraWidthForDynamicMaxLength = 0;

            // Cache
            mainMenu = parentGame.GetScreen<MainMenu>();
        }

        protected override void OnDeactivate()
        {
            // Clearing the builder and removing focus stops an unsent draft from carrying over to
            // the next visit.
            NetworkSession.ChatUnsubscribe();
            this.chatInput.ClearBuilder();
            this.chatInput.RemoveFocus();
            base.OnDeactivate();
        }

        void OnTextEntered(TextInput ti)
        {
            // Empty input is ignored. The builder is cleared only after the message has been
            // passed on.
            if (ti.Builder.Length > 0)
            {
                this.OnChatMessageTyped(ti.Builder);
                ti.ClearBuilder();
            }
        }

        void OnChatMessageTyped(StringBuilder sb)
        {
            // Without a local human player the message is neither shown nor sent.
            var player = GameStatus.Instance.FirstLocalHuman;
            if (player == null)
            {
                return; // No human, no chat! Waa wadda!
            }

            // Send to local chat first
            this.messageQueue.DisplayText(player.PlayerName, sb, player.Color, Color.White);

            // Colour travels as a hue byte together with the name and the plain text. The
            // receiving side rebuilds the colour from that byte.
            NetworkSession.ChatSendMessage(player.Color.GetHueAsByte(), player.PlayerName, sb.ToString());

            this.mainMenu.lastChatMsgTime = this.mainMenu.TotalTime;
        }

        /// <summary>
        /// A message stamped 120 seconds or more before the local DateTime.Now gets an "[HH:MM]"
        /// prefix before the sender's name. For example, a message stamped 09:05 that arrives at
        /// 09:08 shows as "[09:05] name", while one that arrives 30 seconds later shows the bare
        /// name.
        /// </summary>
        internal void OnChatMessageReceived(byte hue, string gamerTag, string msg, DateTime time)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(msg);
            TimeSpan timeDiff = DateTime.Now - time;
            string name = timeDiff.TotalSeconds < 120 ? gamerTag : string.Format("[{0:D2}:{1:D2}] {2}", time.Hour, time.Minute, gamerTag);

            this.messageQueue.DisplayText(name, sb, hue.GetColourFromHueAsByte(), Color.White);
        }

        public override void Update(float dt)
        {
            base.Update(dt);
        }
    }
}
