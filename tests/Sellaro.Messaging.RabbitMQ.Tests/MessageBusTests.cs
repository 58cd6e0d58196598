using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using Xunit;

namespace Sellaro.Messaging.Tests;

public class MessageBusTests
{
    private const string Instance = "tests";

    private static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("RABBITMQ_CONNECTION") ?? "amqp://guest:guest@localhost:5672/";

    private readonly string _topic = "tests.topic." + Guid.NewGuid().ToString("N");
    private readonly string _queue = "tests.queue." + Guid.NewGuid().ToString("N");

    private static IMessageBus CreateBus()
    {
        return new ServiceCollection()
            .AddLogging()
            .AddRabbit(b => b.AddInstance(Instance, ConnectionString))
            .BuildServiceProvider()
            .GetRequiredService<IMessageBus>();
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    private static readonly Lazy<IConnection> Connection =
        new(() => new ConnectionFactory { Uri = new Uri(ConnectionString) }.CreateConnection());

    private static IModel OpenChannel()
    {
        return Connection.Value.CreateModel();
    }

    [Fact]
    public async Task PublishedMessagesReachSubscriber_AndResolveServesTheBus()
    {
        var bus = CreateBus();
        var received = new ConcurrentQueue<string>();
        using var subscription = bus.SubscribeMessage(Instance, _topic, _queue, text =>
        {
            received.Enqueue(text);
            return Task.CompletedTask;
        });

        bus.PublishMessage(Instance, _topic, "sync 消息");
        await bus.PublishMessageAsync(Instance, _topic, "async");

        await WaitUntil(() => received.Count == 2);
        Assert.Equal(new[] { "async", "sync 消息" }, received.Order());

        using var scope = ((RabbitMQMessageBus)bus).Resolve();
        Assert.Same(bus, scope.ServiceProvider.GetRequiredService<IMessageBus>());
    }

    [Fact]
    public async Task FailingHandler_DeadLettersTheMessage()
    {
        var bus = CreateBus();
        var calls = 0;
        using var subscription = bus.SubscribeMessage(Instance, _topic, _queue, _ =>
        {
            Interlocked.Increment(ref calls);
            throw new InvalidOperationException("handler failed");
        });

        bus.PublishMessage(Instance, _topic, "poison");

        using var channel = OpenChannel();
        BasicGetResult dead = null;
        await WaitUntil(() => (dead = channel.BasicGet(_queue + "__dead", true)) != null);
        Assert.Equal("poison", Encoding.UTF8.GetString(dead.Body.ToArray()));
        Assert.Equal(1, calls);
        Assert.Equal(0u, channel.QueueDeclarePassive(_queue).MessageCount);
    }

    [Fact]
    public async Task DisposedSubscription_LeavesMessagesInQueue()
    {
        var bus = CreateBus();
        var calls = 0;
        bus.SubscribeMessage(Instance, _topic, _queue, _ =>
        {
            Interlocked.Increment(ref calls);
            return Task.CompletedTask;
        }).Dispose();

        bus.PublishMessage(Instance, _topic, "after unsubscribe");

        using var channel = OpenChannel();
        await WaitUntil(() => channel.QueueDeclarePassive(_queue).MessageCount == 1);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task ExistingChecks()
    {
        Assert.Throws<ArgumentNullException>(() =>
            new ServiceCollection().AddRabbit(b => b.AddInstance(Instance, null)));

        var bus = CreateBus();
        Assert.Throws<KeyNotFoundException>(() => bus.PublishMessage("unknown", _topic, "text"));

        bus.PublishMessage("unknown", _topic, null);
        await bus.PublishMessageAsync("unknown", _topic, null);
    }
}
