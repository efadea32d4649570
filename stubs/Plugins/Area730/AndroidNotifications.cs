// Stand-in for Area730's Area730.Notifications: keeps the scheduled notifications by id; nothing is ever shown.
using System.Collections.Generic;

namespace Area730.Notifications
{
    public static class AndroidNotifications
    {
        internal static readonly Dictionary<int, Notification> Scheduled = new Dictionary<int, Notification>();

        public static void scheduleNotification(Notification notification) => Scheduled[notification.id] = notification;

        public static void cancelNotification(int id) => Scheduled.Remove(id);

        public static void clearAll() => Scheduled.Clear();
    }

    public class Notification
    {
        internal int id;
        internal string title, body;
        internal long delay, interval;
        internal bool repeating;
    }

    public class NotificationBuilder
    {
        private readonly Notification notification;

        public NotificationBuilder(int id, string title, string body)
        {
            notification = new Notification { id = id, title = title, body = body };
        }

        public NotificationBuilder setDelay(long delay) { notification.delay = delay; return this; }

        /// <summary>
        /// setSmallIcon, setAutoCancel and setColor ignore their argument in this stub; the plugin
        /// applies them to the notification it posts.
        /// </summary>
        public NotificationBuilder setSmallIcon(string smallIcon) => this;

        public NotificationBuilder setAutoCancel(bool autoCancel) => this;

        public NotificationBuilder setColor(string color) => this;

        public NotificationBuilder setRepeating(bool repeating) { notification.repeating = repeating; return this; }

        public NotificationBuilder setInterval(long interval) { notification.interval = interval; return this; }

        public Notification build() => notification;
    }
}
