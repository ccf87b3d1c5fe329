/*
 * Runs an overlay that shows a timed list of messages and a chat input line. Typed lines are
 * either a /yes or /no vote in network games or shown locally as chat and, in network games, also
 * sent to other players. Incoming network chat, bot chat lines, combo notices and plain notices
 * all go through the same TextQueue. The full-console mode shows every queued message over a dark
 * background, while chat mode shows only the input line. Initialize must run before either
 * visibility setter, because both use entities it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Gnomic;
using Gnomic.UI;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
using Gnomic.Input;
using Microsoft.Xna.Framework.Input;
using Gnomic.Units.Physics;
using Gnomic.Units;
using Gnomic.UI.Animation;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    public class ConsoleScreen : GameScreen
    {
        /// <summary>
        /// Turning the full console on also opens the input, and turning it off clears any
        /// half-typed line. It never changes isChatVisible.
        /// </summary>
        public bool IsFullConsoleVisible
        {
            get { return isFullConsoleVisible; }
            set
            {
                if (value != isFullConsoleVisible)
                {
                    isFullConsoleVisible = value;

                    SetChatInputEnabled(value);
                    chatInput.IsVisible = value;
                    messageQueue.IsFullQueueVisible = value;
                    background.IsVisible = value;
                    chatBackground.IsVisible = value;
                    if (!isFullConsoleVisible)
                        chatInput.Clear();
                }
            }
        }

        public bool IsChatVisible
        {
            // The full console counts as chat being open, so Update keeps input from lower screens
            // while it is shown.
            get { return isChatVisible || isFullConsoleVisible; }
            // Unlike the full-console setter, this leaves the message queue and the large
            // background as they are.
            set
            {
                if (value != isChatVisible)
                {
                    isChatVisible = value;

                    SetChatInputEnabled(value);
                    chatInput.IsVisible = value;
                    chatBackground.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Fraction of the screen width, and the height in screen units, that the large background
        /// covers.
        /// </summary>
        const float SIZE = 0.8f;
        Image background, chatBackground;
        TextQueue messageQueue;
        TextInput chatInput;
        bool isFullConsoleVisible;
        bool isChatVisible;
        /// <summary>
        /// Seconds a message stays visible while the full console is closed.
        /// </summary>
        const float MESSAGE_TIME = 10.0f;
        public ConsoleScreen()
        {
            // Screens below keep drawing and updating. PassInput is recomputed every Update.
            this.PassDraw = true;
            this.PassUpdate = true;
            this.PassInput = true;
        }

        private void SetChatInputEnabled(bool enable)
        {
            if (enable)
                chatInput.SetFocus();
            else
                chatInput.RemoveFocus();
        }

        public override void Initialize(GnomicGame game)
        {
            base.Initialize(game);
            
            float posY = 0.36f;

            float aspectRatio = (float)SquareHeroesGame.Instance.BackBufferWidth /
                (float)SquareHeroesGame.Instance.BackBufferHeight;

            // Centres the console horizontally. With a 16:9 back buffer (aspect 1.778): posX =
            // -0.889 + 0.1 * 1.778 = -0.711 and width = 1.422, so the console spans -0.711 to
            // 0.711.
            float posX = aspectRatio / 2 * -1 + (1f - SIZE) / 2 * aspectRatio;
            float width = aspectRatio * SIZE;

            chatBackground = AddSprite("UI\\blackSquare", new Vector2(width, 0.04f),
                new Vector2(posX, posY), Vector2.Zero);
            chatBackground.Alpha = 64;
            chatBackground.IsVisible = false;
            background = AddSprite("UI\\blackSquare", new Vector2(width, SIZE),
                new Vector2(posX, -0.4f), Vector2.Zero);
            background.Alpha = 64;
            background.IsVisible = false;
            
            TextInputSettings sets = new TextInputSettings()
            {
                FontName = @"Fonts\MenuFont",
                Size = Vector2.Zero,
                Position = new Vector2(posX + 0.01f, posY),
                FontScreenHeight = new Vector2(0.035f),
                Visible = true,
                Text = "",
                Tint = Color.White,
                MaxLength = 70,
            };

            // The input is set up and activated before its handler is attached.
            chatInput = (TextInput)sets.CreateEntity();

            chatInput.Initialize(this);
            chatInput.Activate(this);
            chatInput.OnTextEntered = OnTextEntered;

            // Message rows start one input-height below the chat line and step 0.031 each. Rows 0
            // to 23 therefore run from 0.32 down to about -0.393.
            posY -= 0.04f;

            // 24 is the amount of messages at the maximum.
            List<Text> headings = new List<Text>();
            List<Text> messages = new List<Text>();
            for (int i = 0; i < 24; i++)
            {
                // Heading and body share a position. TextQueue later shifts each body right by its
                // heading's drawn width.
                headings.Add(
                    AddText(@"Fonts\MenuFont", "",
                    Color.White, new Vector2(0.033f), new Vector2(posX, posY), true));
               
                messages.Add(
                   AddText(@"Fonts\MenuFont", "",
                   Color.White, new Vector2(0.033f), new Vector2(posX, posY), true));

                posY -= 0.031f;
            }

            // The queue gets one item per row (24), so a 25th message reuses the oldest slot.
            messageQueue = new TextQueue(headings, messages, MESSAGE_TIME);
            messageQueue.Initialize(this);
            messageQueue.Activate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Console screen has a special z-order.
            if (this.IsActivated)
            {
                GameScreen topScreen = parentGame.GetTopScreenThatCanFocus();
                // Keeps the console above other focusable screens, except unlock and fade screens,
                // which may stay on top of it.
                if (topScreen != this &&
                    topScreen.GetType() != typeof(UnlocksScreen) &&
                    topScreen.GetType() != typeof(FadeScreen))
                {
                    this.BringToFront();
                }
            }

            PassInput = !IsChatVisible;
        }

        private void OnTextEntered(TextInput ti)
        {
            // An empty entry shows nothing, but still closes the chat line below.
            if (ti.Builder.Length > 0)
            {
                if (ti.Builder[0] == '/')
                {
                    // Slash lines that are not recognised commands are shown as ordinary chat.
                    if (!HandleConsoleCommand(ti.Builder))
                        ShowChatText(ti.Builder);
                }
                else
                {
                    ShowChatText(ti.Builder);
                }

                ti.ClearBuilder();
            }

            // In chat mode, submitting closes the input. With the full console open, the input
            // stays open for the next line.
            if (!isFullConsoleVisible)
                IsChatVisible = false;
        }

        private bool HandleConsoleCommand(StringBuilder sb)
        {
            // Commands are only recognised in network games. Elsewhere every slash line falls
            // through to chat.
            if (GameStatus.Instance.IsNetworkGame)
            {
                if (sb.EqualsString("/yes", true))
                {
                    Voting.Vote(true);
                    return true;
                }
                else if (sb.EqualsString("/no", true))
                {
                    Voting.Vote(false);
                    return true;
                }
            }
            return false;
        }

        private void ShowChatText(StringBuilder sb)
        {
            PlayerInstanceSettings ps = GameStatus.Instance.FirstLocalHuman;
            // With no local human player, the line is dropped and nothing is sent.
            if (ps == null)
                return;

            messageQueue.DisplayText(ps.PlayerName, sb, ps.Color, Color.White);
            // The line is shown locally first and sent over the network only in network games.
            if (GameStatus.Instance.IsNetworkGame)
                Network.SendChatMsg(sb.ToString());
        }

        internal void OnChatMessageReceived(NetworkGamer sender, string msg)
        {
            // The builder is only filled and handed on. DisplayText copies its contents into the
            // queue's own item.
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(msg);

            Player tag = sender.Tag as Player;
            // Falls back to gray when the sender's tag is not a Player.
            Color color = tag != null ? tag.PlayerInstanceSettings.Color : Color.Gray;

            messageQueue.DisplayText(sender.Gamertag, sb, color, Color.White);
        }

        internal void OnChatTypeReceived(Player player, ChatMessageType chat, int messageId)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(BotChatMessages.GetMessage(chat, messageId));

            PlayerInstanceSettings ps = player.PlayerInstanceSettings;
            messageQueue.DisplayText(ps.PlayerName, sb, ps.Color, Color.White);
        }

        /// <summary>
        /// Returns the randomly chosen message id, so the same text can be looked up again with
        /// GetMessage, as OnChatTypeReceived does.
        /// </summary>
        internal int Notify(ChatMessageType chat, Player player)
        {
            int messageId = 0;
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(BotChatMessages.GetRandomMessage(chat, out messageId));

            PlayerInstanceSettings ps = player.PlayerInstanceSettings;
            messageQueue.DisplayText(ps.PlayerName, sb, ps.Color, Color.White);

            return messageId;
        }

        internal void NotifyCombo(ComboType notification, Player player = null)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            // The player name, or "?" when there is no player, is formatted into the combo text.
            // An unknown combo type gives an empty format string.
            sb.AppendFormat(GetMessageForCombo(notification),
                player == null ? "?" : player.PlayerInstanceSettings.PlayerName);

            Color color = player == null ? Color.White : player.PlayerInstanceSettings.Color;
            // An empty, non-null heading gets no ": " suffix. The message body carries the
            // player's colour.
            messageQueue.DisplayText(string.Empty, sb, Color.White, color);
        }

        internal void Notify(string heading, string msg, Color color)
        {
            StringBuilder sb = SingleStringBuilder.AcquireBuilder();
            sb.Append(msg);
            messageQueue.DisplayText(heading, sb, Color.White, color);
        }

        internal void Notify(StringBuilder sb, Color color)
        {
            // A null heading leaves the heading text empty and its colour unchanged.
            messageQueue.DisplayText(null, sb, Color.White, color);
        }

        internal void FastFowardMessages()
        {
            // Ages every item by 12 seconds, which is more than MESSAGE_TIME. This forces the
            // queue's refresh timer, so current messages drop out of the chat view on its next
            // timed refresh.
            messageQueue.FastFowardTextItems(12);
        }

        private string GetMessageForCombo(ComboType notification)
        {
            switch (notification)
            {
                case ComboType.FirstKill:
                    return Strings.ConsoleNotify_Combo_FirstKill;
                case ComboType.DoubleKill:
                    return Strings.ConsoleNotify_Combo_DoubleKill;
                case ComboType.MultiKill:
                    return Strings.ConsoleNotify_Combo_MultiKill;
                case ComboType.MegaKill:
                    return Strings.ConsoleNotify_Combo_MegaKill;
                case ComboType.DevastationKill:
                    return Strings.ConsoleNotify_Combo_Devastation;
                case ComboType.KillingStreak:
                    return Strings.ConsoleNotify_Combo_KillingStreak;
                case ComboType.StreakBreaker:
                    return Strings.ConsoleNotify_Combo_StreakBreaker;
                case ComboType.Suicidal:
                    return Strings.ConsoleNotify_Combo_Suicidal;
                case ComboType.Jackpot:
                    return Strings.ConsoleNotify_Combo_Jackpot;
            }
            // Reached for any combo type without a case, giving an empty message.
            return string.Empty;
        }
    }
}
