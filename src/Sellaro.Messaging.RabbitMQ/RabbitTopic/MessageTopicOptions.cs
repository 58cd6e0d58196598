using Microsoft.Extensions.DependencyInjection;
using Sellaro.Extensions;
using Sellaro.Options;

namespace Sellaro.Messaging.MessageTopic
{
    public class MessageTopicOptions
    {
        public string ConnectionString { get; set; }
    }
}
