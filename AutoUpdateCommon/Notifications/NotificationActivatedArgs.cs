/*
 * Carries the argument text of an activated toast to its handler.
 */
using System;

namespace AutoUpdate.Notifications.Activator
{
    public class NotificationActivatedArgs : EventArgs
    {
        public NotificationActivatedArgs(string arguments)
        {
            Arguments = arguments;
        }

        public string Arguments { get; }
    }
}
