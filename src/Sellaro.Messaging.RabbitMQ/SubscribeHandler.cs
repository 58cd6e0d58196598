/*
 * Subscription handle whose Dispose asks the owner to remove and close the subscriber with the
 * stored id.
 */
using Sellaro.Messaging.MessageTopic;

namespace Sellaro.Messaging;

internal class SubscribeHandler : IDisposable
{
    private readonly string _scriberId;
    private readonly IUnsubscribe _unsubscribe;

    public SubscribeHandler(string scriberId, IUnsubscribe unsubscribe)
    {
        _scriberId = scriberId;
        _unsubscribe = unsubscribe;
    }

    public void Dispose()
    {
        _unsubscribe.Unsubcribe(_scriberId);
    }
}
