/*
 * Holds a received message together with its sender and the local source, and turns it into a
 * Message for handlers.
 */
using System;

namespace Sellaro.Messaging
{
    public class MessageEntry
    {
        public string MsgId { get;set;}
        public object Data { get; set; }
        public string CurrentSource { get; set; }
        public string MessageSource { get;set;}
        public Type MessageType { get; set; }

        public Message CreateMessage()
        {
            // MsgId and MessageType are not copied, and two null sources compare as equal.
            return new Message
            {
                Data = Data,
                MessageSource = MessageSource,
                IsFromCurrentSource = CurrentSource == MessageSource
            };
        }
    }
}
