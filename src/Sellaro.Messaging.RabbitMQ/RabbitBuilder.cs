/*
 * Collects named connection strings during registration into a registry that is shared with the
 * container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sellaro.Messaging;

public interface IRabbitBuilder
{
    IRabbitBuilder AddInstance(string instance, string connectionString);
}

internal class RabbitBuilder : IRabbitBuilder
{
    private readonly IServiceCollection _services;

    private RabbitConnectionStringManager _rabbitConnectionStringManager = new();

    public RabbitBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public RabbitConnectionStringManager RabbitConnectionStringManager => _rabbitConnectionStringManager;

    /// <summary>
    /// A null connection string throws, and repeating an instance name replaces its earlier string.
    /// Returns the builder so calls can be chained.
    /// </summary>
    public IRabbitBuilder AddInstance(string instance, string connectionString)
    {
        if (connectionString == null)
        {
            throw new ArgumentNullException(nameof(connectionString));
        }

        _rabbitConnectionStringManager.Add(instance, connectionString);

        return this;
    }
}
