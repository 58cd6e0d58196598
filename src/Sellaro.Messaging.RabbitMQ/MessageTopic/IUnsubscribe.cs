/*
 * Lets a subscription be removed by the id it was registered under.
 */
namespace Sellaro.Messaging.MessageTopic
{
    public interface IUnsubscribe
    {
        void Unsubcribe(string scriberId);
    }
}
