/*
 * Names the shared dead-letter exchange and derives each dead-letter queue's name.
 */
namespace Sellaro.Messaging;

public class Constants
{
    public const string DeadExchange = "dead.exchange";

    public static string CreateDeadQueue(string exchangeName, string queueName)
    {
        return queueName + "__dead";
    }
}
