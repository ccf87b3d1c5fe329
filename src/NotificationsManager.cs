/*
 * Queues notification strings and shows them one at a time on a NotificationScreen for 2.5 seconds
 * each. While more are waiting, the countdown runs at double speed, so each lasts 1.25 seconds.
 * Next either shows the next string, activating the screen if needed, or clears and hides the
 * screen. Notify shows at once only when the screen is initialized and idle; otherwise Update
 * picks the string up later.
 */
using System.Collections.Generic;
using SquareHeroes.Menu;

namespace SquareHeroes
{
	public class NotificationsManager
	{
		private Queue<string> notifications;
		private NotificationScreen notificationScreen;
		private float currentNotificationDisplayTime;
		private const float NOTICATION_DISPLAY_TIME = 2.5f;

		public NotificationsManager ( NotificationScreen notificationScreen )
		{
			this.notificationScreen = notificationScreen;
			notifications = new Queue<string> ();
		}

		void Next ()
		{
			if ( notifications.Count > 0 )
			{
				notificationScreen.TextValue = notifications.Dequeue ();
				currentNotificationDisplayTime = NOTICATION_DISPLAY_TIME;

				if ( !notificationScreen.IsActivated )
				{
					notificationScreen.Activate ();
					notificationScreen.BringToFront ();
				}
			}
			else
			{
				notificationScreen.TextValue = "";
				notificationScreen.Deactivate ();
			}
		}

		public void Notify ( string txt )
		{
			notifications.Enqueue ( txt );

			if ( notificationScreen.IsInitialized && !notificationScreen.IsActivated )
			{
				Next ();
			}
		}

		public void Update ( float dt )
		{
			if ( notificationScreen.IsActivated )
			{
				if ( notifications.Count > 0 )
				{
					currentNotificationDisplayTime -= dt * 2.0f;
				}
				else
				{
					currentNotificationDisplayTime -= dt;
				}

				if ( currentNotificationDisplayTime <= 0.0f )
				{
					Next ();
				}
			}
			else if ( notifications.Count > 0 )
			{
				Next ();
			}
		}
	}
}
