/*
 * Opens one RabbitMQ connection from a URI string and exposes it until disposed.
 */
using RabbitMQ.Client;

namespace Sellaro.Messaging;

public class RabbitConnection : IDisposable
{
    private IConnection _connection;

    public RabbitConnection(string connectionString)
    {
        if (connectionString == null)
        {
            throw new ArgumentNullException(nameof(connectionString));
        }

        // Recovery re-establishes the connection and its declared exchanges, queues, bindings and
        // consumers, retrying every 5 seconds. DispatchConsumersAsync is required for the
        // AsyncEventingBasicConsumer used by subscribers.
        var connectionFactory = new ConnectionFactory
        {
            Uri = new Uri(connectionString),
            AutomaticRecoveryEnabled = true,
            TopologyRecoveryEnabled = true,
            NetworkRecoveryInterval = TimeSpan.FromSeconds(5),
            RequestedHeartbeat = TimeSpan.FromSeconds(5),
            DispatchConsumersAsync = true
        };

        _connection = connectionFactory.CreateConnection();
    }

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
    }

    public IConnection GetConnection()
    {
        return _connection;
    }
}
