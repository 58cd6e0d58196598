/*
 * Holds a connection string, queue arguments and an optional default message lifetime.
 */
namespace Sellaro.Messaging;

public class MessageQueueOptions
{
    public string ConnectionString { get; set; }
    public IDictionary<string, object> Arguments { get; set; }

    public TimeSpan? DefaultMessageTimeToLive { get; set; }
}
