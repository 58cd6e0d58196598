/*
 * Publishes MessageData envelopes to one exchange, using channels from a pool that creates each
 * one through Open, which declares the exchange. Publish serializes the envelope to JSON, marks it
 * persistent, copies the sender into a source header and the id into the message id, and then logs
 * the message type. Close disposes the pool.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using Sellaro.Messaging;

namespace Sellaro.Messaging
{
    internal class RabbitPublisherModel
    {
        private readonly ILogger _logger;
        private IConnection _connection;
        private ObjectPool<IModel> _models;
        private readonly string _routeKey;
        private readonly string _type;
        const string SourceHeader = "source";

        public RabbitPublisherModel(ILogger logger,IConnection connection,string exchangeName,string routeKey,string type)
        {
            _logger = logger;
            _connection = connection;
            _routeKey = routeKey;
            _type = type;
            ExchangeName = exchangeName;
            _models = new ObjectPool<IModel>(() =>
            {
                return Open();
            });
        }
        public string ExchangeName { get;  }

        private IModel Open()
        {
            var model = _connection.CreateModel();
            // The exchange is durable and not auto-deleted, and the broker accepts a redeclaration
            // with the same settings.
            model.ExchangeDeclare(ExchangeName, _type, true, false);
            // For direct exchanges, a durable queue named after the exchange is bound with the
            // route key, so routed messages are kept even before any subscriber exists. The fanout
            // exchanges used by the topic manager skip this step.
            if (_type == "direct")
            {
                var result = model.QueueDeclare(ExchangeName, true, false, false);
                model.QueueBind(result.QueueName, ExchangeName, _routeKey);
            }
            return model;
        }

        public void Close()
        {
            _models.Dispose();
        }

        public void Publish(MessageData messageData, MessageOptions options)
        {
            if (messageData == null)
                return;

            using var list = _logger.BeginScope(new { Send = "Send" });
            using var c = _logger.BeginScope(messageData);
            using var objectModel = _models.GetObjectHolder();

            var model = objectModel.Target;
            var jsonBytes = MessageData.SerializeMessage(messageData);
            var properties = model.CreateBasicProperties();
            properties.Headers = properties.Headers ?? new Dictionary<string, object>();
            if (options.Expiration.HasValue)
            {
                // Expiration is given in milliseconds as a string, so 30 seconds becomes "30000".
                properties.Expiration = options.Expiration.Value.TotalMilliseconds.ToString();
            }
            properties.Headers.Add(SourceHeader, System.Text.Encoding.UTF8.GetBytes(messageData.Source));
            properties.Persistent = true;
            // Falls back to a hyphenated GUID when MsgId is null.
            properties.MessageId = messageData.MsgId ?? Guid.NewGuid().ToString();

            model.BasicPublish(ExchangeName, _routeKey, properties, jsonBytes);
            _logger.LogInformation(MessageLogging.EventPublish, "发送消息: {messageType}", messageData.Type);
        }
    }

}
