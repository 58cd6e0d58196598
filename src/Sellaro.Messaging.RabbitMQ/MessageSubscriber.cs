/*
 * Consumes one durable queue bound to a topic exchange and passes each message body, decoded as
 * UTF-8, to a handler. The constructor opens the channel. That also declares the dead-letter
 * exchange and a matching dead queue, so a message whose handler throws is rejected without
 * requeue and lands there instead of being dropped. Messages are acknowledged manually, one at a
 * time.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;
using Sellaro.Utility;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Sellaro.Messaging;

[ProviderAlias("msgTopic")]
internal class MessageSubscriber
{
    public object _locker = new();

    private readonly string _queueName;
    private readonly Func<string, Task> _handler;
    private readonly ILogger _logger;
    private readonly IConnection _connection;
    private AsyncEventingBasicConsumer _consumer;
    private IModel _channel;

    private readonly string _type;
    private readonly string _routeKey;

    private readonly ConcurrentDictionary<string, Type> _knownMessageTypesCache = new();

    // ReSharper disable once SuggestBaseTypeForParameter

    public MessageSubscriber(ILogger logger, IConnection connection, string exchangeName, string queueName,
        Func<string, Task> eventHandler)
    {
        _logger = logger;
        _connection = connection;
        _queueName = queueName;
        _handler = eventHandler;

        _type = "topic";
        _routeKey = exchangeName;
        ExchangeName = exchangeName;

        OpenChannel();

        _logger.LogTrace(MessageLogging.EventSubscription, "订阅消息队列 : {channelNumber}", _channel.ChannelNumber);
    }

    public string ExchangeName { get; set; }

    private void OpenChannel()
    {
        if (_channel is null)
        {
            lock (_locker)
            {
                if (_channel is null)
                {
                    // The dead queue is the queue name plus "__dead". For queue "orders" it is
                    // "orders__dead", bound to the dead exchange with the exchange name as routing
                    // key.
                    var channel = _connection.CreateModel();
                    channel.ExchangeDeclare(Constants.DeadExchange, "topic", true);
                    channel.QueueDeclare(Constants.CreateDeadQueue(ExchangeName, _queueName), true, false, false, null);
                    channel.QueueBind(Constants.CreateDeadQueue(ExchangeName, _queueName), Constants.DeadExchange,
                        _routeKey);

                    channel = _connection.CreateModel();
                    channel.ExchangeDeclare(ExchangeName, _type, true);
                    // Rejected messages are republished to the dead exchange with their original
                    // routing key, the exchange name, so they match the dead queue binding
                    // declared above.
                    channel.QueueDeclare(_queueName, true, false, false, new Dictionary<string, object>
                    {
                        { "x-dead-letter-exchange", Constants.DeadExchange }
                    });

                    channel.QueueBind(_queueName, ExchangeName, _routeKey);

                    // A prefetch of 1 means the broker sends the next message only after the
                    // current one is acked or rejected.
                    channel.BasicQos(0, 1, false);

                    var consumer = new AsyncEventingBasicConsumer(channel);
                    consumer.Received += OnConsumerOnReceived;
                    consumer.Shutdown += (_, e) =>
                    {
                        _logger.LogInformation(MessageLogging.EventShutdown, $"Consumer关闭. ReplyCode: {e.ReplyCode} Reason: {e.ReplyText}");
                        return Task.CompletedTask;
                    };
                    // autoAck is false, so OnConsumerOnReceived must ack or reject every delivery.
                    channel.BasicConsume(_queueName, false, consumer);

                    _channel = channel;
                    _consumer = consumer;
                }
            }
        }
    }

    protected void CloseChannel()
    {
        _channel?.Close();
        _channel = null;
    }

    private async Task OnConsumerOnReceived(object sender, BasicDeliverEventArgs e)
    {
        try
        {
            _logger.LogInformation(MessageLogging.EventRetreveMessage, "收到消息");

            var message = Encoding.UTF8.GetString(e.Body.ToArray());
            // The ack is sent only after the handler's task completes; a fault anywhere in the try
            // reaches the catch below.
            await _handler.Invoke(message).AnyContext();

            _channel.BasicAck(e.DeliveryTag, false);
        }
        catch (Exception ex)
        {
            _logger.LogError(MessageLogging.EventRetreveMessage, ex, $"处理消息出错");
            // requeue false sends the message to the dead-letter exchange rather than back to this
            // queue.
            _channel.BasicReject(e.DeliveryTag, false);
        }
    }

    public void Dispose()
    {
        CloseChannel();
    }
}
