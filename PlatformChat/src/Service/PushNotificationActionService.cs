/*
 * Maps push-notification action strings to PushNotificationAction values and raises
 * ActionTriggered for known ones; unknown strings return without raising anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PlatformChat.Models.Push;

namespace PlatformChat.Service
{
    public class PushNotificationActionService : IPushNotificationActionService
    {
        private readonly Dictionary<string, PushNotificationAction> _actionMappings =
            new Dictionary<string, PushNotificationAction>
            {
                {
                    "NEW_CHAT_MESSAGE", PushNotificationAction.NewChatMessagePushAction
                },
                {
                    "NEW_CHAT", PushNotificationAction.NewChatPushAction
                }
            };

        /// <summary>
        /// Starts with a do-nothing handler, so the invocation list holds at least that entry.
        /// </summary>
        public event EventHandler<PushNotificationAction> ActionTriggered = (s, a) => { };

        public void TriggerAction(string action)
        {
            if (!_actionMappings.TryGetValue(action, out var mappedAction))
                return;

            // Every handler runs even if an earlier one throws; the collected exceptions, each
            // wrapped in TargetInvocationException by DynamicInvoke, are rethrown together at the
            // end.
            var exceptions = new List<Exception>();
            foreach (var handler in ActionTriggered?.GetInvocationList())
                try
                {
                    handler.DynamicInvoke(this, mappedAction);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }

            if (exceptions.Any())
                throw new AggregateException(exceptions);
        }
    }
}
