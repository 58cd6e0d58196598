/*
 * Front end for topic messaging that passes every publish and subscribe call to the shared
 * MessageTopicManager. Publishing fetches the cached publisher for the topic and forwards the
 * message to it. Subscribing registers a handler with the manager and returns the manager's
 * disposable handle.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Sellaro.Messaging.MessageTopic
{
    [ProviderAlias(MessageLogging.LogMessageTopic)]
    public class MessageTopicImpl : IDisposable, IUnsubscribe, IMessageTopic
    {
        private readonly ILogger<MessageTopicImpl> _logger;
        private readonly MessageTopicManager _messageTopicManager;

        public MessageTopicImpl(ILogger<MessageTopicImpl> logger, MessageTopicManager messageTopicManager)
        {
            _logger = logger;
            _messageTopicManager = messageTopicManager;
        }

        void IUnsubscribe.Unsubcribe(string scriberId)
        {
            _messageTopicManager.Unsubcribe(scriberId);
        }

        public Task PublishMessageAsync(string topic, object message, MessageOptions options)
        {
            // A null message is dropped without an error, and a completed task is returned.
            if (message == null)
                return Task.CompletedTask;
            return _messageTopicManager.GetPublisher(topic).PublishAsync(message, options);
        }

        public void PublishMessage(string topic, object message, MessageOptions options)
        {
            if (message == null)
                return;
            _messageTopicManager.GetPublisher(topic).Publish(message, options);
        }

        public IDisposable SubscribeMessage(string topic, string queueName, Func<object, Task<bool>> handler)
        {
            _logger.LogTrace(MessageLogging.EventSubscriptionHandler, $"注册主题{topic}.");
            // The manager's callback also receives the MessageEntry, but this wrapper drops it and
            // passes only the data to the handler.
            return _messageTopicManager.GetSubscriber(topic,queueName,(data,e) =>
            {
                return handler(data);
            });
        }

        /// <summary>
        /// Owns nothing, because publishers and subscribers belong to the manager and are released
        /// when the manager is disposed.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
