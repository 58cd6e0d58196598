/*
 * Defines the envelope that travels through the broker: a type name, a JSON payload, the sender
 * and an id. One shared serializer converts it to and from UTF-8 JSON bytes.
 */
using System;
using System.Text;
using Sellaro.Utility;

namespace Sellaro.Messaging
{
    public class MessageData
    {
        /// <summary>
        /// A single static instance serves every serialize and deserialize call.
        /// </summary>
        private static readonly ISerializer Serializer = new JsonNetSerializer();

        internal static byte[] SerializeMessage(MessageData messageData)
        {
            var json = Serializer.Serialize(messageData);
            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Each new envelope gets a fresh GUID in 32-digit hex form, with no hyphens.
        /// </summary>
        public string MsgId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// 消息类型(包含命名空间)
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 数据json
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// 发送方标识
        /// </summary>
        public string Source { get; set; }

        public static MessageData DeserializeMessage(byte[] data)
        {
            var json = System.Text.Encoding.UTF8.GetString(data);
            return SerializerUtility.Deserialize<MessageData>(Serializer, json);
        }
    }
}
