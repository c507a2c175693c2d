// Replaces the ootii message dispatcher (namespace com.ootii.Messages) that IgUnitUpgrades and
// IgUnitUpgradeHelper import: messages are sent by type and delivered at once to the handlers that
// listen to that type, in the order they started listening.
using System;
using System.Collections.Generic;

namespace com.ootii.Messages
{
    public interface IMessage
    {
        string Type { get; set; }
        object Sender { get; set; }
        object Data { get; set; }
        bool IsHandled { get; set; }
    }

    public class Message : IMessage
    {
        public string Type { get; set; }
        public object Sender { get; set; }
        public object Data { get; set; }
        public bool IsHandled { get; set; }
    }

    public delegate void MessageHandler(IMessage message);

    public static class MessageDispatcher
    {
        static readonly Dictionary<string, List<MessageHandler>> listeners = new Dictionary<string, List<MessageHandler>>();

        public static void AddListener(string messageType, MessageHandler handler)
        {
            List<MessageHandler> list;
            if (!listeners.TryGetValue(messageType, out list)) listeners[messageType] = list = new List<MessageHandler>();
            list.Add(handler);
        }

        public static void RemoveListener(string messageType, MessageHandler handler)
        {
            List<MessageHandler> list;
            if (listeners.TryGetValue(messageType, out list)) list.Remove(handler);
        }

        public static void SendMessage(IMessage message)
        {
            List<MessageHandler> list;
            if (message == null || !listeners.TryGetValue(message.Type, out list)) return;
            foreach (MessageHandler handler in list.ToArray()) handler(message);
        }

        public static void SendMessage(object sender, string messageType, object data)
        {
            SendMessage(new Message { Type = messageType, Sender = sender, Data = data });
        }
    }
}
