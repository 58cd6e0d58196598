using Microsoft.Extensions.DependencyInjection;
using Sellaro.Messaging;

var connectionString = Environment.GetEnvironmentVariable("RABBITMQ_CONNECTION") ?? "amqp://guest:guest@localhost:5672/";

using var provider = new ServiceCollection()
    .AddLogging()
    .AddRabbit(b => b.AddInstance("default", connectionString))
    .BuildServiceProvider();
var bus = provider.GetRequiredService<IMessageBus>();

using var arrived = new CountdownEvent(args.Length);
using (bus.SubscribeMessage("default", "example", "example.queue", text =>
{
    Console.WriteLine($"received: {text}");
    arrived.Signal();
    return Task.CompletedTask;
}))
{
    foreach (var arg in args)
    {
        bus.PublishMessage("default", "example", arg);
    }

    if (!arrived.Wait(TimeSpan.FromSeconds(10)))
    {
        Console.Error.WriteLine("timed out waiting for the messages");
        return 1;
    }
}

return 0;
