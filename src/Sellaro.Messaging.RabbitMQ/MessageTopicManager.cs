/*
 * Owns one RabbitMQ connection for a named instance and hands out publishers and subscribers on
 * it. Publishers are cached per topic and reused. Each subscription gets a new subscriber under a
 * random id, and the returned handle removes and closes that subscriber when disposed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Sellaro.Messaging.MessageTopic;

namespace Sellaro.Messaging;

[ProviderAlias("msgTopic")]
public class MessageTopicManager : IUnsubscribe
{
    private readonly string _instanceId;
    private readonly string _connectionString;
    private readonly ILogger _logger;
    private readonly RabbitConnection _rabbitConnection;

    private ConcurrentDictionary<string, MessagePublisher> _publishers = new();
    private ConcurrentDictionary<string, MessageSubscriber> _subscribers = new();

    public MessageTopicManager(string instanceId, string connectionString, ILogger logger, RabbitConnection rabbitConnection)
    {
        _instanceId = instanceId;
        _connectionString = connectionString;
        _logger = logger;
        _rabbitConnection = rabbitConnection;
    }

    internal MessagePublisher GetPublisher(string topic)
    {
        // The key combines instance id and topic, e.g. "main:orders".
        var key = _instanceId + ":" + topic;
        return _publishers.GetOrAdd(key, k => new MessagePublisher(_rabbitConnection.GetConnection(), topic, _logger));
    }

    public IDisposable GetSubscriber(string topic, string queueName, Func<string, Task> handler)
    {
        // Format "N" gives 32 hex digits without hyphens.
        var scriberId = Guid.NewGuid().ToString("N");
        var subscriber = new MessageSubscriber(_logger, _rabbitConnection.GetConnection(), topic, queueName, handler);
        _subscribers.TryAdd(scriberId, subscriber);
        return new SubscribeHandler(scriberId, this);
    }

    public void Dispose()
    {
        _rabbitConnection?.Dispose();
    }

    public void Unsubcribe(string scriberId)
    {
        // Unknown or already removed ids are ignored, so disposing a handle twice does nothing.
        if (_subscribers.TryRemove(scriberId, out var subscriber))
        {
            subscriber.Dispose();
        }
    }
}
