/*
 * Routes publish and subscribe calls to a per-instance topic manager. The manager and its
 * connection are created on first use from the registered connection string.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sellaro.Utility;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Sellaro.Messaging;

[ProviderAlias(MessageLogging.LogMessageTopic)]
public class RabbitMQMessageBus : IDisposable, IMessageBus
{
    /// <summary>
    /// Static, so every bus object in the process shares one manager, and one connection, per
    /// instance name.
    /// </summary>
    private static ConcurrentDictionary<string, MessageTopicManager> _topicManagers = new();

    private readonly ILogger<RabbitMQMessageBus> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly RabbitConnectionStringManager _rabbitConnectionStringManager;

    public MessageTopicManager GetInstance(string instance)
    {
        // An instance name that was never added makes GetConnectionString throw
        // KeyNotFoundException.
        return _topicManagers.GetOrAdd(instance, s =>
        {
            var connectionString = _rabbitConnectionStringManager.GetConnectionString(instance);
            return new MessageTopicManager(instance, connectionString, _logger, new RabbitConnection(connectionString));
        });
    }

    public RabbitMQMessageBus(ILogger<RabbitMQMessageBus> logger, IServiceProvider serviceProvider,
        RabbitConnectionStringManager rabbitConnectionStringManager)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _rabbitConnectionStringManager = rabbitConnectionStringManager;
    }

    public Task PublishMessageAsync(string instance, string topic, string message)
    {
        // A null message is skipped: nothing is published and the returned task is already
        // complete.
        if (message == null)
        {
            return Task.CompletedTask;
        }

        return GetInstance(instance).GetPublisher(topic).PublishAsync(message);
    }

    public void PublishMessage(string instance, string topic, string message)
    {
        if (message == null)
        {
            return;
        }

        GetInstance(instance).GetPublisher(topic).Publish(message);
    }

    public IDisposable SubscribeMessage(string instance, string topic, string queueName, Func<string, Task> handler)
    {
        _logger.LogTrace(MessageLogging.EventSubscriptionHandler, "注册主题" + topic + ".");

        // The subscriber awaits the handler's task, and a fault rejects the message to the dead
        // queue.
        return GetInstance(instance).GetSubscriber(topic, queueName, data => handler(data));
    }

    public IServiceScope Resolve()
    {
        // The caller owns the returned scope and must dispose it.
        return _serviceProvider.CreateScope();
    }

    public void Dispose()
    {
    }
}
