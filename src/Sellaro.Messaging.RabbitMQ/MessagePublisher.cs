/*
 * Publishes string messages to one durable topic exchange over a single lazily opened channel. The
 * constructor declares the exchange. Each publish takes the lock, reopens the channel if an
 * earlier failure closed it, and sends the UTF-8 body with the exchange name as routing key.
 */
using Microsoft.Extensions.Logging;
using Sellaro.Utility;
using RabbitMQ.Client;

namespace Sellaro.Messaging;

[ProviderAlias("msgTopic")]
internal class MessagePublisher
{
    private readonly string _type;
    private readonly string _routeKey;
    private readonly ILogger _logger;
    private readonly IJsonSerializer _jsonSerializer = new TextJsonSerializer();

    private IConnection _connection;

    private IModel _channel;
    private readonly object _lock = new();

    public MessagePublisher(IConnection connection, string exchangeName, ILogger logger)
    {
        _logger = logger;
        _connection = connection;
        _routeKey = exchangeName;
        _type = "topic";
        ExchangeName = exchangeName;
        OpenChannel();
    }

    public string ExchangeName { get; }

    /// <summary>
    /// Double-checked under _lock so concurrent callers create and declare at most one channel;
    /// PublishInternal already holds the same lock, which Monitor lets the same thread re-enter.
    /// </summary>
    private void OpenChannel()
    {
        if (_channel is null)
        {
            lock (_lock)
            {
                if (_channel is null)
                {
                    _channel = _connection.CreateModel();
                    _channel.ExchangeDeclare(ExchangeName, _type, true);
                }
            }
        }
    }

    private void CloseChannel()
    {
        _channel?.Close();
        _channel = null;
    }

    private void PublishInternal(string message)
    {
        lock (_lock)
        {
            OpenChannel();
            try
            {
                var bytes = message.GetBytesUtf8();
                var properties = _channel.CreateBasicProperties();
                // Persistent delivery with a durable exchange lets messages outlive a broker
                // restart once they reach a durable queue; each message gets a fresh GUID id.
                properties.Persistent = true;
                properties.MessageId = Guid.NewGuid().ToString();
                _channel.BasicPublish(exchange: ExchangeName,
                    routingKey: _routeKey,
                    mandatory: false,
                    basicProperties: properties,
                    body: bytes);

                _logger.LogInformation(MessageLogging.EventPublish, $"发送消息: {message}");
            }
            catch (Exception)
            {
                // Drops the channel after any failure so the next publish opens a new one; the
                // exception still reaches the caller.
                CloseChannel();
                throw;
            }
        }
    }

    public void Publish(string message)
    {
        PublishInternal(message);
    }

    public Task PublishAsync(string message)
    {
        return Task.Run(() =>
        {
            PublishInternal(message);
        });
    }
}
