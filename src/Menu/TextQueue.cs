using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gnomic.Entities;
using Gnomic.UI;
using Microsoft.Xna.Framework;
using Gnomic.Util;

namespace SquareHeroes.Menu
{
    /// <summary>
    /// Manages the list of printed messages in console and chat screen.
    /// </summary>
    public class TextQueue : Entity
    {
        #region TextQueueItem
        /// <summary>
        /// Items are reused in a ring rather than allocated per message, which keeps chat from
        /// creating garbage each frame.
        /// </summary>
        private class TextQueueItem
        {
            /// <summary>
            /// Screen time (TotalTime) at which the message was added.
            /// </summary>
            public double TimeAdded;

            /// <summary>
            /// Message heading.
            /// </summary>
            public StringBuilder Heading = new StringBuilder();

            /// <summary>
            /// Message heading color.
            /// </summary>
            public Color HeadingColour;

            /// <summary>
            /// Message body.
            /// </summary>
            public StringBuilder Message = new StringBuilder();

            /// <summary>
            /// Message body color.
            /// </summary>
            public Color MessageColour;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Max amount of characters in a heading message.
        /// </summary>
        public static readonly int MAX_HEADER_LENGTH = 15;

        /// <summary>
        /// Maximum amount of character in a message content.
        /// </summary>
        public static readonly int MAX_MESSAGE_LENGTH = 60;

        /// <summary>
        /// Update time per timestep
        /// </summary>
        private const float UPDATE_PERIOD = 1.05f;

        private Queue<TextQueueItem> itemsQueue; // The message queue itself
        private List<Text> textHeadings; // The headings which are displayed
        private List<Text> textMessages; // The messages which are displayed
        private double textLife; // The life of a message until it automatically disappers.
        /// <summary>
        /// Re-evaluates visibility about once a second, so an expired message can stay on screen up
        /// to that long after textLife.
        /// </summary>
        private SimpleTimer updateTimer = new SimpleTimer(UPDATE_PERIOD); // Timer to continous update.
        private bool showAll; // Show all message in the queue
        #endregion

        #region Properties
        /// <summary>
        /// Showing the full queue ignores message age; turning it off hides anything older than
        /// textLife right away.
        /// </summary>
        public bool IsFullQueueVisible
        {
            get { return showAll; }
            set
            {
                if (showAll != value)
                {
                    showAll = value;
                    UpdateTextItems();
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructs a new instance of TextQueue.
        /// </summary>
        /// <param name="textHeadings">The headings ui.</param>
        /// <param name="textMessages">The message body ui.</param>
        /// <param name="textLife">The life of a text.</param>
        public TextQueue(List<Text> textHeadings, List<Text> textMessages, float textLife)
        {
            this.textHeadings = textHeadings;
            this.textMessages = textMessages;
            this.textLife = textLife;

            // The queue is pre-filled with one empty item per heading slot, so Dequeue in
            // DisplayText never sees an empty queue; headings and messages must have the same
            // count.
            itemsQueue = new Queue<TextQueueItem>(textHeadings.Count);
            for (int i = 0; i < textHeadings.Count; i++)
                itemsQueue.Enqueue(new TextQueueItem());
        }
        #endregion

        #region Methods
        /// <summary>
        /// Add a new message to the queue.
        /// </summary>
        /// <param name="heading">The message heading.</param>
        /// <param name="message">The message body.</param>
        /// <param name="headingColor">Color of the heading.</param>
        /// <param name="messageColor">Color of the body.</param>
        public void DisplayText(string heading, StringBuilder message,
            Color headingColor, Color messageColor)
        {
            // Recycles the oldest item and moves it to the back, so the newest message is always
            // last in enumeration order.
            TextQueueItem item = itemsQueue.Dequeue();
            itemsQueue.Enqueue(item);

            // A null heading keeps the previous heading colour but still clears the text, so only
            // the body shows.
            item.TimeAdded = parentScreen.TotalTime;

            item.Heading.Clear();
            if (heading != null)
            {
                item.Heading.Append(heading);
                // The separator is added only for a non-empty heading, so an empty-string heading
                // shows no stray ": ".
                if (item.Heading.Length > 0)
                    item.Heading.Append(": ");
                item.HeadingColour = headingColor;
            }

            item.Message.Clear();
            // The caller's builder is copied, so a shared builder may be reused after this
            // returns.
            item.Message.Append(message);
            item.MessageColour = messageColor;

            // Update text message ui.
            UpdateTextItems();
        }

        /// <summary>
        /// Clears all remaining messages.
        /// </summary>
        public void Clear()
        {
            foreach (TextQueueItem item in itemsQueue)
            {
                // MinValue makes every item count as expired whenever the full queue is hidden.
                item.TimeAdded = double.MinValue;
                item.Heading.Clear();
                item.Message.Clear();
            }
            UpdateTextItems();
        }

        public void FastFowardTextItems(double seconds)
        {
            foreach (TextQueueItem item in itemsQueue)
            {
                // Ages every item, so a shift of 12 seconds with a 10 second life expires them all
                // at the next refresh.
                item.TimeAdded -= seconds;
            }
            // Forces the timer to ready so the next Update refreshes the display instead of
            // waiting for the period.
            updateTimer.Update(updateTimer.Interval);
        }

        /// <summary>
        /// Updates the messages.
        /// </summary>
        public void UpdateTextItems()
        {
            // Walks the queue oldest to newest while filling slots from the last one backwards, so
            // the newest message lands in slot 0.
            int i = textMessages.Count - 1;
            foreach (TextQueueItem item in itemsQueue) // O(n)
            {
                Text message = textMessages[i];
                Text heading = textHeadings[i];
                bool isOnTime = showAll || item.TimeAdded + textLife > parentScreen.TotalTime;

                // Show or hide every messages according to 'showAll'
                message.IsVisible = isOnTime;
                heading.IsVisible = isOnTime;

                if (isOnTime)
                {
                    heading.ClearBuilder();
                    heading.Append(item.Heading);
                    heading.Tint = item.HeadingColour;

                    message.ClearBuilder();
                    message.Append(item.Message);
                    message.Tint = item.MessageColour;

                    // Take the screen aspect ratio and calculates the asignated 
                    // position of a message dynamically 
                    message.Settings.Position = heading.Settings.Position +
                        new Vector2((float)heading.DestRectWidth / (float)parentScreen.ParentGame.ScreenHeight, 0);

                    message.SetPositionFromScreenCoords(message.Settings.Position);
                }
                i--;
            }
            
        }

        /// <summary>
        /// Updates the entity.
        /// </summary>
        /// <param name="dt">The delta time in seconds.</param>
        public override void Update(float dt)
        {
            base.Update(dt);

            updateTimer.Update(dt);
            if (updateTimer.Ready)
            {
                UpdateTextItems();
                updateTimer.Reset();
            }
        }
        #endregion
    }
}
