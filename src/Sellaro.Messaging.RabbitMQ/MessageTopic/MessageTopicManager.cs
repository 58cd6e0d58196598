/*
 * Caches one publisher per connection string and topic, and keeps every live subscriber under a
 * random key. Both are built on broker models from RabbitModelManager. Each topic maps to a
 * durable fanout exchange of the same name, so every queue bound to it receives each published
 * message. The connection string is read from the current options on each call. Disposal releases
 * the publishers first and then unsubscribes every remaining subscriber.
 */
using System;
using Microsoft.Extensions.Logging;
using Sellaro.DependencyInjection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace Sellaro.Messaging.MessageTopic
{
    [ProviderAlias("msgTopic")]
    public class MessageTopicManager : ISingletonDependency, IDisposable, IUnsubscribe
    {
        private readonly ISellaroApplication _application;
        private readonly IOptionsMonitor<MessageTopicOptions> _options;
        private readonly ILogger<MessageTopicManager> _logger;
        private readonly RabbitModelManager _rabbitModelManager;
        private ConcurrentDictionary<string, MessagePublisher> _publishers = new ConcurrentDictionary<string, MessagePublisher>();
        private ConcurrentDictionary<string, MessageSubscriber> _subscribers = new ConcurrentDictionary<string, MessageSubscriber>();

        public MessageTopicManager(ISellaroApplication application,
         IOptionsMonitor<MessageTopicOptions> options, 
         ILogger<MessageTopicManager> logger,            
         RabbitModelManager rabbitModelManager)
        {
            _application = application;
            _options = options;
            _logger = logger;
            _rabbitModelManager = rabbitModelManager;
        }

        internal MessagePublisher GetPublisher(string topic)
        {
            // For a connection string conn and the topic orders, the key is conn:orders, and the
            // topic also serves as both exchange name and route key.
            var key = _options.CurrentValue.ConnectionString + ":" + topic;
            // This runs on every call, before GetOrAdd, and the model manager caches the result by
            // exchange name.
            var model = _rabbitModelManager.GetPublishModel(_logger, _options.CurrentValue.ConnectionString, topic,topic, "fanout");
            return _publishers.GetOrAdd(key, k =>
             {     
                return new MessagePublisher(model, MessageTopicUtility.GetSourceName(topic, _application.ApplicationName), _logger);
            });
        }

        public void Dispose()
        {
            foreach (var item in _publishers)
            {
                item.Value.Dispose();
            }
            _publishers.Clear();

            // Iterates over a snapshot, because Unsubcribe removes entries from the dictionary.
            foreach (var item in _subscribers.ToArray())
            {
                Unsubcribe(item.Key);
            }
        }

        public IDisposable GetSubscriber(string topic, string queueName, Func<object, MessageEntry, System.Threading.Tasks.Task<bool>> handler)
        {
            // A fresh key on each call keeps repeated subscriptions to the same topic and queue
            // separate.
            var key = Guid.NewGuid().ToString("N");
            var subModel = _rabbitModelManager.GetSubscriptionModel(_logger, _options.CurrentValue.ConnectionString,topic,queueName, "fanout",topic);

            var subscriber = new MessageSubscriber(_logger, subModel, queueName, handler);
            _subscribers.TryAdd(key, subscriber);

            return new SubscribeHandler(key, this);
        }

        /// <summary>
        /// Unknown or already removed ids are ignored, so calling this again has no effect.
        /// </summary>
        public void Unsubcribe(string scriberId)
        {
            if (_subscribers.TryRemove(scriberId, out var s))
            {
                s.Dispose();
            }
        }
    }
}
