/*
 * Canned chat lines for bots, grouped by mood. A line is identified by its ChatMessageType and an
 * index, so the same text can be recovered later with GetMessage from those two values alone.
 */
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;


namespace SquareHeroes.Menu
    {
    static class BotChatMessages
        {
        /// <summary>
        /// The outer index is the ChatMessageType value cast to int, so the rows must stay in that
        /// enum's order: greetings, hateful, aggressive, winning. Each row holds eight lines.
        /// </summary>
        static string [][] s_messages = new string [][]
            {
            new string[]{ //Greetings
                "Hello",
                "Hi",
                "Howzit",
                "Gday",
                "Yo",
                "HAI",
                "Good luck",
                "GL HF!",
                },
            new string[]{ //Hatefull
                "Grrrrrrr!",
                "That is it.",
                "WTF?!",
                "Hacks!",
                "Are you cheating?",
                "You're kidding me",
                "n00b",
                "Go back to kindergarten",
                },
            new string[]{ //Aggressive
                 "Prepare to die!",
                "You're asking for it",
                "Time to eat lead buddy",
                "Revenge!",
                "I'll get you this time",
                "You are so dead",
                "Die!",
                "Time to meet your maker!",
                },
            new string[]{ //Winning
                "Got you!",
                "You got owned",
                "Take that!",
                "Get outa my kitchen",
                "Aaaaw yeah",
                "You like that?",
                "Oh snap!",
                "Too easy",
                },
            };

        public static string GetRandomMessage(ChatMessageType chat, out int messageId)
            {
            var messages = s_messages [(int)chat];
            // The chosen index is returned through messageId so that GetMessage can fetch the same
            // line again.
            messageId = Gnomic.Util.Rand.Next (messages.Length);
            return messages [messageId];
            }

        public static string GetMessage (ChatMessageType chat, int messageId)
            {
            var messages = s_messages [(int)chat];
            // There is no bounds check. A messageId outside the row, or a type with no row, throws
            // IndexOutOfRangeException.
            return messages [messageId];
            }
        }
    }
