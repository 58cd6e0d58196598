namespace Sellaro.Messaging;

public interface IMessageBus
{
    Task PublishMessageAsync(string instance, string topic, string message);

    void PublishMessage(string instance, string topic, string message);

    IDisposable SubscribeMessage(string instance, string topic, string queueName, Func<string, Task> handler);
}
