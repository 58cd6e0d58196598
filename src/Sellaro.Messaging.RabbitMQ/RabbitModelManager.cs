/*
 * Shares one broker connection per connection string between publishers and subscribers. Publisher
 * models are cached by exchange name, while each subscription gets its own freshly opened model.
 * Connections are created on first use, with automatic recovery and topology recovery turned on.
 * Dispose closes the cached publisher models before the connections they run on; subscriber models
 * are not tracked here.
 */
using Microsoft.Extensions.Logging;
using Sellaro.DependencyInjection;
using RabbitMQ.Client;
using System;
using System.Collections.Concurrent;

namespace Sellaro.Messaging
{
    public class RabbitModelManager : ISingletonDependency,IDisposable
    {
        private ConcurrentDictionary<string, IConnection> _connections = new ConcurrentDictionary<string, IConnection>();
        private ConcurrentDictionary<string, RabbitPublisherModel> _rabbitPublisherModels = new ConcurrentDictionary<string, RabbitPublisherModel>();

        internal RabbitSubscriberModel GetSubscriptionModel(ILogger logger, string connectionString, string exchangeName, string queueName, string type, string routeKey)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException(nameof(connectionString));
            }
            if (exchangeName == null)
            {
                throw new ArgumentNullException(nameof(exchangeName));
            }
            var conn = _connections.GetOrAdd(connectionString, s =>
             {
                 return CreateConnection(s);
             });

            // Open runs before the model is returned, so the caller gets a model whose exchange,
            // queue and binding are already declared.
            var model = new RabbitSubscriberModel(logger, conn, exchangeName, queueName, type, routeKey);
            model.Open();
            return model;
        }

        internal RabbitPublisherModel GetPublishModel(ILogger logger, string connectionString, string exchangeName,string routeKey,string type)
        {
           
            var conn = _connections.GetOrAdd(connectionString, s =>
            {
                return CreateConnection(s);
            });

            // The key is the exchange name only, so a later call for the same exchange returns the
            // first model, whatever connection string, route key or type it passes.
            var model= _rabbitPublisherModels.GetOrAdd(exchangeName, _ =>
            {  
                return new RabbitPublisherModel(logger,conn,exchangeName,routeKey,type);
            });
            return model;
        }

        private IConnection CreateConnection(string connectionString)
        {
            if (connectionString == null)
            {
                throw new ArgumentNullException(nameof(connectionString));
            }
            // Recovery reconnects every 5 seconds and redeclares exchanges, queues and bindings.
            // Async dispatch means consumers on these connections must be async consumers. The URI
            // is parsed here, so a malformed string throws UriFormatException on first use.
            var factory = new ConnectionFactory()
            {
                Uri = new Uri(connectionString),
                AutomaticRecoveryEnabled = true,
                TopologyRecoveryEnabled = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(5),
                RequestedHeartbeat = 5,
                DispatchConsumersAsync = true
            };
           return factory.CreateConnection();
        }

        public void Dispose()
        {
            // Publisher models are closed first, so their channels shut down before the connection
            // under them.
            foreach (var item in _rabbitPublisherModels)
            {
                item.Value.Close();
            }
            _rabbitPublisherModels.Clear();

            foreach (var item in _connections.Values)
            {
                item.Close();
            }
            _connections.Clear();
        }
    }
}
