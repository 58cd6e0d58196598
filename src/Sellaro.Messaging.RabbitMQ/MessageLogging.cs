/*
 * Collects the event ids and log category names used when the messaging code writes log entries.
 */
using Microsoft.Extensions.Logging;

namespace Sellaro.Messaging;

internal class MessageLogging
{
    /// <summary>
    /// Ids in the 100s mark bus, channel and message events; ids in the 200s mark handler
    /// registration and removal.
    /// </summary>
    public const int EventSubscription = 101;
    public const int EventMessageTypeEntry = 102;
    public const int EventGetMessageBodyType = 103;
    public const int EventOpen = 104;
    public const int EventShutdown = 105;
    public const int EventRetreveMessage = 111;
    public const int EventRecoverMessage = 112;
    public const int EventAckMessage = 113;
    public const int EventPublish = 121;
    public const int EventBackgroundPublish = 141;
    public const int EventDistributeMessage = 151;
    public const int EventSubscriptionHandler = 201;
    public const int EventUnsubscriptionHandler = 202;

    internal const string LogMessageBus = "velvatix.msg.bus";
    internal const string LogMessageTopic = "velvatix.msg.topic";
}
