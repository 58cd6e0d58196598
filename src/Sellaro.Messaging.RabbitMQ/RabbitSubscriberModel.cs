/*
 * Holds the single channel a subscription consumes from, and Open declares a durable exchange and
 * a durable queue and binds them. Ack and recover go through that channel, and their failures are
 * logged instead of thrown, so a broken channel does not stop the caller. Channel stays null until
 * Open has run.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;

namespace Sellaro.Messaging
{
    internal class RabbitSubscriberModel
    {
        private readonly ILogger _logger;
        IConnection _connection;
        string _type;
        private readonly string _queueName;
        private readonly string _routeKey;
        IModel _channel;
        const string SourceHeader = "source";

        object locker = new object();

        public RabbitSubscriberModel(ILogger logger,IConnection connection,string exchangeName,string queueName, string type,string routeKey)
        { 
            _logger = logger;
            _connection = connection;
            _type = type;
            _queueName = queueName;
            _routeKey = routeKey;
            ExchangeName = exchangeName;
        }

        public void BasicAck(BasicDeliverEventArgs e)
        {
            try
            {
                // Acknowledges only this delivery tag, not the earlier ones.
                Channel.BasicAck(e.DeliveryTag, false);
            }
            catch (Exception ex)
            {
                _logger.LogError(MessageLogging.EventAckMessage, ex, "basicack failed");
            }
        }

        public void QueueRecover()
        {
            try
            {
                // Requeues unacknowledged deliveries, so any consumer on the queue may receive
                // them, not only this one.
                Channel.BasicRecover(true);
            }
            catch(Exception ex)
            {
                _logger.LogError(MessageLogging.EventRecoverMessage, ex, "receover failed");
            }
        }

        public IModel Channel
        {
            get { return _channel; }
        }

        public string ExchangeName { get; }

        internal void Open()
        {
            // Double-checked locking: the fast path skips the lock once a channel exists, and the
            // second read inside the lock stops two threads from both creating channels.
            var channel=_channel;
            if (channel == null)
            {
                lock (locker)
                {
                    channel = _channel;
                    if (channel == null)
                    {
                        channel = _connection.CreateModel();
                        channel.ExchangeDeclare(ExchangeName, _type, true, false);
                        channel.QueueDeclare(_queueName, true, false, false);
                        channel.QueueBind(_queueName, ExchangeName, _routeKey);
                        // The channel is stored only after every declaration succeeds, so a
                        // failure leaves _channel null and a later Open tries again.
                        _channel = channel;
                    }
                }
            }        
        }

        public void Close()
        {
            // A channel that is closed or was never opened is left as it is.
            if (_channel?.IsOpen ?? false)
            {
                _channel?.Dispose();
            }
        }
    }

}
