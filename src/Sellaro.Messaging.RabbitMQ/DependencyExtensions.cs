/*
 * Registers the RabbitMQ message bus and the builder's connection-string registry as singletons,
 * then lets the caller add named instances through the builder.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sellaro.Messaging;

/// <summary>
///     事件总线注入扩展类
/// </summary>
public static class DependencyExtensions
{
    public static IServiceCollection AddRabbit(this IServiceCollection services, Action<IRabbitBuilder> configure)
    {
        var rabbitBuilder = new RabbitBuilder(services);

        services.AddSingleton<IMessageBus, RabbitMQMessageBus>();
        services.AddSingleton(rabbitBuilder.RabbitConnectionStringManager);
        configure(rabbitBuilder);

        return services;
    }
}
