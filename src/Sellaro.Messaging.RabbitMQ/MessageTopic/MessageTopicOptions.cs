/*
 * Supplies the broker URI that MessageTopicManager reads on every publish and subscribe.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sellaro.Messaging.MessageTopic
{
    public class MessageTopicOptions
    {
        public string ConnectionString { get; set; }
    }
}
